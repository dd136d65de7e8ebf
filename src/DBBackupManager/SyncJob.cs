/*
 * Holds folder-pair sync jobs and reads and writes them as an INI-like text file. A new SyncJob
 * takes its filters, versioning, mode and conflict defaults from configuration at construction.
 * Load parses each [Job] section into one job, and Save writes the same keys back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DBBackupManager
{
    // Job de synchronisation : une paire de dossiers. Valeurs par defaut : cles Sync* de la configuration.
    class SyncJob
    {
        public string Name = "", Left = "", Right = "";
        /// <summary>
        /// Read when the object is created, so a job built after Config.Load gets the current
        /// defaults.
        /// </summary>
        public string Filters = Config.Get("SyncFilters");
        public bool Versioning = Config.GetBool("SyncVersioning");
        public string Mode = Config.Get("SyncMode");         // TwoWay, MirrorLR, MirrorRL
        public string Conflict = Config.Get("SyncConflict"); // Newer, Left, Right, Both
    }

    // Jobs enregistres dans Config.Dir\syncjobs.ini : une section [Job] par job, puis cle=valeur.
    static class JobStore
    {
        public static readonly string FilePath = Path.Combine(Config.Dir, "syncjobs.ini");

        public static List<SyncJob> Load()
        {
            // Loaded first because every SyncJob created below reads its defaults from
            // configuration.
            Config.Load();
            var jobs = new List<SyncJob>();
            // Without the jobs file, at most one job is returned, and only when both SyncLeft and
            // SyncRight are non-blank.
            if (!File.Exists(FilePath))
            {
                // Ancienne configuration : une seule paire SyncLeft / SyncRight.
                if (!Compat.IsNullOrWhiteSpace(Config.Get("SyncLeft")) && !Compat.IsNullOrWhiteSpace(Config.Get("SyncRight")))
                    jobs.Add(new SyncJob { Name = "Job 1", Left = Config.Get("SyncLeft"), Right = Config.Get("SyncRight") });
                return jobs;
            }
            SyncJob j = null;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string t = line.Trim();
                // Each [Job] header starts a new job; later key lines fill that job.
                if (t.Equals("[Job]", StringComparison.OrdinalIgnoreCase)) { j = new SyncJob(); jobs.Add(j); continue; }
                int i = t.IndexOf('=');
                // Lines before the first [Job], lines without '=' (such as the "#" heading) and
                // lines starting with '=' are skipped.
                if (j == null || i <= 0) continue;
                // Splits at the first '=', so a value may itself contain '='.
                string k = t.Substring(0, i).Trim(), v = t.Substring(i + 1).Trim();
                // Key names are case-sensitive, and unknown keys are ignored.
                switch (k)
                {
                    case "Name": j.Name = v; break;
                    case "Left": j.Left = v; break;
                    case "Right": j.Right = v; break;
                    case "Filters": j.Filters = v; break;
                    // Anything that does not parse as true, including a malformed value, turns
                    // versioning off.
                    case "Versioning": bool b; j.Versioning = bool.TryParse(v, out b) && b; break;
                    case "Mode": j.Mode = v; break;
                    case "Conflict": j.Conflict = v; break;
                }
            }
            return jobs;
        }

        public static void Save(List<SyncJob> jobs)
        {
            Directory.CreateDirectory(Config.Dir);
            var sb = new StringBuilder();
            sb.AppendLine("# Jobs de synchronisation ValleLia & Backup");
            foreach (var j in jobs)
            {
                sb.AppendLine("[Job]");
                sb.AppendLine("Name=" + j.Name); sb.AppendLine("Left=" + j.Left); sb.AppendLine("Right=" + j.Right);
                // bool.ToString writes "True" or "False", which bool.TryParse in Load reads back.
                sb.AppendLine("Filters=" + j.Filters); sb.AppendLine("Versioning=" + j.Versioning);
                sb.AppendLine("Mode=" + j.Mode); sb.AppendLine("Conflict=" + j.Conflict);
            }
            File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
        }
    }
}
