/*
 * Uploads, lists and deletes backup files in a folder on an FTP server, optionally over explicit
 * TLS. The constructor builds the base URL, folder and credentials from configuration. Every
 * operation then goes through Req, which opens a separate passive, binary request per call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace DBBackupManager
{
    // FTP (FtpWebRequest) ; secure = FTPS explicite (AUTH TLS).
    class FtpConnector : IRemoteConnector
    {
        readonly bool secure;
        readonly string baseUrl, dir;
        readonly NetworkCredential cred;

        public FtpConnector(bool secure)
        {
            this.secure = secure;
            // A missing or non-positive port falls back to 21.
            int port = Config.GetInt("RemotePort"); if (port <= 0) port = 21;
            baseUrl = "ftp://" + Config.Get("RemoteHost") + ":" + port + "/";
            dir = Config.Get("RemoteDir").Replace('\\', '/').Trim('/');
            // "a\b" gives "a/b/", so PathOf and List can append directly to it.
            if (dir.Length > 0) dir += "/"; // "" ou "a/b/"
            cred = new NetworkCredential(Config.Get("RemoteUser"), Sec.Unprotect(Config.Get("RemotePassEnc")));
        }

        FtpWebRequest Req(string path, string method)
        {
            var r = (FtpWebRequest)WebRequest.Create(baseUrl + path);
            r.Method = method; r.Credentials = cred; r.EnableSsl = secure;
            // KeepAlive false closes the control connection after each request instead of reusing
            // it.
            r.UseBinary = true; r.UsePassive = true; r.KeepAlive = false;
            return r;
        }

        /// <summary>
        /// Only the file name is escaped; dir is appended as stored.
        /// </summary>
        string PathOf(string name) { return dir + Uri.EscapeDataString(name); }

        // Cree RemoteDir niveau par niveau (un dossier deja present n'est pas une erreur).
        public void EnsureDir()
        {
            string p = "";
            foreach (string part in dir.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                p += part + "/";
                // Every MKD failure is swallowed, existing folder or not, after closing its
                // response. A later upload into a missing folder is what surfaces the error.
                try { using (Req(p, WebRequestMethods.Ftp.MakeDirectory).GetResponse()) { } }
                catch (WebException ex) { if (ex.Response != null) ex.Response.Close(); }
            }
        }

        public void Upload(string localFile, string remoteName)
        {
            var r = Req(PathOf(remoteName), WebRequestMethods.Ftp.UploadFile);
            using (var input = File.OpenRead(localFile))
            using (var s = r.GetRequestStream()) StreamCompat.CopyTo(input, s);
            // The transfer completes only once the server's response is read.
            using (r.GetResponse()) { }
        }

        public List<RemoteItem> List(string prefix)
        {
            var items = new List<RemoteItem>();
            using (var resp = Req(dir, WebRequestMethods.Ftp.ListDirectory).GetResponse())
            using (var rd = new StreamReader(resp.GetResponseStream()))
            {
                string line;
                while ((line = rd.ReadLine()) != null)
                {
                    // Some servers return names prefixed with the folder path, so only the last
                    // segment is kept.
                    string name = line.Trim(); name = name.Substring(name.LastIndexOf('/') + 1);
                    if (RemoteFactory.IsBackup(name, prefix))
                        items.Add(new RemoteItem { Name = name, Date = RemoteFactory.StampFromName(name) });
                }
            }
            return items;
        }

        public void Delete(string name)
        {
            using (Req(PathOf(name), WebRequestMethods.Ftp.DeleteFile).GetResponse()) { }
        }
    }
}
