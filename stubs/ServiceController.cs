// Stand-in for the Windows service control manager, which Linux lacks (Mono's ServiceController
// throws NotImplementedException there). Each installed service is a file named after it, holding
// its status's name, in the folder "services" of the temp folder.
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public class TimeoutException : SystemException { public TimeoutException(string message) : base(message) { } }

    public class ServiceController : IDisposable
    {
        static string Folder => Path.Combine(Path.GetTempPath(), "services");

        string FilePath => Path.Combine(Folder, ServiceName);

        public string ServiceName { get; set; }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(FilePath))
                    throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                // Each read of Status opens the file again in this stub, unlike the .NET
                // ServiceController, which caches the status until Refresh or WaitForStatus is
                // called.
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(FilePath).Trim());
            }
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("Cannot start service " + ServiceName + " on computer '.'.");
            File.WriteAllText(FilePath, ServiceControllerStatus.Running.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            for (DateTime end = DateTime.Now + timeout; Status != desiredStatus; Thread.Sleep(250))
                if (DateTime.Now > end)
                    throw new TimeoutException("Time out has expired.");
        }

        public void Dispose() { }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(Folder))
                return new ServiceController[0];
            return Directory.GetFiles(Folder).Select(f => new ServiceController { ServiceName = Path.GetFileName(f) }).ToArray();
        }
    }
}
