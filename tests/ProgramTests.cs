/*
 * Tests for Program's service lookup and start, process launching and logging, run against
 * services kept as files under the temp folder's services folder, a registry value and captured
 * console output. The first test runs the whole program as a child process. The other tests call
 * Program's static methods directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using VSSrvInit;
using Xunit;

// One class, so that the tests, which share the stand-in's services folder and the registry, don't run in parallel.
public class ProgramTests
{
    /// <summary>
    /// Creates the services folder when it is absent, then writes the status name into a file named
    /// after the service. No test deletes these files, so each test uses its own service names.
    /// </summary>
    static string Install(string name, string status)
    {
        string file = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "services")).FullName, name);
        File.WriteAllText(file, status);
        return file;
    }

    static string Output(Action action)
    {
        var console = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        // The finally block restores the real console even when a failing assertion throws inside
        // the action.
        try { action(); } finally { Console.SetOut(console); }
        return writer.ToString();
    }

    static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    [Fact]
    public void MainRunFromStubsRegistersAndStartsVSSrv()
    {
        string tmp = NewFolder();
        // Runs the built assembly under mono with its working folder four levels above the test
        // output folder.
        var start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"),
        };
        // Points the child's temp folder at a fresh folder, so the VSSrv file read below can only
        // have been written by that child.
        start.EnvironmentVariables["TMPDIR"] = tmp;
        using (var p = Process.Start(start))
            Assert.Contains("The VSSrv service status is now set to Running.", p.StandardOutput.ReadToEnd());
        Assert.Equal("Running", File.ReadAllText(Path.Combine(tmp, "services", "VSSrv")));
    }

    [Fact]
    public void ExecProcessWithWaitReturnsAfterTheProgramEndsInItsFolder()
    {
        string folder = NewFolder();
        // The command sleeps one second before writing, so finding the file right after the call
        // shows that the call waited. The relative path out lands in folder only if that folder is
        // the working folder.
        Program.ExecProcess("/bin/sh", "-c \"sleep 1; echo done > out\"", folder, true);
        Assert.Equal("done\n", File.ReadAllText(Path.Combine(folder, "out")));
    }

    [Fact]
    public void GetServiceFindsAnInstalledServiceIgnoringCase()
    {
        Install("GetServiceFind", "Stopped");
        // A lowercase query must still return the name as it was installed.
        Assert.Equal("GetServiceFind", Program.GetService("getservicefind").ServiceName);
    }

    [Fact]
    public void GetServiceReturnsNullForMissingOrAmbiguousNames()
    {
        Install("GetServiceTwice", "Stopped");
        // These two names differ only in case, so on a case-sensitive file system both files exist
        // and the name matches twice.
        Install("GETSERVICETWICE", "Stopped");
        string log = Output(() =>
        {
            Assert.Null(Program.GetService("GetServiceMissing"));
            Assert.Null(Program.GetService("GetServiceTwice"));
        });
        Assert.Contains("The GetServiceMissing service was not found", log);
        Assert.Contains("GetServiceTwice service exception:", log);
    }

    [Fact]
    public void StartServiceStartsAStoppedService()
    {
        string file = Install("StartServiceStopped", "Stopped");
        Program.StartService("StartServiceStopped");
        Assert.Equal("Running", File.ReadAllText(file));
    }

    [Fact]
    public void StartServiceLeavesOtherStatesAndLogsAMissingService()
    {
        string file = Install("StartServicePaused", "Paused");
        string log = Output(() =>
        {
            Program.StartService("StartServicePaused");
            Program.StartService("StartServiceMissing");
        });
        Assert.Equal("Paused", File.ReadAllText(file));
        // A service that is already Paused must be left as it is, with no start attempt logged.
        Assert.DoesNotContain("Starting the StartServicePaused service", log);
        Assert.Contains("Could not start the StartServiceMissing service.", log);
    }

    [Fact]
    public void LogMsgCreatesTheLogFolderAndAppendsStampedAsciiLines()
    {
        string folder = Path.Combine(NewFolder(), "logs", "vss");
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DORVETRO\DORVETROSpatialAudio"))
        {
            // The log folder is nested and does not exist yet, so LogMsg has to create it.
            key.SetValue("LogPath", folder);
            try
            {
                Program.LogMsg("first é");
                Program.LogMsg("second");
            }
            finally
            {
                // Deleting the value in finally keeps a failed call from leaving this path in
                // place for other runs.
                key.DeleteValue("LogPath");
            }
        }
        string[] lines = File.ReadAllLines(Path.Combine(folder, "VSSrvInit.log"));
        Assert.Equal(2, lines.Length);
        // Each line holds 8 digits, a dash and 6 digits, then the message. The é is written as ?
        // because the line is written in ASCII.
        Assert.Matches(@"^\d{8}-\d{6} first \?$", lines[0]);
    }
}
