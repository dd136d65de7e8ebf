/*
 * Runs BackupEngine end to end on real folders under the test data directory, each test first
 * rewriting the configuration through TestEnv.Configure. The tests cover a ZIP backup to the NAS
 * path with a local copy and a .sha256 sidecar, the integrity check on restore, encrypted archives
 * and a wrong passphrase, an uncompressed folder copy, and retention by age and by count. They
 * also cover refusal when the source or destination is missing. Restores are checked against the
 * two-file tree that TestEnv.Source writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DBBackupManager;
using Xunit;

public class BackupTests
{
    /// <summary>
    /// Single throws unless exactly one file matches, so each call also asserts that only one
    /// backup was written.
    /// </summary>
    static string Only(string dir, string pattern) { return Directory.GetFiles(dir, pattern).Single(); }

    [Fact]
    public void ZipBackup_GoesToNasAndLocalCopy_WithChecksum_AndRestoresSubfolders()
    {
        string src = TestEnv.Source(), nas = TestEnv.NewDir(), loc = TestEnv.NewDir(), target = TestEnv.NewDir();
        TestEnv.Configure("SourcePath", src, "NasPath", nas, "LocalCopyEnabled", "true", "LocalCopyPath", loc);
        var log = new List<string>();

        Assert.True(BackupEngine.RunBackup(log.Add));

        string zip = Only(nas, "DB_*.zip");
        // The name is DB_ followed by an eight-digit date and a six-digit time, for example
        // DB_20260101_093000.zip.
        Assert.Matches(@"DB_\d{8}_\d{6}\.zip$", zip);
        // The sidecar holds the digest, two spaces and the file name without its folder.
        Assert.Equal(Crypto.Sha256(zip) + "  " + Path.GetFileName(zip), File.ReadAllText(zip + ".sha256"));
        Assert.Single(Directory.GetFiles(loc, "DB_*.zip"));
        using (var z = ZipFile.OpenRead(zip))
            Assert.Equal(new[] { "base.mdf", "logs/base.ldf" }, z.Entries.Select(e => e.FullName).OrderBy(n => n));

        Assert.True(BackupEngine.Restore(zip, target, log.Add));
        Assert.Equal("log", File.ReadAllText(Path.Combine(target, "logs", "base.ldf")));
    }

    [Fact]
    public void Restore_RefusesAnArchiveChangedSinceItsChecksum()
    {
        string nas = TestEnv.NewDir(), target = TestEnv.NewDir();
        TestEnv.Configure("SourcePath", TestEnv.Source(), "NasPath", nas);
        var log = new List<string>();
        Assert.True(BackupEngine.RunBackup(log.Add));
        string zip = Only(nas, "DB_*.zip");
        // Appending one byte changes the hash, so the stored .sha256 no longer matches.
        File.AppendAllText(zip, "x");

        Assert.False(BackupEngine.Restore(zip, target, log.Add));
        Assert.Contains(log, m => m.StartsWith("ERREUR integrite"));
        // The check fails before anything is extracted, so the target stays empty.
        Assert.Empty(Directory.GetFileSystemEntries(target));
    }

    [Fact]
    public void EncryptedBackup_RestoresWithItsPassphrase_AndNotWithAnother()
    {
        string src = TestEnv.Source(), nas = TestEnv.NewDir(), target = TestEnv.NewDir();
        TestEnv.Configure("SourcePath", src, "NasPath", nas, "Encrypt", "true", "EncryptPassEnc", Sec.Protect("bonne phrase"));
        var log = new List<string>();
        Assert.True(BackupEngine.RunBackup(log.Add));
        string enc = Only(nas, "DB_*.zip.enc");
        Assert.Empty(Directory.GetFiles(nas, "*.zip"));
        // A plain ZIP begins with the bytes PK, so a different first byte shows the file is not a
        // bare archive.
        Assert.NotEqual((byte)'P', File.ReadAllBytes(enc)[0]); // not a plain ZIP

        Assert.True(BackupEngine.Restore(enc, target, log.Add));
        Assert.Equal("data", File.ReadAllText(Path.Combine(target, "base.mdf")));
        Assert.Equal("log", File.ReadAllText(Path.Combine(target, "logs", "base.ldf")));

        // Restore reads the passphrase from the saved configuration, so changing and saving it
        // makes the same file fail to decrypt.
        Config.Set("EncryptPassEnc", Sec.Protect("autre phrase")); Config.Save();
        Assert.False(BackupEngine.Restore(enc, TestEnv.NewDir(), log.Add));
        Assert.Contains(log, m => m.Contains("dechiffrement echoue (mauvaise passphrase ?)"));
    }

    [Fact]
    public void FolderBackup_WithoutCompression_CopiesTheTree_AndRestoresIt()
    {
        string src = TestEnv.Source(), nas = TestEnv.NewDir(), target = TestEnv.NewDir();
        // With Compress off the backup is a DB_ folder, and FilePatterns *.ldf keeps only
        // logs/base.ldf.
        TestEnv.Configure("SourcePath", src, "NasPath", nas, "Compress", "false", "FilePatterns", "*.ldf");
        var log = new List<string>();
        Assert.True(BackupEngine.RunBackup(log.Add));
        string copy = Directory.GetDirectories(nas, "DB_*").Single();
        Assert.Equal(new[] { Path.Combine(copy, "logs", "base.ldf") }, Directory.GetFiles(copy, "*", SearchOption.AllDirectories));

        Assert.True(BackupEngine.Restore(copy, target, log.Add));
        Assert.Equal("log", File.ReadAllText(Path.Combine(target, "logs", "base.ldf")));
    }

    [Fact]
    public void Retention_RemovesBackupsPastTheDaysAndPastTheCount_WithTheirChecksums()
    {
        string nas = TestEnv.NewDir();
        for (int i = 1; i <= 4; i++)
        {
            // The files are dated 10, 20, 30 and 40 days back. i=1 gives the newest file,
            // DB_20260101, and i=4 the oldest, DB_20260104.
            string f = TestEnv.Write(nas, "DB_2026010" + i + "_000000.zip", "z", DateTime.Now.AddDays(-10 * i));
            File.WriteAllText(f + ".sha256", "x");
        }
        TestEnv.Write(nas, "AUTRE_20260101_000000.zip", "z", DateTime.Now.AddDays(-100));
        var log = new List<string>();

        // With a 35-day age limit and a count of 0, only the 40-day file goes, together with its
        // .sha256, and three files remain.
        BackupEngine.ApplyRetention(nas, 35, 0, "DB", "NAS", log.Add);  // 40 days old goes
        Assert.Equal(3, Directory.GetFiles(nas, "DB_*.zip").Length);
        Assert.False(File.Exists(Path.Combine(nas, "DB_20260104_000000.zip.sha256")));

        // With an age of 0 and a count of 1, only the newest of the three, 10 days old, stays.
        // AUTRE_ is 100 days old but has another prefix, so it is kept.
        BackupEngine.ApplyRetention(nas, 0, 1, "DB", "NAS", log.Add);    // only the newest stays
        Assert.Equal(new[] { "DB_20260101_000000.zip" }, Directory.GetFiles(nas, "DB_*.zip").Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(nas, "AUTRE_20260101_000000.zip")));
    }

    [Fact]
    public void Backup_WithoutSourceOrDestination_Fails()
    {
        var log = new List<string>();
        // An empty SourcePath is reported as a missing source folder.
        TestEnv.Configure("SourcePath", "", "NasPath", TestEnv.NewDir());
        Assert.False(BackupEngine.RunBackup(log.Add));
        Assert.Contains(log, m => m.StartsWith("ERREUR: dossier source introuvable"));

        TestEnv.Configure("SourcePath", TestEnv.Source(), "NasPath", "");
        Assert.False(BackupEngine.RunBackup(log.Add));
        Assert.Contains(log, m => m.StartsWith("ERREUR: aucune destination"));

        // The remote only takes a ZIP: without compression nothing is saved anywhere.
        TestEnv.Configure("SourcePath", TestEnv.Source(), "NasPath", "", "RemoteEnabled", "true", "Compress", "false");
        Assert.False(BackupEngine.RunBackup(log.Add));
    }
}
