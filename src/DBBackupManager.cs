/*
 * Holds the program's shared static services: a flat key=value settings store kept in an ini-style
 * file under the user's local application data, a monthly log writer, a two-language string table,
 * and the green styling for buttons and menus. Config.Load must run before Get, Set or Save can
 * work on file values: it rebuilds the live dictionary from the built-in defaults and then lays
 * the file's lines over them. Logger and Config share the same base folder, so deleting it removes
 * both settings and logs. Lang picks its column from a static field that can be changed at run
 * time.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DBBackupManager
{
    // ---------------- Config ----------------
    static class Config
    {
        public const string Product = "ValleLia & Backup";
        public const string Author = "Peldetia Consulting";
        public const string Website = "https://vendor.example";
        public const string Platform = "https://platform.vendor.example";
        public const string Version = "1.0.0";
        public const string TaskName = "ValleLia";

        /// <summary>
        /// Base folder for both the settings file and the logs, under the per-user local
        /// application data folder, so each Windows user has separate settings.
        /// </summary>
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValleLia");
        public static readonly string FilePath = Path.Combine(Dir, "config.ini");
        public static readonly string LogDir = Path.Combine(Dir, "logs");

        /// <summary>
        /// Live settings with case-insensitive keys; empty until Load runs, so Save before Load
        /// writes only the header line.
        /// </summary>
        static readonly Dictionary<string, string> D = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Fallback value for every known key; Load copies all of them into D first, so a file
        /// missing a key still yields the default here. Per the UI labels, a MaxCopies value of 0
        /// means unlimited.
        /// </summary>
        static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"SourcePath",""},
            {"NasPath",""},
            {"LocalCopyEnabled","false"},
            {"LocalCopyPath",""},
            {"FilePatterns","*"},
            {"Compress","true"},
            {"Prefix","DB"},
            {"ScheduleType","Daily"},
            {"DailyTime","22:00"},
            {"IntervalHours","6"},
            {"IntervalMinutes","60"},
            {"RetentionDaysNas","30"},
            {"RetentionDaysLocal","7"},
            {"MaxCopiesNas","0"},
            {"MaxCopiesLocal","0"},
            {"Language","fr"},
            // --- Sync ---
            {"SyncLeft",""}, {"SyncRight",""}, {"SyncMode","TwoWay"}, {"SyncConflict","Newer"},
            {"SyncVersioning","true"}, {"SyncRealtime","false"}, {"SyncFilters","*"},
            // --- Distant / cloud ---
            {"RemoteEnabled","false"}, {"RemoteType","FTP"}, {"RemoteHost",""}, {"RemotePort","21"},
            {"RemoteUser",""}, {"RemotePassEnc",""}, {"RemoteDir",""}, {"RemoteUrl",""}, {"RemoteSecure","false"},
            {"DropboxAppKey",""}, {"DropboxAppSecretEnc",""}, {"DropboxRefreshTokenEnc",""},
            {"DropboxAuthUrl","https://www.dropbox.com/oauth2/authorize"}, {"DropboxApiUrl","https://api.dropboxapi.com"}, {"DropboxContentUrl","https://content.dropboxapi.com"},
            {"SchedulePassEnc",""},
            {"Encrypt","false"}, {"EncryptPassEnc",""}, {"Checksum","true"}, {"UseVss","false"},
            {"ConsoleUrl","https://platform.vendor.example/app"}, {"DeviceApiKeyEnc",""}
        };

        /// <summary>
        /// Rebuilds the settings: defaults first, then each valid file line overrides by key; a
        /// later duplicate key in the file wins over an earlier one.
        /// </summary>
        public static void Load()
        {
            // Clearing first drops any keys set in memory since the last load, so unsaved Set
            // calls are lost.
            D.Clear();
            foreach (var kv in Defaults) D[kv.Key] = kv.Value;
            // Any read error is swallowed, leaving the defaults plus whatever lines were applied
            // before the failure.
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        string t = line.Trim();
                        // Blank lines and lines starting with # or ; are treated as comments.
                        if (t.Length == 0 || t.StartsWith("#") || t.StartsWith(";")) continue;
                        int i = t.IndexOf('=');
                        // A line with no '=' or with '=' in the first column has no key and is
                        // skipped.
                        if (i <= 0) continue;
                        // Only the first '=' splits, so "RemoteUrl=a=b" stores "a=b". Because the
                        // keys are case-insensitive, "prefix=X" overwrites the existing "Prefix"
                        // entry.
                        D[t.Substring(0, i).Trim()] = t.Substring(i + 1).Trim();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes every entry in D, defaults included, replacing the whole file; unlike Load,
        /// exceptions here reach the caller.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Dir);
            var sb = new StringBuilder();
            sb.AppendLine("# Configuration ValleLia & Backup");
            // Values are written raw, so a value containing a line break would split into separate
            // lines on the next Load.
            foreach (var kv in D) sb.AppendLine(kv.Key + "=" + kv.Value);
            File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Looks in D, then in Defaults, then returns an empty string, so an unknown key never
        /// throws.
        /// </summary>
        public static string Get(string k) { return D.ContainsKey(k) ? D[k] : (Defaults.ContainsKey(k) ? Defaults[k] : ""); }
        /// <summary>
        /// Null is stored as an empty string, so Save never writes "null".
        /// </summary>
        public static void Set(string k, string v) { D[k] = v == null ? "" : v; }
        /// <summary>
        /// Accepts only what bool.TryParse accepts ("true"/"false", any case). Anything else,
        /// including "1" or "yes", gives false.
        /// </summary>
        public static bool GetBool(string k) { bool b; return bool.TryParse(Get(k), out b) ? b : false; }
        /// <summary>
        /// Unparseable text gives 0; "6h" for IntervalHours reads as 0, the same value the UI
        /// treats as unlimited for max copies.
        /// </summary>
        public static int GetInt(string k) { int n; return int.TryParse(Get(k), out n) ? n : 0; }
    }

    // ---------------- Journal ----------------
    static class Logger
    {
        /// <summary>
        /// Serializes appends from several threads in this process so that lines don't interleave
        /// or collide on the file.
        /// </summary>
        static readonly object Lock = new object();

        public static string CurrentLogFile
        {
            // The file name holds the four-digit year and two-digit month, so each calendar month
            // starts a new log file and older months stay untouched.
            get { return Path.Combine(Config.LogDir, "backup_" + DateTime.Now.ToString("yyyyMM") + ".log"); }
        }

        /// <summary>
        /// Prefixes each message with a local timestamp and appends it as one line.
        /// </summary>
        public static void Write(string msg)
        {
            // Every error is swallowed so that logging can never make a backup or UI action fail.
            try
            {
                // Runs outside the lock; CreateDirectory does nothing when the folder exists, so
                // concurrent calls are harmless.
                Directory.CreateDirectory(Config.LogDir);
                lock (Lock)
                {
                    File.AppendAllText(CurrentLogFile,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch { }
        }
    }

    // ---------------- Langue FR/EN ----------------
    static class Lang
    {
        /// <summary>
        /// Language code read by S on every lookup; only the exact, lowercase string "en" selects
        /// English.
        /// </summary>
        public static string Cur = "fr";
        /// <summary>
        /// Each key maps to a two-entry array: index 0 French, index 1 English. A new entry needs
        /// both so that index 1 exists.
        /// </summary>
        static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>()
        {
            {"m_backup",        new[]{"Sauvegarde","Backup"}},
            {"m_backup_now",    new[]{"Sauvegarder maintenant","Back up now"}},
            {"m_restore",       new[]{"Restaurer / Relocaliser...","Restore / Relocate..."}},
            {"m_journal",       new[]{"Voir le journal","View log"}},
            {"m_sync",          new[]{"Synchronisation","Sync"}},
            {"m_sync_now",      new[]{"Synchroniser maintenant","Sync now"}},
            {"m_sync_rt",       new[]{"Synchronisation temps reel","Real-time sync"}},
            {"m_config",        new[]{"Configuration","Configuration"}},
            {"m_save",          new[]{"Enregistrer les parametres","Save settings"}},
            {"m_sched_on",      new[]{"Activer la planification","Enable schedule"}},
            {"m_sched_off",     new[]{"Desactiver la planification","Disable schedule"}},
            {"m_openfolder",    new[]{"Ouvrir le dossier de configuration","Open configuration folder"}},
            {"m_remote",        new[]{"Destinations distantes (FTP/WebDAV/Dropbox)...","Remote destinations (FTP/WebDAV/Dropbox)..."}},
            {"m_console",       new[]{"Console web (compte, appareil)...","Web console (account, device)..."}},
            {"m_quit",          new[]{"Quitter","Quit"}},
            {"m_lang",          new[]{"Langue","Language"}},
            {"m_about",         new[]{"A propos","About"}},
            {"g1",              new[]{"1. Sources et destinations","1. Sources and destinations"}},
            {"g2",              new[]{"2. Fichiers et compression","2. Files and compression"}},
            {"g3",              new[]{"3. Planification (automatisation)","3. Scheduling (automation)"}},
            {"g4",              new[]{"4. Plan de conservation (retention)","4. Retention plan"}},
            {"l_source",        new[]{"Dossier base de donnees (Serveur 2003, ex: \\\\SRV2003\\SQLData)","Database folder (Server 2003, e.g. \\\\SRV2003\\SQLData)"}},
            {"l_nas",           new[]{"Destination NAS (ex: \\\\NAS\\DBBackups)","NAS destination (e.g. \\\\NAS\\DBBackups)"}},
            {"c_local",         new[]{"Copie locale supplementaire :","Additional local copy:"}},
            {"l_patterns",      new[]{"Filtres fichiers (ex: *.mdf;*.ldf;*.bak  -  '*' = tout) :","File filters (e.g. *.mdf;*.ldf;*.bak  -  '*' = all):"}},
            {"c_compress",      new[]{"Compresser en ZIP","Compress to ZIP"}},
            {"l_prefix",        new[]{"Prefixe des sauvegardes :","Backup prefix:"}},
            {"l_schedpass",     new[]{"Mot de passe Windows (necessaire sur certains systemes anciens, ex. Server 2003) :","Windows password (required on some older systems, e.g. Server 2003):"}},
            {"c_encrypt",       new[]{"Chiffrer (AES-256)","Encrypt (AES-256)"}},
            {"l_encpass",       new[]{"Passphrase :","Passphrase:"}},
            {"c_checksum",      new[]{"Verif. integrite (SHA-256)","Integrity check (SHA-256)"}},
            {"c_vss",           new[]{"Cliche VSS (lit les fichiers verrouilles - admin requis)","VSS snapshot (reads locked files - admin required)"}},
            {"l_freq",          new[]{"Frequence :","Frequency:"}},
            {"freq_daily",      new[]{"Quotidienne","Daily"}},
            {"freq_hourly",     new[]{"Toutes les X heures","Every X hours"}},
            {"freq_minutes",    new[]{"Toutes les X minutes","Every X minutes"}},
            {"l_time",          new[]{"Heure (HH:mm) :","Time (HH:mm):"}},
            {"l_hours",         new[]{"Heures :","Hours:"}},
            {"l_minutes",       new[]{"Minutes :","Minutes:"}},
            {"l_ret_nas",       new[]{"NAS : conserver (jours)","NAS: keep (days)"}},
            {"l_maxcopies",     new[]{"max copies","max copies"}},
            {"l_ret_loc",       new[]{"Local : conserver (jours)","Local: keep (days)"}},
            {"l_max",           new[]{"max","max"}},
            {"l_unlimited",     new[]{"(0 = illimite)","(0 = unlimited)"}},
            {"b_save",          new[]{"Enregistrer","Save"}},
            {"b_now",           new[]{"Sauvegarder maintenant","Back up now"}},
            {"b_restore",       new[]{"Restaurer / Relocaliser...","Restore / Relocate..."}},
            {"b_log",           new[]{"Journal","Log"}},
            {"l_journal",       new[]{"Journal :","Log:"}},
            {"browse",          new[]{"Parcourir...","Browse..."}},
            {"st_active",       new[]{"Etat : planification ACTIVE (tache \"{0}\").","Status: schedule ACTIVE (task \"{0}\")."}},
            {"st_inactive",     new[]{"Etat : planification inactive.","Status: schedule inactive."}},
            {"msg_saved",       new[]{"Parametres enregistres.","Settings saved."}},
            {"msg_sched_on",    new[]{"Planification activee.","Schedule enabled."}},
            {"msg_sched_off",   new[]{"Planification desactivee.","Schedule disabled."}},
            {"sync_soon",       new[]{"La synchronisation bidirectionnelle / temps reel arrive en Phase 2.","Bidirectional / real-time sync is coming in Phase 2."}},
            {"run_manual",      new[]{"Lancement de la sauvegarde manuelle...","Starting manual backup..."}},
            {"done",            new[]{">> Termine.",">> Done."}},
            {"failed",          new[]{">> Echec (voir journal).",">> Failed (see log)."}},
            {"no_log",          new[]{"Aucun journal pour ce mois.","No log for this month."}},
            {"about_open",      new[]{"Ouvrir le site web de la plateforme ?","Open the platform website?"}}
        };
        /// <summary>
        /// Any value other than "en" (for example "EN" or "de") falls back to French, index 0.
        /// </summary>
        static int I { get { return Cur == "en" ? 1 : 0; } }
        /// <summary>
        /// A missing key returns the key itself, so a typo shows up on screen as raw text rather
        /// than throwing. Entries such as st_active contain a {0} placeholder for the caller to
        /// fill with string.Format.
        /// </summary>
        public static string S(string k) { return T.ContainsKey(k) ? T[k][I] : k; }
    }

    // ---------------- Theme vert profond ----------------
    static class Theme
    {
        public static readonly Color Green = Color.FromArgb(34, 164, 71);
        public static readonly Color GreenDark = Color.FromArgb(31, 122, 58);

        /// <summary>
        /// Gives a button the flat green look with white bold text and no border; each call creates
        /// a new Font object.
        /// </summary>
        public static void StyleButton(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Green;
            b.ForeColor = Color.White;
            b.FlatAppearance.BorderSize = 0;
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
        }
    }

    /// <summary>
    /// Colours for highlighted and pressed menu items and for menu borders; a
    /// ToolStripProfessionalRenderer reads its colours from a ProfessionalColorTable like this one,
    /// and members not overridden keep the standard professional colours.
    /// </summary>
    sealed class GreenColorTable : ProfessionalColorTable
    {
        /// <summary>
        /// The solid highlight and the gradient start use the same light green, so a selected item
        /// looks the same whether or not the renderer draws a gradient.
        /// </summary>
        public override Color MenuItemSelected { get { return Color.FromArgb(210, 238, 218); } }
        public override Color MenuItemSelectedGradientBegin { get { return Color.FromArgb(210, 238, 218); } }
        public override Color MenuItemSelectedGradientEnd { get { return Color.FromArgb(198, 232, 208); } }
        public override Color MenuItemBorder { get { return Theme.GreenDark; } }
        public override Color MenuBorder { get { return Theme.GreenDark; } }
        /// <summary>
        /// The pressed state uses one colour at both gradient ends, which gives a flat fill.
        /// </summary>
        public override Color MenuItemPressedGradientBegin { get { return Color.FromArgb(198, 232, 208); } }
        public override Color MenuItemPressedGradientEnd { get { return Color.FromArgb(198, 232, 208); } }
    }
}
