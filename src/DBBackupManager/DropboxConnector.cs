/*
 * Stores, lists and deletes backup files in a Dropbox folder through the HTTP v2 API. JSON calls
 * go to the API host through Rpc, while uploads go to the content host with the raw file as body.
 * Every request carries an access token obtained once, on first use, from the stored refresh
 * token.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DBBackupManager
{
    // Dropbox (API HTTP v2) dans le dossier RemoteDir ; jeton d'acces tire de DropboxRefreshTokenEnc.
    class DropboxConnector : IRemoteConnector
    {
        readonly string api, content, dir;
        string token;

        public DropboxConnector()
        {
            // Trailing slashes are removed so "/2/..." can be appended without doubling.
            api = Config.Get("DropboxApiUrl").TrimEnd('/');
            content = Config.Get("DropboxContentUrl").TrimEnd('/');
            dir = Config.Get("RemoteDir").Replace('\\', '/').Trim('/');
            // RemoteDir "a\b\" becomes "/a/b"; an empty RemoteDir stays "" and addresses the
            // Dropbox root.
            if (dir.Length > 0) dir = "/" + dir;
        }

        string Token()
        {
            // Cached for the connector's lifetime, so the refresh exchange runs at most once per
            // instance.
            if (token == null)
                token = DropboxAuth.AccessToken(Config.Get("DropboxAppKey"), Sec.Unprotect(Config.Get("DropboxAppSecretEnc")),
                    Sec.Unprotect(Config.Get("DropboxRefreshTokenEnc")));
            return token;
        }

        Dictionary<string, object> Rpc(string endpoint, object arg)
        {
            return DropboxAuth.Post(api + "/2/" + endpoint, "application/json", Encoding.UTF8.GetBytes(DropboxAuth.ToJson(arg)), Token(), null);
        }

        public void EnsureDir()
        {
            if (dir.Length == 0) return;
            // An error message containing "conflict" means the folder already exists; any other
            // failure is rethrown.
            try { Rpc("files/create_folder_v2", new { path = dir, autorename = false }); }
            catch (Exception ex) { if (ex.Message.IndexOf("conflict", StringComparison.OrdinalIgnoreCase) < 0) throw; } // deja present
        }

        public void Upload(string localFile, string remoteName)
        {
            // The whole file is read into memory. Path and mode go as a separate JSON argument,
            // and "overwrite" replaces a same-named file.
            DropboxAuth.Post(content + "/2/files/upload", "application/octet-stream", File.ReadAllBytes(localFile), Token(),
                DropboxAuth.ToJson(new { path = dir + "/" + remoteName, mode = "overwrite", mute = true }));
        }

        public List<RemoteItem> List(string prefix)
        {
            var items = new List<RemoteItem>();
            var r = Rpc("files/list_folder", new { path = dir });
            while (true)
            {
                // Only entries tagged "file" whose names pass IsBackup are kept; folders are
                // skipped.
                foreach (Dictionary<string, object> e in (ArrayList)r["entries"])
                {
                    string name = (string)e["name"];
                    if ((string)e[".tag"] == "file" && RemoteFactory.IsBackup(name, prefix))
                        items.Add(new RemoteItem { Name = name, Date = RemoteFactory.StampFromName(name) });
                }
                if (!(bool)r["has_more"]) return items;
                // Fetches the next page with the returned cursor until has_more is false.
                r = Rpc("files/list_folder/continue", new { cursor = (string)r["cursor"] });
            }
        }

        public void Delete(string name)
        {
            Rpc("files/delete_v2", new { path = dir + "/" + name });
        }
    }
}
