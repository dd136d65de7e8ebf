/*
 * Uploads, lists and deletes backup files in a WebDAV collection using Basic authentication. The
 * constructor fixes the base URL, folder and Authorization header once. Every request then goes
 * through Req with a two-minute timeout. EnsureDir creates the folder one level at a time with
 * MKCOL, and List reads a one-level PROPFIND listing of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace DBBackupManager
{
    // WebDAV : RemoteUrl (+ RemoteDir), authentification Basic RemoteUser / mot de passe.
    class WebDavConnector : IRemoteConnector
    {
        readonly string root, dir, auth;

        public WebDavConnector()
        {
            // A trailing slash is always present, so dir and names append directly.
            root = Config.Get("RemoteUrl").TrimEnd('/') + "/";
            dir = Config.Get("RemoteDir").Replace('\\', '/').Trim('/');
            if (dir.Length > 0) dir += "/"; // "" ou "a/b/"
            // The header value is computed once, so password changes need a new connector.
            auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(
                Config.Get("RemoteUser") + ":" + Sec.Unprotect(Config.Get("RemotePassEnc"))));
        }

        /// <summary>
        /// Only the file name is escaped here; dir is inserted as stored.
        /// </summary>
        string Url(string name) { return root + dir + Uri.EscapeDataString(name); }

        HttpWebRequest Req(string url, string method)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            // Timeout is in milliseconds: 120000 is two minutes.
            r.Method = method; r.Headers["Authorization"] = auth; r.Timeout = 120000;
            return r;
        }

        public void EnsureDir()
        {
            string url = root;
            foreach (string part in dir.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each level is escaped and appended, so "a/b/" sends MKCOL for root+"a/" and then
                // root+"a/b/".
                url += Uri.EscapeDataString(part) + "/";
                try { using (Req(url, "MKCOL").GetResponse()) { } }
                catch (WebException ex)
                {
                    // 405 : le dossier existe deja
                    using (var hr = ex.Response as HttpWebResponse)
                        if (hr == null || hr.StatusCode != HttpStatusCode.MethodNotAllowed) throw;
                }
            }
        }

        public void Upload(string localFile, string remoteName)
        {
            var r = Req(Url(remoteName), "PUT");
            r.ContentType = "application/octet-stream";
            r.ContentLength = new FileInfo(localFile).Length;
            // With ContentLength set and buffering off, the file is streamed instead of being held
            // in memory first.
            r.AllowWriteStreamBuffering = false;
            using (var input = File.OpenRead(localFile))
            using (var s = r.GetRequestStream()) StreamCompat.CopyTo(input, s);
            using (r.GetResponse()) { }
        }

        public List<RemoteItem> List(string prefix)
        {
            var r = Req(root + dir, "PROPFIND");
            // Depth 1 returns the folder itself plus its direct children.
            r.Headers["Depth"] = "1";
            r.ContentType = "application/xml";
            byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:resourcetype/></d:prop></d:propfind>");
            r.ContentLength = body.Length;
            using (var s = r.GetRequestStream()) s.Write(body, 0, body.Length);
            // With a null resolver, the response's DTD or external references are not fetched
            // while parsing.
            var doc = new XmlDocument { XmlResolver = null };
            using (var resp = r.GetResponse()) doc.Load(resp.GetResponseStream());
            var ns = new XmlNamespaceManager(doc.NameTable); ns.AddNamespace("d", "DAV:");
            var items = new List<RemoteItem>();
            foreach (XmlNode n in doc.SelectNodes("//d:response", ns))
            {
                // Collections are skipped, which drops both the folder itself and any subfolders.
                if (n.SelectSingleNode(".//d:collection", ns) != null) continue;
                string href = n.SelectSingleNode("d:href", ns).InnerText.TrimEnd('/');
                // The last href segment is unescaped, so "a%20b.zip" is matched as "a b.zip".
                string name = Uri.UnescapeDataString(href.Substring(href.LastIndexOf('/') + 1));
                if (RemoteFactory.IsBackup(name, prefix))
                    items.Add(new RemoteItem { Name = name, Date = RemoteFactory.StampFromName(name) });
            }
            return items;
        }

        public void Delete(string name)
        {
            using (Req(Url(name), "DELETE").GetResponse()) { }
        }
    }
}
