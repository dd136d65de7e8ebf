/*
 * Tests the command-line entry, the scheduler and the main window. Program.Main with --run must
 * return 0 on success and 1 when the source is missing, and it sends a status report to the
 * console server, whose reports.log is read back. Scheduler tasks are read from files in the
 * schtasks-stub folder under the data directory.
 */
using System;
using System.IO;
using System.Linq;
using DBBackupManager;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// The server folder and console port come from VL_SERVERS and VL_CONSOLE_PORT. reports.log
    /// gets one line per accepted report.
    /// </summary>
    static string Reports { get { return Path.Combine(Environment.GetEnvironmentVariable("VL_SERVERS"), "reports.log"); } }
    static string ConsoleUrl { get { return "http://127.0.0.1:" + Environment.GetEnvironmentVariable("VL_CONSOLE_PORT"); } }

    [Fact]
    public void Run_BacksUpWithoutWindow_ExitCodeZero_ThenOneWhenSourceIsMissing()
    {
        string src = TestEnv.Source(), nas = TestEnv.NewDir();
        TestEnv.Configure("SourcePath", src, "NasPath", nas);
        Assert.Equal(0, Program.Main(new[] { "--run" }));
        Assert.Single(Directory.GetFiles(nas, "DB_*.zip"));

        Directory.Delete(src, true);
        Assert.Equal(1, Program.Main(new[] { "--run" }));
        // The error is read from Logger.CurrentLogFile because --run shows no window.
        Assert.Contains("ERREUR: dossier source introuvable", File.ReadAllText(Logger.CurrentLogFile));
    }

    [Fact]
    public void Run_ReportsToTheConsole_AndARefusedKeyDoesNotFailTheBackup()
    {
        TestEnv.Configure("SourcePath", TestEnv.Source(), "NasPath", TestEnv.NewDir(), "ConsoleUrl", ConsoleUrl, "DeviceApiKeyEnc", Sec.Protect("vl-device"));
        Assert.Equal(0, Program.Main(new[] { "--run" }));
        // Report lines are tab-separated and end with the device key and the status text.
        Assert.EndsWith("\tvl-device\tSauvegarde OK", File.ReadAllLines(Reports).Last());

        int reports = File.ReadAllLines(Reports).Length;
        TestEnv.Configure("SourcePath", TestEnv.Source(), "NasPath", TestEnv.NewDir(), "ConsoleUrl", ConsoleUrl, "DeviceApiKeyEnc", Sec.Protect("inconnue"));
        Assert.Equal(0, Program.Main(new[] { "--run" }));
        // A refused key adds no report line, yet the exit code stays 0: the failed report is only
        // logged.
        Assert.Equal(reports, File.ReadAllLines(Reports).Length);
        Assert.Contains("[Console] rapport echoue", File.ReadAllText(Logger.CurrentLogFile));
    }

    [Fact]
    public void Schedule_EnableQueryDisable_ThroughSchtasks()
    {
        TestEnv.Configure("ScheduleType", "Minutes", "IntervalMinutes", "15");
        string err;
        Assert.True(Scheduler.Create(out err), err);
        Assert.True(Scheduler.Exists());
        string task = File.ReadAllText(Path.Combine(TestEnv.Data, "schtasks-stub", "ValleLia.task"));
        Assert.Contains("--run", task);
        // ScheduleType Minutes with IntervalMinutes 15 gives a MINUTE schedule every 15.
        Assert.Contains("Schedule: MINUTE every 15", task);

        Assert.True(Scheduler.Delete(out err), err);
        Assert.False(Scheduler.Exists());
        // Deleting a task that no longer exists returns false.
        Assert.False(Scheduler.Delete(out err));
    }

    [Fact]
    public void MainWindow_Opens()
    {
        TestEnv.Configure();
        using (var f = new MainForm())
        {
            Assert.StartsWith("ValleLia & Backup", f.Text);
            Assert.Equal(5, f.MainMenuStrip.Items.Count);
        }
    }
}
