/*
 * Tests folder synchronisation between a left and a right directory. The tests cover SyncEngine
 * runs of TwoWay, MirrorLR and MirrorRL jobs, conflict rules, versioning into _LDS_history and
 * restoring from it, and JobStore saving and loading. They also cover SyncForm behaviour, reached
 * by reflection on its private members. Each test resets the configuration with TestEnv.Configure
 * and builds jobs through Job, which gives two fresh empty folders. The times Old and New are one
 * hour apart and set which side counts as newer, and the log list collects the messages some tests
 * search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DBBackupManager;
using Xunit;

public class SyncTests
{
    /// <summary>
    /// Old is two hours ago and New is one hour ago, so a file stamped New wins under the Newer
    /// rule.
    /// </summary>
    static readonly DateTime Old = DateTime.Now.AddHours(-2), New = DateTime.Now.AddHours(-1);
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty log.
    /// </summary>
    readonly List<string> log = new List<string>();

    static SyncJob Job(string mode, string conflict = "Newer", bool versioning = false)
    {
        // The filter * lets every file through. Unless other values are given, the conflict rule
        // is Newer and versioning is off.
        return new SyncJob { Name = "j", Left = TestEnv.NewDir(), Right = TestEnv.NewDir(), Mode = mode, Conflict = conflict, Versioning = versioning, Filters = "*" };
    }

    /// <summary>
    /// Returns null for a missing file, so Assert.Null checks that the file is absent.
    /// </summary>
    static string Read(string root, string rel) { string f = Path.Combine(root, rel); return File.Exists(f) ? File.ReadAllText(f) : null; }

    [Fact]
    public void TwoWay_CopiesEachSideToTheOther_WithSubfoldersAndFilters()
    {
        TestEnv.Configure();
        // Filters are separated by semicolons, and skip.tmp matches neither, so it stays on the
        // left only.
        var j = Job("TwoWay"); j.Filters = "*.txt;*.mdf";
        TestEnv.Write(j.Left, Path.Combine("a", "l.txt"), "L");
        TestEnv.Write(j.Left, "skip.tmp", "T");
        TestEnv.Write(j.Right, "r.mdf", "R");

        Assert.True(SyncEngine.RunJob(j, log.Add));
        Assert.Equal("L", Read(j.Right, Path.Combine("a", "l.txt")));
        Assert.Equal("R", Read(j.Left, "r.mdf"));
        Assert.Null(Read(j.Right, "skip.tmp"));
    }

    [Fact]
    public void RunJob_FailsOnMissingLeft_AndCreatesMissingRight()
    {
        TestEnv.Configure();
        // A missing left folder fails the job, while a missing right folder, even two levels deep,
        // is created.
        var j = Job("TwoWay"); j.Left = Path.Combine(j.Left, "absent");
        Assert.False(SyncEngine.RunJob(j, log.Add));
        Assert.Contains(log, m => m.StartsWith("ERREUR: dossier gauche introuvable"));

        j = Job("MirrorLR"); j.Right = Path.Combine(j.Right, "new", "sub");
        TestEnv.Write(j.Left, "f.txt", "F");
        Assert.True(SyncEngine.RunJob(j, log.Add));
        Assert.Equal("F", Read(j.Right, "f.txt"));
    }

    [Fact]
    public void SyncAll_RunsEverySavedJob_AndReportsTheOneThatFailed()
    {
        TestEnv.Configure();
        SyncJob ok = Job("TwoWay"), bad = Job("TwoWay");
        bad.Left = Path.Combine(bad.Left, "absent");
        TestEnv.Write(ok.Left, "f.txt", "F");
        // The bad job is saved first, so a passing test shows that one failure does not stop the
        // later jobs.
        JobStore.Save(new List<SyncJob> { bad, ok });

        Assert.False(SyncEngine.RunAllJobs(log.Add));
        Assert.Equal("F", Read(ok.Right, "f.txt"));
    }

    [Fact]
    public void JobStore_SavesAndLoadsJobs_AndStartsFromSyncLeftRight()
    {
        // With no saved jobs, Load builds one job from the SyncLeft, SyncRight, SyncMode and
        // SyncVersioning keys, with the conflict rule Newer.
        TestEnv.Configure("SyncLeft", "/g", "SyncRight", "/d", "SyncMode", "MirrorRL", "SyncVersioning", "false");
        var legacy = JobStore.Load().Single();
        Assert.Equal(new[] { "/g", "/d", "MirrorRL", "Newer" }, new[] { legacy.Left, legacy.Right, legacy.Mode, legacy.Conflict });
        Assert.False(legacy.Versioning);

        var jobs = new List<SyncJob> { Job("MirrorLR", "Both", true), Job("TwoWay", "Right") };
        jobs[1].Name = "Second"; jobs[1].Filters = "*.mdf;*.ldf";
        JobStore.Save(jobs);
        var back = JobStore.Load();
        Assert.Equal(2, back.Count);
        for (int i = 0; i < 2; i++)
            Assert.Equal(new object[] { jobs[i].Name, jobs[i].Left, jobs[i].Right, jobs[i].Filters, jobs[i].Versioning, jobs[i].Mode, jobs[i].Conflict },
                         new object[] { back[i].Name, back[i].Left, back[i].Right, back[i].Filters, back[i].Versioning, back[i].Mode, back[i].Conflict });
    }

    [Theory]
    [InlineData("MirrorLR")]
    [InlineData("MirrorRL")]
    public void Mirror_MakesTheTargetEqualToTheSource(string mode)
    {
        TestEnv.Configure();
        var j = Job(mode);
        // src and dst swap with the mode: MirrorLR copies left to right and MirrorRL copies right
        // to left.
        string src = mode == "MirrorLR" ? j.Left : j.Right, dst = mode == "MirrorLR" ? j.Right : j.Left;
        TestEnv.Write(src, "new.txt", "N");
        TestEnv.Write(src, "changed.txt", "source", Old);
        // The target copy is newer, yet mirroring still overwrites it with the source.
        TestEnv.Write(dst, "changed.txt", "target!", New);
        TestEnv.Write(dst, Path.Combine("sub", "extra.txt"), "X");

        Assert.True(SyncEngine.RunJob(j, log.Add));
        Assert.Equal("N", Read(dst, "new.txt"));
        Assert.Equal("source", Read(dst, "changed.txt"));
        Assert.Null(Read(dst, Path.Combine("sub", "extra.txt")));
        // The source keeps only its own two files, so nothing flows back from the target.
        Assert.Equal(new[] { "changed.txt", "new.txt" }, Directory.GetFiles(src).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Theory]
    [InlineData("Newer", "R", "R")]
    [InlineData("Left", "L", "L")]
    [InlineData("Right", "R", "R")]
    [InlineData("Both", "R", "R")]
    public void TwoWay_SettlesAFileChangedOnBothSides_ByTheConflictRule(string rule, string left, string right)
    {
        TestEnv.Configure();
        var j = Job("TwoWay", rule);
        // Left holds the older L and right the newer R. Newer and Right give R on both sides, Left
        // gives L, and Both gives R plus a conflict copy holding L on each side.
        TestEnv.Write(j.Left, "c.txt", "L", Old);
        TestEnv.Write(j.Right, "c.txt", "R", New);

        Assert.True(SyncEngine.RunJob(j, log.Add));
        Assert.Equal(left, Read(j.Left, "c.txt"));
        Assert.Equal(right, Read(j.Right, "c.txt"));
        // Conflict copies are named like c (conflit ...).txt and sit beside the file, on both
        // sides.
        var copies = Directory.GetFiles(j.Left, "c (conflit *).txt").Concat(Directory.GetFiles(j.Right, "c (conflit *).txt")).ToList();
        if (rule == "Both") Assert.Equal(new[] { "L", "L" }, copies.Select(File.ReadAllText));
        else Assert.Empty(copies);
        Assert.True(SyncEngine.RunJob(j, log.Add));
        // The second run finds the sides equal, so across both runs only one Conflit line is
        // logged.
        Assert.Single(log, m => m.StartsWith("  Conflit")); // settled once, equal afterwards
    }

    [Fact]
    public void Versioning_KeepsReplacedAndRemovedFiles_InHistory_AndRestoresThem()
    {
        TestEnv.Configure();
        var j = Job("MirrorLR", versioning: true);
        // Left holds the newer v2, so mirroring replaces v1 on the right, and gone.txt, which
        // exists only on the right, is removed.
        TestEnv.Write(j.Left, Path.Combine("d", "f.txt"), "v2", New);
        TestEnv.Write(j.Right, Path.Combine("d", "f.txt"), "v1", Old);
        TestEnv.Write(j.Right, "gone.txt", "G");

        Assert.True(SyncEngine.RunJob(j, log.Add));
        Assert.Null(Read(j.Right, "gone.txt"));
        // ListHistory scans every given root, and all items come from the right root, the only
        // side that changed.
        var items = SyncEngine.ListHistory(new List<string> { j.Left, j.Right });
        Assert.Equal(new[] { Path.Combine("d", "f.txt"), "gone.txt" }, items.Select(i => i.Rel).OrderBy(r => r));
        Assert.All(items, i => Assert.Equal(j.Right, i.Root));
        // History copies sit under _LDS_history/<Stamp>/ and keep the file's relative path.
        Assert.Equal("v1", Read(Path.Combine(j.Right, "_LDS_history", items[0].Stamp), Path.Combine("d", "f.txt")));

        var f = items.Single(i => i.Rel != "gone.txt");
        // Restoring into the right root puts v1 back in place, and restoring to another folder
        // writes the file at the same relative path there.
        Assert.True(SyncEngine.RestoreHistory(f, j.Right, true, log.Add));
        Assert.Equal("v1", Read(j.Right, Path.Combine("d", "f.txt")));
        string other = TestEnv.NewDir();
        Assert.True(SyncEngine.RestoreHistory(items.Single(i => i.Rel == "gone.txt"), other, true, log.Add));
        Assert.Equal("G", Read(other, "gone.txt"));

        Assert.True(SyncEngine.RunJob(j, log.Add)); // history itself is never synced
        Assert.False(Directory.Exists(Path.Combine(j.Left, "_LDS_history")));
    }

    [Fact]
    public void RealTime_SyncsAChangeLeftWaitingByASyncInProgress_OnceItEnds()
    {
        TestEnv.Configure();
        var j = Job("TwoWay");
        TestEnv.Write(j.Left, "a.txt", "a");
        JobStore.Save(new List<SyncJob> { j });
        using (var f = new SyncForm())
        {
            // StartRt, StopRt and busy are private and reached by name through reflection, so
            // renaming them breaks this test.
            Func<string, MethodInfo> m = n => typeof(SyncForm).GetMethod(n, BindingFlags.NonPublic | BindingFlags.Instance);
            var busy = typeof(SyncForm).GetField("busy", BindingFlags.NonPublic | BindingFlags.Instance);
            busy.SetValue(f, true); // a sync is running when real time starts
            m("StartRt").Invoke(f, null);
            busy.SetValue(f, false); // it ends, with no file event after it
            // Pumps the message loop up to 100 times at 100 ms, about ten seconds, so the form's
            // handlers can run. The loop stops as soon as a.txt reaches the right side.
            for (int i = 0; i < 100 && Read(j.Right, "a.txt") == null; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
            m("StopRt").Invoke(f, null);
        }
        Assert.Equal("a", Read(j.Right, "a.txt"));
    }

    [Fact]
    public void SyncWindow_SavesTwoNamedJobs_AndListsThemWhenReopened()
    {
        TestEnv.Configure();
        using (var f = new SyncForm())
        {
            f.Show();
            // tName, tLeft and lstJobs are private fields read by reflection, and buttons are
            // found by their visible text.
            Func<string, Control> c = n => (Control)typeof(SyncForm).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            Action<string> press = text => f.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
            c("tName").Text = "Docs"; c("tLeft").Text = "/g1"; press("Enregistrer");
            // Nouveau makes the next Enregistrer store a second job instead of replacing Docs, as
            // the two names loaded afterwards show.
            press("Nouveau");
            c("tName").Text = "Photos"; c("tLeft").Text = "/g2"; press("Enregistrer");
        }
        Assert.Equal(new[] { "Docs:/g1", "Photos:/g2" }, JobStore.Load().Select(j => j.Name + ":" + j.Left));
        using (var f = new SyncForm())
            Assert.Equal(new object[] { "Docs", "Photos" }, ((ListBox)typeof(SyncForm).GetField("lstJobs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)).Items.Cast<object>());
    }
}
