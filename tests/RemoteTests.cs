/*
 * Tests uploads to FTP, WebDAV and Dropbox against local servers whose ports come from the
 * VL_*_PORT variables and whose files sit under VL_SERVERS. The upload test configures the remote,
 * gets a Dropbox refresh token by reading a code from the authorize page and exchanging it, then
 * runs backups and inspects the server folder directly. Other tests check that a bad WebDAV
 * password fails the backup after the NAS copy is made, and how the code exchange treats reused
 * codes and wrong secrets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using DBBackupManager;
using Xunit;

public class RemoteTests
{
    /// <summary>
    /// For example, Port("FTP") reads VL_FTP_PORT.
    /// </summary>
    static string Port(string name) { return Environment.GetEnvironmentVariable("VL_" + name + "_PORT"); }
    static string Servers { get { return Environment.GetEnvironmentVariable("VL_SERVERS"); } }
    static string DropboxUrl { get { return "http://127.0.0.1:" + Port("DBX"); } }

    static void PointDropboxAtStandIn()
    {
        Config.Set("DropboxAuthUrl", DropboxUrl + "/oauth2/authorize");
        // DropboxContentUrl is set to the same local server as the auth and API URLs.
        Config.Set("DropboxApiUrl", DropboxUrl); Config.Set("DropboxContentUrl", DropboxUrl);
    }

    // The code the user reads on the authorize page.
    static string CodeFromAuthorizePage(string appKey)
    {
        using (var wc = new WebClient())
            return Regex.Match(wc.DownloadString(DropboxAuth.AuthorizeUrl(appKey)), "<code id=\"code\">([^<]+)</code>").Groups[1].Value;
    }

    [Theory]
    [InlineData("FTP", "ftp")]
    [InlineData("WEBDAV", "dav")]
    [InlineData("DROPBOX", "dropbox")]
    public void Backup_UploadsToTheRemote_AndRemovesTheOldestCopyPastMaxCopies(string type, string folder)
    {
        // A fresh six-character folder under vl/ keeps runs apart, and dir.Substring(3) drops the
        // vl/ prefix when the server-side path is built.
        string dir = "vl/" + Guid.NewGuid().ToString("N").Substring(0, 6);
        TestEnv.Configure("SourcePath", TestEnv.Source(), "RemoteEnabled", "true", "RemoteType", type, "RemoteDir", dir, "MaxCopiesNas", "1",
            "RemoteHost", "127.0.0.1", "RemotePort", Port("FTP"), "RemoteUrl", "http://127.0.0.1:" + Port("DAV"),
            "RemoteUser", "vl", "RemotePassEnc", Sec.Protect("vlpass"), "DropboxAppKey", "vlkey", "DropboxAppSecretEnc", Sec.Protect("vlsecret"));
        PointDropboxAtStandIn();
        // The exchange runs for every remote type, not only for Dropbox.
        string rt; DropboxAuth.ExchangeCode("vlkey", "vlsecret", CodeFromAuthorizePage("vlkey"), out rt);
        Config.Set("DropboxRefreshTokenEnc", Sec.Protect(rt));
        Config.Save();
        string remote = Path.Combine(Servers, folder, "vl", dir.Substring(3));
        var log = new List<string>();
        // Not this program's backups, put through the server: retention leaves them alone.
        var others = new[] { "DB2_20200101_000000.zip", "DBnotes.txt" };
        // EnsureDir creates the remote folder before the two other files are uploaded through the
        // same client.
        var rc = RemoteFactory.From(); rc.EnsureDir();
        foreach (string o in others) rc.Upload(TestEnv.Write(TestEnv.NewDir(), o, "x"), o);

        Assert.True(BackupEngine.RunBackup(log.Add));
        Assert.Contains(log, m => m.StartsWith("Upload distant OK: DB_"));
        string first = Directory.GetFiles(remote, "DB_*").Select(Path.GetFileName).Single();

        System.Threading.Thread.Sleep(1100); // next backup name is one second later
        Assert.True(BackupEngine.RunBackup(log.Add));
        // MaxCopiesNas 1 also limits the remote, so the second run logs exactly one deletion, of
        // the first backup.
        Assert.Equal(new[] { "Retention distante: supprime " + first }, log.Where(m => m.StartsWith("Retention distante")));
        string second = Directory.GetFiles(remote, "DB_*").Select(Path.GetFileName).Single();
        Assert.NotEqual(first, second);
        Assert.Matches(@"^DB_\d{8}_\d{6}\.zip$", second);
        // DB2_ and DBnotes.txt start with DB but are not DB_ backups. The folder ends up holding
        // them plus only the newest backup.
        Assert.Equal(others.Concat(new[] { second }).OrderBy(f => f), Directory.GetFiles(remote).Select(Path.GetFileName).OrderBy(f => f));
    }

    [Fact]
    public void Remote_WrongPasswordIsLogged_AndFailsTheBackup_ThoughTheNasCopyIsMade()
    {
        string nas = TestEnv.NewDir();
        TestEnv.Configure("SourcePath", TestEnv.Source(), "NasPath", nas, "RemoteEnabled", "true", "RemoteType", "WEBDAV",
            "RemoteUrl", "http://127.0.0.1:" + Port("DAV"), "RemoteUser", "vl", "RemotePassEnc", Sec.Protect("faux"));
        var log = new List<string>();
        // A remote failure makes RunBackup return false, yet the NAS archive is still written.
        Assert.False(BackupEngine.RunBackup(log.Add));
        Assert.Contains(log, m => m.StartsWith("ERREUR distant:"));
        Assert.Single(Directory.GetFiles(nas, "DB_*.zip"));
    }

    [Fact]
    public void ExchangeCode_GivesARefreshToken_AndRefusesAnUnknownOrReusedCode()
    {
        TestEnv.Configure();
        PointDropboxAtStandIn();
        string code = CodeFromAuthorizePage("vlkey"), rt;
        DropboxAuth.ExchangeCode("vlkey", "vlsecret", code, out rt);
        Assert.False(string.IsNullOrEmpty(rt));

        // Reusing a code fails, and the server's error_description reaches ex.Message through
        // DropboxAuth.Post.
        var ex = Assert.ThrowsAny<Exception>(() => DropboxAuth.ExchangeCode("vlkey", "vlsecret", code, out rt));
        Assert.Contains("code doesn't exist or has expired", ex.Message);
        // A fresh code with a wrong secret is refused with the server's client-credentials
        // message.
        ex = Assert.ThrowsAny<Exception>(() => DropboxAuth.ExchangeCode("vlkey", "mauvais", CodeFromAuthorizePage("vlkey"), out rt));
        Assert.Contains("Invalid client_id or client_secret", ex.Message);
    }
}
