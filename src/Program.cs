/*
 * Runs VSSrv.exe from the Windows System32 folder with "-service" and waits for it to exit, then
 * asks the service control manager to start the VSSrv service if it is stopped, with two-second
 * pauses after each step. Steps report through LogMsg, which stamps each message with local time,
 * prints it to the console and, when a registry value names a log directory, appends it to
 * VSSrvInit.log there.
 */
using System;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace VSSrvInit
{
    class Program
    {
        static void Main(string[] args)
        {
            // start VSS service
            string regDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32");
            // System32 is also the working directory, and wait is true, so Main blocks until the
            // executable exits before touching the service.
            ExecProcess(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "VSSrv.exe"), "-service", regDir, true);
            Thread.Sleep(2000);
            StartService("VSSrv");
            Thread.Sleep(2000);
        }

        public static void ExecProcess(string exePath, string exeArgs, string workingDir, bool wait)
        {
            LogMsg(string.Format("ExecProcess path:{0} args:{1} wkdir:{2} wait:{3}", exePath, exeArgs, workingDir, wait));
            // The using block disposes the Process object; with wait false the child keeps running
            // afterwards, and no exit code is read either way.
            using (Process p = new Process())
            {
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = exePath;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.Arguments = exeArgs;
                p.StartInfo.WorkingDirectory = workingDir;
                p.Start();
                if (wait)
                    p.WaitForExit();
            }
            LogMsg("ExecProcess return");
        }


        public static ServiceController GetService(string name)
        {
            ServiceController service = null;

            try
            {
                // Both names are lowercased, so "vssrv" finds "VSSrv"; SingleOrDefault throws on
                // more than one match, which the catch turns into a log line.
                service = ServiceController.GetServices().SingleOrDefault(x => x.ServiceName.ToLower() == name.ToLower());
                string msg = service != null ? "found" : "not found";
                LogMsg("The " + name + " service was " + msg);
            }
            catch (Exception ex)
            {
                LogMsg(name + " service exception: " + ex.Message);
           }
            // Null here means either no match or an exception during lookup.
            return service;
        }

        public static void StartService(string name)
        {
            try
            {
                using ServiceController sc = new ServiceController();
                // Reading Status for a service that is not installed throws
                // InvalidOperationException, which the filtered catch below logs.
                sc.ServiceName = name;

                LogMsg(String.Format("The {0} service status is currently set to {1}", name, sc.Status));

                // Only Stopped triggers a start; states such as StartPending or Paused are logged
                // and left as they are.
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    LogMsg("Starting the " + name + " service...");
                    sc.Start();
                    // Throws System.ServiceProcess.TimeoutException if Running is not reached
                    // within 30 seconds.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

                    LogMsg(String.Format("The {0} service status is now set to {1}.", name, sc.Status));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ServiceProcess.TimeoutException)
            {
                // Covers a service that is not installed, fails to start or doesn't reach Running
                // in time; other exceptions leave the program.
                LogMsg("Could not start the " + name + " service. \n\tex:" + ex.Message);
            }
        }
        public static void LogMsg(string msg)
        {
            DateTime dt = DateTime.Now;

            // d2 pads to at least two digits: month 3 and hour 9 become 03 and 09, while the year
            // keeps all four digits.
            var m = String.Format("{0:d2}{1:d2}{2:d2}-{3:d2}{4:d2}{5:d2}", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second) + " " + msg;
            // GetValue returns null when the key or value is absent, and then the message goes
            // only to the console.
            string installAssistLogPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\DORVETRO\\DORVETROSpatialAudio", "LogPath", null);
            if (installAssistLogPath != null)
            {
                if (!Directory.Exists(installAssistLogPath))
                {
                    Directory.CreateDirectory(installAssistLogPath);
                }

                installAssistLogPath = System.IO.Path.Combine(installAssistLogPath, "VSSrvInit.log");

                // ASCII encoding turns non-ASCII characters into '?'; each call rereads the
                // registry and reopens the file.
                File.AppendAllText(installAssistLogPath, m + "\n", new System.Text.ASCIIEncoding());
            }

            Console.WriteLine(m);
        }
    }
}
