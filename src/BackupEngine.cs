/*
 * Backs up a source folder and restores a chosen backup, reporting every step through a
 * caller-supplied log callback. RunBackup reloads settings and gathers the files that match the
 * configured patterns. It then takes one of two paths: stage, zip, optionally encrypt and hash,
 * and send the archive to the NAS, local and remote destinations; or copy the tree file by file
 * into a folder named after the run. ApplyRetention then prunes older backups that ListBackups
 * finds and sorts newest first. Restore checks any adjacent .sha256 file, then decrypts, unzips or
 * copies the backup back, skipping archive entries that would land outside the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DBBackupManager
{
    internal static class BackupEngine
    {
        /// <summary>
        /// Splits the FilePatterns setting on semicolons or commas and trims each piece, so "*.mdb;
        /// *.ldb,," gives ["*.mdb", "*.ldb"]. A blank setting gives the single pattern "*", but a
        /// setting made only of separators gives an empty array.
        /// </summary>
        static string[] Patterns()
        {
            string p = Config.Get("FilePatterns");
            if (Compat.IsNullOrWhiteSpace(p)) return new string[] { "*" };
            return p.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }

        /// <summary>
        /// Searches the source recursively once per pattern and merges the results into a
        /// case-insensitive set, so a file matched by both "*.mdb" and "data*" is listed once. An
        /// empty pattern array gives an empty list. The list follows the set's enumeration order,
        /// not any sort.
        /// </summary>
        static List<string> CollectFiles(string source)
        {
            var patterns = Patterns();
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (patterns.Length == 1 && patterns[0] == "*")
            {
                foreach (string f in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) set.Add(f);
            }
            else
            {
                foreach (string p in patterns)
                foreach (string f in Directory.GetFiles(source, p, SearchOption.AllDirectories)) set.Add(f);
            }
            return set.ToList();
        }

        /// <summary>
        /// Rebuilds the file's path relative to source under destRoot, creating parent folders
        /// first. For example, source C:\Data, file C:\Data\sub\a.mdb and destRoot N:\DB_x give
        /// N:\DB_x\sub\a.mdb. This relies on file starting with source, which holds for paths that
        /// Directory.GetFiles returned for that source.
        /// </summary>
        static void CopyTree(string source, string file, string destRoot)
        {
            string rel = file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string target = Path.Combine(destRoot, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            CopyFileShared(file, target);
        }

        // Copie robuste même si le fichier est ouvert par une autre application (lecture partagée)
        public static void CopyFileShared(string src, string dst)
        {
            // Opening with FileShare.ReadWrite | Delete lets the read succeed while another
            // process still holds the file open for writing. The output is created or truncated
            // and locked for the copy, and 128 KB chunks are copied until Read returns 0.
            using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var output = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buf = new byte[128 * 1024]; int n;
                while ((n = input.Read(buf, 0, buf.Length)) > 0) output.Write(buf, 0, n);
            }
            // Copying the timestamp is best effort: if it fails, the data is already copied and
            // the method still returns normally.
            try { File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(src)); } catch { }
        }

        /// <summary>
        /// Uses the same chunked loop as CopyFileShared but reads from Vss.OpenRead on a snapshot
        /// path. The source's write time is not copied to the destination.
        /// </summary>
        static void CopyFromSnapshot(string snapPath, string dst)
        {
            using (var input = Vss.OpenRead(snapPath))
            using (var output = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buf = new byte[128 * 1024]; int n;
                while ((n = input.Read(buf, 0, buf.Length)) > 0) output.Write(buf, 0, n);
            }
        }

        // Prépare une copie COHÉRENTE des fichiers : snapshot VSS (app fermée) sinon copie partagée.
        // Retourne le dossier de staging et la liste des fichiers staged (chemins absolus).
        static string StageFiles(string source, List<string> files, Action<string> log, out List<string> stagedFiles)
        {
            // The GUID gives each run its own temp folder, so leftovers from earlier runs never
            // collide with this one. The caller must delete the folder; RunBackup does so in a
            // finally block.
            string staging = Path.Combine(Path.GetTempPath(), "LDS_stage_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            stagedFiles = new List<string>();

            string snapDevice = null, snapId = null;
            if (Config.GetBool("UseVss"))
            {
                try
                {
                    string root = Path.GetPathRoot(source); // ex: "E:\"
                    // Only a drive-letter root such as "E:\" (three characters with a colon
                    // second) is tried. A network root falls back to the shared copy, and any
                    // exception while creating the snapshot is logged and the run continues
                    // without it.
                    if (root != null && root.Length == 3 && root[1] == ':')
                        snapDevice = Vss.CreateSnapshot(root, out snapId, log);
                    else
                        log("VSS: non applicable a un chemin reseau -> copie classique.");
                }
                catch (Exception ex) { log("VSS: " + ex.Message + " -> copie classique."); }
            }

            int ok = 0, bad = 0, fromVss = 0;
            try
            {
                foreach (string f in files)
                {
                    string rel = f.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string dst = Path.Combine(staging, rel);
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        bool done = false;
                        if (snapDevice != null)
                        {
                            // For each file the snapshot copy is tried first, and any failure
                            // silently falls back to CopyFileShared. fromVss counts only the files
                            // whose snapshot copy finished.
                            try { CopyFromSnapshot(Vss.MapToSnapshot(snapDevice, f), dst); fromVss++; done = true; }
                            catch { /* fichier absent du cliché ou fonction non supportée -> repli */ }
                        }
                        if (!done) CopyFileShared(f, dst);
                        // A file is added only once it is in staging. A file that failed both ways
                        // is logged, counted in bad and left out of the archive.
                        stagedFiles.Add(dst);
                        ok++;
                    }
                    catch (Exception ex)
                    {
                        bad++;
                        log("  ! Copie impossible: " + rel + " -> " + ex.Message);
                    }
                }
            }
            finally
            {
                // Deleting the snapshot in finally releases it even if the loop throws. snapId
                // stays null when no snapshot was created.
                if (snapId != null) Vss.DeleteSnapshot(snapId, log);
            }
            // For example, 10 files with 7 copied from the snapshot and 2 failures log "8
            // fichier(s) (dont 7 via cliche VSS), 2 ignore(s)".
            log("Copie preparatoire: " + ok + " fichier(s)" + (fromVss > 0 ? " (dont " + fromVss + " via cliche VSS)" : "")
                + (bad > 0 ? ", " + bad + " ignore(s)" : ""));
            return staging;
        }

        static void TryDeleteDir(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { } }

        // Chemin de destination d'une entrée d'archive, ou null s'il sort du dossier cible.
        static string EntryTarget(string targetDir, string entryName)
        {
            // The target is reduced to a full path ending in exactly one separator, so "C:\Out"
            // cannot prefix-match "C:\Out2\x".
            string root = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Forward slashes and ".." segments are resolved first. With target C:\Out,
            // "sub/a.mdb" gives C:\Out\sub\a.mdb, while "../x.txt" or a rooted name resolves
            // outside the target and returns null.
            string dst = Path.GetFullPath(Path.Combine(root, entryName.Replace('/', Path.DirectorySeparatorChar)));
            return dst.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? dst : null;
        }

        // true = succeeded ; any unexpected error is logged and reported as a failure.
        public static bool RunBackup(Action<string> log)
        {
            try
            {
                Config.Load();
                string source = Config.Get("SourcePath");
                string nas = Config.Get("NasPath");
                bool compress = Config.GetBool("Compress");
                bool localCopy = Config.GetBool("LocalCopyEnabled");
                string localPath = Config.Get("LocalCopyPath");
                string prefix = Config.Get("Prefix"); if (Compat.IsNullOrWhiteSpace(prefix)) prefix = "DB";

                log("=== Debut sauvegarde ===");
                bool remote = Config.GetBool("RemoteEnabled");
                bool ok = true; // false : l'envoi distant a echoue, ou aucune destination (NAS ou distante) n'a recu la sauvegarde

                // Both checks return false before any folder is created. A blank NAS path is
                // accepted only when the remote destination is enabled.
                if (Compat.IsNullOrWhiteSpace(source) || !Directory.Exists(source))
                { log("ERREUR: dossier source introuvable: '" + source + "'"); return false; }
                if (Compat.IsNullOrWhiteSpace(nas) && !remote)
                { log("ERREUR: aucune destination (NAS/local ou distante)."); return false; }

                if (!Compat.IsNullOrWhiteSpace(nas)) Directory.CreateDirectory(nas);
                if (localCopy && !Compat.IsNullOrWhiteSpace(localPath)) Directory.CreateDirectory(localPath);

                // The name is the prefix plus local time to the second (DB_yyyyMMdd_HHmmss).
                // ListBackups and retention later find backups by the same prefix + "_".
                string name = prefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var files = CollectFiles(source);
                log("Fichiers selectionnes: " + files.Count);

                if (compress)
                {
                    string tmpZip = Path.Combine(Path.GetTempPath(), name + ".zip");
                    if (File.Exists(tmpZip)) File.Delete(tmpZip);

                    // Étape 1 : copie préparatoire (contourne les verrous, instantanée VSS si possible)
                    log("Copie preparatoire des fichiers (evite les fichiers en cours d'utilisation)...");
                    List<string> staged;
                    // staged holds only the files that copied successfully, as absolute paths
                    // beginning with stagingDir.
                    string stagingDir = StageFiles(source, files, log, out staged);
                    try
                    {
                        // Étape 2 : compression de la copie
                        log("Compression de la copie en cours...");
                        // The staging folder is removed in finally after the writer is disposed,
                        // whether or not zipping succeeded.
                        using (var zw = new MiniZipWriter(tmpZip))
                            foreach (string f in staged)
                            {
                                // Each entry is named by its path relative to staging, so
                                // stagingDir\sub\a.mdb becomes "sub\a.mdb". A failing entry is
                                // logged and the others are still added.
                                string rel = f.Substring(stagingDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                try { zw.CreateEntryFromFile(f, rel); }
                                catch (Exception e) { log("  ! Ignore: " + rel + " -> " + e.Message); }
                            }
                    }
                    finally { TryDeleteDir(stagingDir); }

                    // Étape 3 (optionnelle) : chiffrement AES-256 du zip
                    bool encrypt = Config.GetBool("Encrypt");
                    // The passphrase is read even when Encrypt is off. Encryption happens only
                    // when the flag is set and the passphrase is non-empty; otherwise the plain
                    // zip is shipped.
                    string pass = Sec.Unprotect(Config.Get("EncryptPassEnc"));
                    string artifact = tmpZip;
                    string artifactName = name + ".zip";
                    if (encrypt && !string.IsNullOrEmpty(pass))
                    {
                        string enc = tmpZip + ".enc";
                        Crypto.EncryptFile(tmpZip, enc, pass);
                        artifact = enc;
                        artifactName = name + ".zip.enc";
                        log("Chiffrement AES-256 applique.");
                    }
                    else if (encrypt) log("(info) Chiffrement demande mais passphrase vide -> non chiffre.");

                    bool checksum = Config.GetBool("Checksum");
                    // The hash covers the final artifact, which is the .enc file when encryption
                    // ran. Restore hashes that same file.
                    string sha = checksum ? Crypto.Sha256(artifact) : null;
                    if (checksum) log("SHA-256: " + sha.Substring(0, 16) + "...");

                    // Integer division truncates, so a 1.9 MB artifact logs as 1 Mo and anything
                    // under 1 MB logs as 0.
                    long sizeMo = new FileInfo(artifact).Length / (1024 * 1024);

                    // Used for both the NAS and local destinations. It overwrites any file with
                    // the same name and writes a sidecar "<artifact>.sha256" containing "hash
                    // name"; Restore reads the first token of that sidecar.
                    Action<string> toDir = delegate (string dstDir) {
                        string dest = Path.Combine(dstDir, artifactName);
                        File.Copy(artifact, dest, true);
                        if (checksum) File.WriteAllText(dest + ".sha256", sha + "  " + artifactName);
                    };

                    if (!Compat.IsNullOrWhiteSpace(nas))
                    {
                        toDir(nas);
                        log("Copie NAS: " + Path.Combine(nas, artifactName) + " (" + sizeMo + " Mo)");
                    }
                    if (localCopy && !Compat.IsNullOrWhiteSpace(localPath))
                    {
                        toDir(localPath);
                        log("Copie locale: " + Path.Combine(localPath, artifactName));
                    }

                    // distant
                    if (remote)
                    {
                        try
                        {
                            // A remote failure only sets ok to false, and the NAS and local copies
                            // already made are kept. Remote retention runs only after a successful
                            // upload and reuses the NAS day and count limits.
                            var rc = RemoteFactory.From();
                            log("Envoi distant (" + Config.Get("RemoteType") + ")...");
                            rc.EnsureDir();
                            rc.Upload(artifact, artifactName);
                            log("Upload distant OK: " + artifactName + " (" + sizeMo + " Mo)");
                            RemoteFactory.Retention(rc, prefix, Config.GetInt("RetentionDaysNas"), Config.GetInt("MaxCopiesNas"), log);
                        }
                        catch (Exception e) { log("ERREUR distant: " + e.Message); ok = false; }
                    }

                    // nettoyage temporaires
                    try { File.Delete(tmpZip); } catch { }
                    // Temp files are removed after every destination has been served. artifact
                    // differs from tmpZip only when encryption ran.
                    if (artifact != tmpZip) { try { File.Delete(artifact); } catch { } }
                }
                else
                {
                    // In uncompressed mode each file is copied into a folder named after the run.
                    // Per-file failures are logged for the NAS copy but skipped without a log line
                    // for the local copy.
                    if (!Compat.IsNullOrWhiteSpace(nas))
                    {
                        string dest = Path.Combine(nas, name);
                        foreach (string f in files)
                            try { CopyTree(source, f, dest); } catch (Exception e) { log("  ! Ignore: " + f + " -> " + e.Message); }
                        log("Copie NAS (dossier): " + dest);
                    }
                    if (localCopy && !Compat.IsNullOrWhiteSpace(localPath))
                    {
                        string dest = Path.Combine(localPath, name);
                        foreach (string f in files) { try { CopyTree(source, f, dest); } catch { } }
                        log("Copie locale (dossier): " + dest);
                    }
                    if (remote) log("(info) La destination distante necessite la compression ZIP : activez 'Compresser en ZIP'.");
                    // Nothing is sent remotely without compression, so the run counts as failed
                    // when the remote was its only destination.
                    if (remote && Compat.IsNullOrWhiteSpace(nas)) ok = false; // ni NAS ni distant
                }

                // retention NAS et copie locale
                if (!Compat.IsNullOrWhiteSpace(nas))
                    ApplyRetention(nas, Config.GetInt("RetentionDaysNas"), Config.GetInt("MaxCopiesNas"), prefix, "NAS", log);
                // The local copy has its own day and count limits, separate from the NAS limits
                // used just above.
                if (localCopy && !Compat.IsNullOrWhiteSpace(localPath))
                    ApplyRetention(localPath, Config.GetInt("RetentionDaysLocal"), Config.GetInt("MaxCopiesLocal"), prefix, "LOCAL", log);

                log(ok ? "=== Sauvegarde terminee avec succes ===" : "=== Sauvegarde terminee avec erreurs ===");
                return ok;
            }
            catch (Exception ex)
            {
                log("ERREUR FATALE: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Collects zip, encrypted zip and folder backups whose names start with "prefix_" and
        /// sorts them newest first by write time. A missing root gives an empty list.
        /// </summary>
        public static List<string> ListBackups(string root, string prefix)
        {
            var list = new List<string>();
            if (!Directory.Exists(root)) return list;
            foreach (string f in Directory.GetFiles(root, prefix + "_*.zip")) list.Add(f);
            foreach (string f in Directory.GetFiles(root, prefix + "_*.zip.enc")) list.Add(f);
            foreach (string d in Directory.GetDirectories(root, prefix + "_*")) list.Add(d);
            return list.OrderByDescending(p => SafeWriteTime(p)).ToList();
        }

        static DateTime SafeWriteTime(string p)
        {
            // A path whose time cannot be read gets DateTime.MinValue, so it sorts last and falls
            // before any age cutoff.
            try { return File.Exists(p) ? File.GetLastWriteTime(p) : Directory.GetLastWriteTime(p); } catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Marks every backup older than days, plus every backup beyond the newest maxCopies; the
        /// set keeps a backup from being deleted twice when both rules match. A value of zero or
        /// less turns that rule off. For example, maxCopies 3 with five backups marks list[3] and
        /// list[4], the two oldest. A failure on one path is logged and the rest are still
        /// processed.
        /// </summary>
        public static void ApplyRetention(string root, int days, int maxCopies, string prefix, string label, Action<string> log)
        {
            try
            {
                var list = ListBackups(root, prefix);
                var toDelete = new HashSet<string>();
                if (days > 0)
                {
                    DateTime cutoff = DateTime.Now.AddDays(-days);
                    foreach (string p in list) if (SafeWriteTime(p) < cutoff) toDelete.Add(p);
                }
                if (maxCopies > 0 && list.Count > maxCopies)
                    for (int i = maxCopies; i < list.Count; i++) toDelete.Add(list[i]);
                foreach (string p in toDelete)
                {
                    try
                    {
                        if (File.Exists(p)) File.Delete(p);
                        else if (Directory.Exists(p)) Directory.Delete(p, true);
                        // The checksum sidecar goes with its backup. For folder backups no sidecar
                        // is written, so the check finds nothing.
                        try { if (File.Exists(p + ".sha256")) File.Delete(p + ".sha256"); } catch { }
                        log("Retention " + label + ": supprime " + Path.GetFileName(p));
                    }
                    catch (Exception e) { log("Retention " + label + ": echec " + p + " -> " + e.Message); }
                }
            }
            catch (Exception e) { log("Retention " + label + ": erreur " + e.Message); }
        }

        /// <summary>
        /// Accepts a .zip, a .zip.enc or a backup folder. Any failure, including a checksum
        /// mismatch, is logged and returns false.
        /// </summary>
        public static bool Restore(string backupPath, string targetDir, Action<string> log)
        {
            try
            {
                log("=== Restauration ===");
                log("Source: " + backupPath);
                log("Cible : " + targetDir);
                Directory.CreateDirectory(targetDir);

                // verif integrite si checksum present (fichier local .sha256)
                if (File.Exists(backupPath) && File.Exists(backupPath + ".sha256"))
                {
                    // Takes the text before the first space, which matches the "hash  name" form
                    // that RunBackup writes. The comparison ignores case.
                    string want = File.ReadAllText(backupPath + ".sha256").Split(' ')[0].Trim();
                    string have = Crypto.Sha256(backupPath);
                    if (!string.Equals(want, have, StringComparison.OrdinalIgnoreCase))
                    { log("ERREUR integrite: empreinte SHA-256 differente ! Restauration annulee."); return false; }
                    log("Integrite SHA-256 verifiee.");
                }

                // The archive is decrypted to a uniquely named temp zip using the passphrase saved
                // in the current settings, then extracted entry by entry.
                if (File.Exists(backupPath) && backupPath.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                {
                    string pass = Sec.Unprotect(Config.Get("EncryptPassEnc"));
                    if (string.IsNullOrEmpty(pass)) { log("ERREUR: sauvegarde chiffree, passphrase absente."); return false; }
                    string zipTmp = Path.Combine(Path.GetTempPath(), "lds_restore_" + Guid.NewGuid().ToString("N") + ".zip");
                    if (!Crypto.DecryptFile(backupPath, zipTmp, pass)) { log("ERREUR: dechiffrement echoue (mauvaise passphrase ?)."); return false; }
                    log("Dechiffrement AES-256 OK.");
                    using (var zr = new MiniZipReader(zipTmp))
                        foreach (var e in zr.Entries)
                        {
                            // Entries with an empty name are skipped, and EntryTarget drops any
                            // entry that would land outside targetDir.
                            if (string.IsNullOrEmpty(e.Name)) continue;
                            string dst = EntryTarget(targetDir, e.Name);
                            if (dst == null) { log("  ! Ignore: " + e.Name); continue; }
                            Directory.CreateDirectory(Path.GetDirectoryName(dst));
                            zr.ExtractToFile(e, dst);
                        }
                    try { File.Delete(zipTmp); } catch { }
                    log("Restauration (dechiffree) terminee.");
                }
                else if (File.Exists(backupPath) && backupPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using (var zr = new MiniZipReader(backupPath))
                        foreach (var e in zr.Entries)
                        {
                            if (string.IsNullOrEmpty(e.Name)) continue;
                            string dst = EntryTarget(targetDir, e.Name);
                            if (dst == null) { log("  ! Ignore: " + e.Name); continue; }
                            Directory.CreateDirectory(Path.GetDirectoryName(dst));
                            zr.ExtractToFile(e, dst);
                        }
                    log("Restauration ZIP terminee.");
                }
                else if (Directory.Exists(backupPath))
                {
                    // Folder backups are copied back with overwrite, keeping their relative layout
                    // under targetDir.
                    foreach (string f in Directory.GetFiles(backupPath, "*", SearchOption.AllDirectories))
                    {
                        string rel = f.Substring(backupPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        string dst = Path.Combine(targetDir, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        File.Copy(f, dst, true);
                    }
                    log("Restauration dossier terminee.");
                }
                else { log("ERREUR: sauvegarde introuvable."); return false; }
                log("=== Restauration reussie ===");
                return true;
            }
            catch (Exception e) { log("ERREUR restauration: " + e.Message); return false; }
        }
    }
}
