/*
 * Synchronises pairs of folders in one of three modes and keeps replaced or deleted files as
 * versions. RunJob scans both sides, takes the case-insensitive union of relative paths, and hands
 * each path to a per-run Run object. Run decides between copy, mirror delete and conflict, and
 * counts the outcomes. Keep moves the old copy into _LDS_history\<run stamp>\<path> when
 * versioning is on. ListHistory and RestoreHistory read that same layout back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DBBackupManager
{
    // Synchronisation de paires de dossiers : bidirectionnelle ou miroir, conflits, versionnage dans _LDS_history.
    static class SyncEngine
    {
        /// <summary>
        /// Folder under each root that holds kept versions; Scan excludes it so versions are never
        /// synchronised.
        /// </summary>
        const string History = "_LDS_history";

        public class HistItem { public string Root, Rel, Stamp; }

        public static bool RunAllJobs(Action<string> log)
        {
            bool all = true;
            // Every job runs even after one fails; the result is true only if all succeeded.
            foreach (var j in JobStore.Load()) if (!RunJob(j, log)) all = false;
            return all;
        }

        // true = job execute sans erreur.
        public static bool RunJob(SyncJob job, Action<string> log)
        {
            log("=== Synchro '" + job.Name + "' (" + job.Mode + ") ===");
            // A missing left folder aborts the job. The right folder is created instead.
            if (Compat.IsNullOrWhiteSpace(job.Left) || !Directory.Exists(job.Left))
            { log("ERREUR: dossier gauche introuvable: '" + job.Left + "'"); return false; }
            try
            {
                Directory.CreateDirectory(job.Right);
                // One stamp per run, shared by every version folder and conflict name the run
                // creates. Its yyyyMMdd_HHmmss format sorts chronologically as text.
                var ctx = new Run { Job = job, Log = log, Stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss") };
                var left = Scan(job.Left, job.Filters);
                var right = Scan(job.Right, job.Filters);
                foreach (string rel in left.Keys.Union(right.Keys, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    FileInfo l, r;
                    left.TryGetValue(rel, out l); right.TryGetValue(rel, out r);
                    // One file's failure is counted and logged, and the loop moves on to the next
                    // path.
                    try { ctx.Settle(rel, l, r); }
                    catch (Exception ex) { ctx.Errors++; log("  ! Erreur: " + rel + " -> " + ex.Message); }
                }
                log("Synchro terminee: " + ctx.Copied + " copie(s), " + ctx.Replaced + " remplacement(s), "
                    + ctx.Removed + " suppression(s), " + ctx.Errors + " erreur(s).");
                return ctx.Errors == 0;
            }
            catch (Exception ex) { log("ERREUR synchro: " + ex.Message); return false; }
        }

        // Fichiers retenus par les filtres (';' ou ','), chemin relatif -> fichier ; _LDS_history exclu.
        static Dictionary<string, FileInfo> Scan(string root, string filters)
        {
            var d = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
            string[] pats = (filters ?? "").Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            // Empty or null filters mean every file.
            if (pats.Length == 0) pats = new string[] { "*" };
            foreach (string p in pats)
                foreach (string f in Directory.GetFiles(root, p, SearchOption.AllDirectories))
                {
                    string rel = Rel(root, f);
                    // A file matching several patterns lands in the same key once. Only the
                    // top-level _LDS_history folder is excluded.
                    if (!rel.StartsWith(History + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) d[rel] = new FileInfo(f);
                }
            return d;
        }

        static string Rel(string root, string path)
        {
            // Cuts the root's length and any leading separator. Root "C:\A\" with path
            // "C:\A\x\y.txt" gives "x\y.txt".
            return path.Substring(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length)
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Carries one job run's settings, stamp and counters across every Settle call.
        /// </summary>
        sealed class Run
        {
            public SyncJob Job; public Action<string> Log; public string Stamp;
            public int Copied, Replaced, Removed, Errors;

            public void Settle(string rel, FileInfo l, FileInfo r)
            {
                string mode = Job.Mode;
                // Any mode other than the two mirror modes acts as two-way: a missing side
                // receives a copy, and differing files go to Conflict.
                if (mode.Equals("MirrorLR", StringComparison.OrdinalIgnoreCase)) Mirror(rel, l, r, Job.Right);
                else if (mode.Equals("MirrorRL", StringComparison.OrdinalIgnoreCase)) Mirror(rel, r, l, Job.Left);
                else if (l == null) Copy(r, Job.Left, rel);
                else if (r == null) Copy(l, Job.Right, rel);
                else if (Differs(l, r)) Conflict(rel, l, r);
            }

            // La source impose son etat a la destination.
            void Mirror(string rel, FileInfo src, FileInfo dst, string dstRoot)
            {
                // The source lacks the file, so the destination copy is deleted, or moved into
                // history when versioning is on.
                if (src == null) { Keep(dstRoot, rel, true); Log("  Supprime: " + rel); Removed++; }
                else if (dst == null) Copy(src, dstRoot, rel);
                else if (Differs(src, dst)) Copy(src, dstRoot, rel);
            }

            void Conflict(string rel, FileInfo l, FileInfo r)
            {
                string c = Job.Conflict;
                // Any value other than Left or Right, including Both, picks the newer write time.
                // An exact tie keeps the left file.
                bool leftWins = c.Equals("Left", StringComparison.OrdinalIgnoreCase) ? true
                    : c.Equals("Right", StringComparison.OrdinalIgnoreCase) ? false
                    : l.LastWriteTimeUtc >= r.LastWriteTimeUtc;
                FileInfo win = leftWins ? l : r, lose = leftWins ? r : l;
                Log("  Conflit: " + rel + " -> " + (leftWins ? "gauche" : "droite") + " retenu");
                if (c.Equals("Both", StringComparison.OrdinalIgnoreCase))
                {
                    // La copie perdante est gardee des deux cotes sous un nom de conflit.
                    string dir = Path.GetDirectoryName(rel);
                    // "dir\report.txt" becomes "dir\report (conflit <stamp>).txt", written on both
                    // sides before the winner overwrites the loser.
                    string name = Path.Combine(dir, Path.GetFileNameWithoutExtension(rel) + " (conflit " + Stamp + ")" + Path.GetExtension(rel));
                    BackupEngine.CopyFileShared(lose.FullName, Path.Combine(Job.Left, name));
                    BackupEngine.CopyFileShared(lose.FullName, Path.Combine(Job.Right, name));
                    Log("  Copie de conflit conservee: " + name);
                }
                Copy(win, leftWins ? Job.Right : Job.Left, rel);
            }

            void Copy(FileInfo src, string dstRoot, string rel)
            {
                string dst = Path.Combine(dstRoot, rel);
                bool exists = File.Exists(dst);
                // With versioning, the current file is moved into history before the copy. Without
                // it, the file stays for CopyFileShared to write over.
                if (exists) Keep(dstRoot, rel, false);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                BackupEngine.CopyFileShared(src.FullName, dst);
                if (exists) { Log("  Remplace: " + dst); Replaced++; }
                else { Log("  Copie: " + dst); Copied++; }
            }

            // Avant remplacement ou suppression : ancienne copie deplacee dans _LDS_history\<horodatage>\<chemin> (si versionnage).
            void Keep(string root, string rel, bool remove)
            {
                string file = Path.Combine(root, rel);
                if (!Job.Versioning) { if (remove) File.Delete(file); return; }
                // The path is built as <root>\_LDS_history\<stamp>\<rel>, keeping the file's
                // subfolders.
                string dst = Path.Combine(Path.Combine(Path.Combine(root, History), Stamp), rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                // File.Move throws when the target exists, so a version already kept under this
                // stamp is deleted first.
                if (File.Exists(dst)) File.Delete(dst);
                File.Move(file, dst);
                Log("  Version conservee: " + dst);
            }
        }

        static bool Differs(FileInfo a, FileInfo b)
        {
            // tolerance de 2 s : horodatage arrondi par certains systemes de fichiers (FAT, NAS)
            return a.Length != b.Length || Math.Abs((a.LastWriteTimeUtc - b.LastWriteTimeUtc).TotalSeconds) > 2;
        }

        // Versions conservees sous <racine>\_LDS_history, plus recentes d'abord.
        public static List<HistItem> ListHistory(List<string> roots)
        {
            var items = new List<HistItem>();
            // Roots are deduplicated case-insensitively so a folder used by two jobs is listed
            // once.
            foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string h = Path.Combine(root, History);
                if (!Directory.Exists(h)) continue;
                foreach (string d in Directory.GetDirectories(h))
                    foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                        items.Add(new HistItem { Root = root, Stamp = Path.GetFileName(d), Rel = Rel(d, f) });
            }
            // Stamps are folder names in yyyyMMdd_HHmmss form, so ordinal descending order puts
            // the newest first.
            return items.OrderByDescending(i => i.Stamp, StringComparer.Ordinal).ToList();
        }

        public static bool RestoreHistory(HistItem item, string target, bool overwrite, Action<string> log)
        {
            try
            {
                string src = Path.Combine(Path.Combine(Path.Combine(item.Root, History), item.Stamp), item.Rel);
                string dst = Path.Combine(target, item.Rel);
                // Without overwrite, an existing target is left untouched and false is returned.
                if (File.Exists(dst) && !overwrite) { log("Existe deja, non restaure: " + dst); return false; }
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                BackupEngine.CopyFileShared(src, dst);
                log("Version restauree: " + item.Rel + " [" + item.Stamp + "] -> " + dst);
                return true;
            }
            catch (Exception ex) { log("ERREUR restauration de version: " + ex.Message); return false; }
        }
    }
}
