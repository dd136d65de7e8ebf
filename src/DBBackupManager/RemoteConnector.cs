/*
 * Chooses the remote storage connector from configuration and holds shared helpers for remote
 * backup files. StampFromName reads the date from a file name, IsBackup tells whether a name
 * belongs to a backup set, and Retention lists the remote files under a prefix and deletes them by
 * age and by count through the connector.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DBBackupManager
{
    class RemoteItem { public string Name; public DateTime Date; }

    static class RemoteFactory
    {
        /// <summary>
        /// WebDAV and Dropbox are matched without regard to case. Any other type value falls back
        /// to FTP, which becomes FTPS when the type is "FTPS" or when RemoteSecure is set; "ftp"
        /// with RemoteSecure true gives a secure connector.
        /// </summary>
        public static IRemoteConnector From()
        {
            string t = Config.Get("RemoteType");
            if (t.Equals("WEBDAV", StringComparison.OrdinalIgnoreCase)) return new WebDavConnector();
            if (t.Equals("DROPBOX", StringComparison.OrdinalIgnoreCase)) return new DropboxConnector();
            bool secure = (t.Equals("FTPS", StringComparison.OrdinalIgnoreCase) || Config.GetBool("RemoteSecure"));
            return new FtpConnector(secure);
        }

        // Date extraite du NOM de fichier : "..._yyyyMMdd_HHmmss(_XXXX)?.ext".
        public static DateTime StampFromName(string name)
        {
            // Takes the first run of eight digits, an underscore and six digits. A match that is
            // not a real date and time, such as month 13, fails TryParseExact and gives
            // DateTime.MinValue.
            var m = System.Text.RegularExpressions.Regex.Match(name, @"(\d{8})_(\d{6})");
            DateTime d;
            if (m.Success && DateTime.TryParseExact(m.Groups[1].Value + m.Groups[2].Value, "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out d)) return d;
            return DateTime.MinValue;
        }

        // Sauvegarde de ce programme, par la regle du NAS (BackupEngine.ListBackups) : "<prefix>_*.zip" ou "<prefix>_*.zip.enc".
        public static bool IsBackup(string name, string prefix)
        {
            // With prefix "db", "db_x.zip" and "db_x.zip.enc" match, while "dbx.zip" and
            // "db_x.rar" do not.
            return name.StartsWith(prefix + "_", StringComparison.OrdinalIgnoreCase)
                && (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".zip.enc", StringComparison.OrdinalIgnoreCase));
        }

        // Retention distante : on ne touche qu'aux fichiers listes sous le prefixe fourni, par anciennete et par nombre maximal.
        public static void Retention(IRemoteConnector c, string prefix, int days, int max, Action<string> log)
        {
            try
            {
                // Newest first, so any index at or past max is an older file. Undated items
                // (MinValue) sort last and count as the oldest.
                var items = c.List(prefix).OrderByDescending(i => i.Date).ToList();
                var remove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (days > 0)
                {
                    DateTime cutoff = DateTime.Now.AddDays(-days);
                    // Undated files are never removed by age, only by count.
                    foreach (var it in items) if (it.Date != DateTime.MinValue && it.Date < cutoff) remove.Add(it.Name);
                }
                // With max 3 and 5 files, indices 3 and 4 are marked. The set keeps a name marked
                // by both rules from being deleted twice.
                if (max > 0 && items.Count > max)
                    for (int i = max; i < items.Count; i++) remove.Add(items[i].Name);
                foreach (var name in remove)
                {
                    try { c.Delete(name); log("Retention distante: supprime " + name); }
                    catch (Exception ex) { log("Retention distante echec " + name + ": " + ex.Message); }
                }
            }
            catch (Exception ex) { log("Retention distante: erreur " + ex.Message); }
        }
    }
}
