/*
 * Edits, saves and runs folder sync jobs, and can watch their folders for real-time sync. The job
 * list and the edit fields share the index cur: selecting a job first saves the fields into the
 * previously selected job, then loads the new one. Every run saves the fields first, then works on
 * a background thread guarded by the busy flag. Log messages return to the UI thread through
 * BeginInvoke. In real-time mode, file watchers restart a UI timer, and the sync runs once events
 * have been quiet for its interval.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace DBBackupManager
{
    class SyncForm : Form
    {
        ListBox lstJobs;
        TextBox tName, tLeft, tRight, tFilters, log = new TextBox();
        ComboBox cbMode, cbConflict;
        CheckBox cVer = new CheckBox();
        Button bRt;
        Label lblRt = new Label();
        List<SyncJob> jobs;
        /// <summary>
        /// Index of the job whose values are shown in the fields, or -1 when none is bound.
        /// </summary>
        int cur = -1;
        List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        System.Windows.Forms.Timer deb;
        bool rt = false;
        /// <summary>
        /// Set on the UI thread before a worker starts and cleared by that worker. It blocks a
        /// second run and the closing of the form.
        /// </summary>
        bool busy = false;
        static string L(string fr, string en) { return Lang.Cur == "en" ? en : fr; }
        public SyncForm()
        {
            Text = L("Synchronisation - jobs multiples", "Sync - multiple jobs"); Width = 900; Height = 660; StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9f); Icon = Ico.App();
            BackColor = Color.White;
            jobs = JobStore.Load();
            Controls.Add(new Label { Text = L("Jobs :", "Jobs:"), Left = 12, Top = 12, Width = 200 });
            lstJobs = new ListBox(); lstJobs.SetBounds(12, 34, 224, 300); lstJobs.SelectedIndexChanged += delegate { SelectJob(lstJobs.SelectedIndex); };
            var bN = new Button { Text = L("Nouveau", "New"), Left = 12, Top = 340, Width = 108, Height = 30 }; Theme.StyleButton(bN); bN.Click += delegate { NewJob(); };
            var bD = new Button { Text = L("Supprimer", "Delete"), Left = 128, Top = 340, Width = 108, Height = 30 }; Theme.StyleButton(bD); bD.Click += delegate { DelJob(); };
            int x = 252;
            Controls.Add(new Label { Text = L("Nom :", "Name:"), Left = x, Top = 16, Width = 80 });
            tName = new TextBox(); tName.SetBounds(x + 86, 12, 520, 24); tName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(new Label { Text = L("Gauche :", "Left:"), Left = x, Top = 52, Width = 80 });
            tLeft = new TextBox(); tLeft.SetBounds(x + 86, 48, 430, 24); tLeft.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; var bl = Browse(tLeft); bl.SetBounds(x + 522, 46, 84, 26); 
            Controls.Add(new Label { Text = L("Droite :", "Right:"), Left = x, Top = 88, Width = 80 });
            tRight = new TextBox(); tRight.SetBounds(x + 86, 84, 430, 24); tRight.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; var br = Browse(tRight); br.SetBounds(x + 522, 82, 84, 26); 
            Controls.Add(new Label { Text = L("Mode :", "Mode:"), Left = x, Top = 124, Width = 80 });
            cbMode = new ComboBox(); cbMode.SetBounds(x + 86, 120, 200, 24); cbMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cbMode.Items.AddRange(new object[] { L("Bidirectionnelle", "Two-way"), L("Miroir G->D", "Mirror L->R"), L("Miroir D->G", "Mirror R->L") });
            Controls.Add(new Label { Text = L("Conflits :", "Conflicts:"), Left = x + 300, Top = 124, Width = 70 });
            cbConflict = new ComboBox(); cbConflict.SetBounds(x + 374, 120, 232, 24); cbConflict.DropDownStyle = ComboBoxStyle.DropDownList;
            cbConflict.Items.AddRange(new object[] { L("Plus recent gagne", "Newer wins"), L("Gauche gagne", "Left wins"), L("Droite gagne", "Right wins"), L("Garder les deux", "Keep both") });
            Controls.Add(new Label { Text = L("Filtres :", "Filters:"), Left = x, Top = 160, Width = 80 });
            tFilters = new TextBox(); tFilters.SetBounds(x + 86, 156, 200, 24);
            cVer.Text = L("Versionnage (_LDS_history)", "Versioning (_LDS_history)"); cVer.SetBounds(x + 300, 158, 300, 24);
            var bS = new Button { Text = L("Enregistrer", "Save"), Left = x, Top = 198, Width = 120, Height = 32 }; Theme.StyleButton(bS); bS.Click += delegate { SaveCur(); Persist(); Log(L("Enregistre.", "Saved.")); };
            var bG = new Button { Text = L("Synchroniser ce job", "Sync this job"), Left = x + 128, Top = 198, Width = 160, Height = 32 }; Theme.StyleButton(bG); bG.Click += delegate { SyncOne(); };
            var bA = new Button { Text = L("Synchroniser tout", "Sync all"), Left = x + 296, Top = 198, Width = 140, Height = 32 }; Theme.StyleButton(bA); bA.Click += delegate { SyncAll(); };
            var bH = new Button { Text = L("Historique...", "History..."), Left = x + 444, Top = 198, Width = 162, Height = 32 }; Theme.StyleButton(bH); bH.Click += delegate { SaveCur(); Persist(); using (var h = new HistoryForm(jobs)) h.ShowDialog(this); };
            bRt = new Button { Text = L("Demarrer temps reel (tout)", "Start real-time (all)"), Left = x, Top = 236, Width = 240, Height = 32 }; Theme.StyleButton(bRt); bRt.Click += delegate { if (rt) StopRt(); else StartRt(); };
            lblRt.SetBounds(x + 250, 242, 356, 22); lblRt.ForeColor = Theme.GreenDark;
            log.SetBounds(12, 288, 860, 324); log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.Controls.AddRange(new Control[] { lstJobs, bN, bD, tName, bl, tLeft, br, tRight, cbMode, cbConflict, tFilters, cVer, bS, bG, bA, bH, bRt, lblRt, log });
            RefreshList();
            // With no stored jobs, a blank job is created and selected so the fields always have a
            // target.
            if (jobs.Count > 0) lstJobs.SelectedIndex = 0; else NewJob();
            // Closing is refused while a sync runs. Otherwise the watchers and timer are released.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) { e.Cancel = true; MessageBox.Show(L("Une synchronisation est en cours. Attendez sa fin avant de fermer cette fenetre.", "A synchronization is in progress. Wait for it to finish before closing this window.")); return; } StopRt(); };
            UpdateRtLabel();
        }
        Button Browse(TextBox t) { var b = new Button { Text = L("Parcourir...", "Browse..."), Height = 26, Width = 84 }; Theme.StyleButton(b); b.Anchor = AnchorStyles.Top | AnchorStyles.Right; b.Click += delegate { using (var fb = new FolderBrowserDialog()) { if (fb.ShowDialog() == DialogResult.OK) t.Text = fb.SelectedPath; } }; return b; }
        void RefreshList() { lstJobs.Items.Clear(); foreach (var j in jobs) lstJobs.Items.Add(Compat.IsNullOrWhiteSpace(j.Name) ? "(sans nom)" : j.Name); }
        void SelectJob(int idx)
        {
            // Saves edits into the old job before cur moves, so switching jobs does not lose them.
            if (cur >= 0 && cur < jobs.Count) SaveCur();
            cur = idx;
            if (idx < 0 || idx >= jobs.Count) return;
            JobToUi(jobs[idx]);
        }
        void JobToUi(SyncJob j)
        {
            tName.Text = j.Name; tLeft.Text = j.Left; tRight.Text = j.Right; tFilters.Text = j.Filters; cVer.Checked = j.Versioning;
            // Unrecognised mode or conflict strings show as the first entry, which SaveCur writes
            // back as "TwoWay" or "Newer".
            cbMode.SelectedIndex = j.Mode.Equals("MirrorLR", StringComparison.OrdinalIgnoreCase) ? 1 : j.Mode.Equals("MirrorRL", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
            cbConflict.SelectedIndex = j.Conflict.Equals("Left", StringComparison.OrdinalIgnoreCase) ? 1 : j.Conflict.Equals("Right", StringComparison.OrdinalIgnoreCase) ? 2 : j.Conflict.Equals("Both", StringComparison.OrdinalIgnoreCase) ? 3 : 0;
        }
        void SaveCur()
        {
            if (cur < 0 || cur >= jobs.Count) return;
            var j = jobs[cur];
            // A blank name becomes a numbered default; cur 2 gives "Job 3". Blank filters become
            // "*".
            j.Name = Compat.IsNullOrWhiteSpace(tName.Text) ? ("Job " + (cur + 1)) : tName.Text.Trim();
            j.Left = tLeft.Text.Trim(); j.Right = tRight.Text.Trim(); j.Filters = Compat.IsNullOrWhiteSpace(tFilters.Text) ? "*" : tFilters.Text.Trim();
            j.Versioning = cVer.Checked;
            j.Mode = cbMode.SelectedIndex == 1 ? "MirrorLR" : cbMode.SelectedIndex == 2 ? "MirrorRL" : "TwoWay";
            j.Conflict = cbConflict.SelectedIndex == 1 ? "Left" : cbConflict.SelectedIndex == 2 ? "Right" : cbConflict.SelectedIndex == 3 ? "Both" : "Newer";
            lstJobs.Items[cur] = j.Name; // sans vider la liste : re-selectionner rappelait SelectJob -> SaveCur sans fin
        }
        void Persist() { JobStore.Save(jobs); }
        /// <summary>
        /// Selecting the new last row fires SelectJob, which rebinds cur to the new job.
        /// </summary>
        void NewJob() { if (cur >= 0) SaveCur(); jobs.Add(new SyncJob()); RefreshList(); lstJobs.SelectedIndex = jobs.Count - 1; Persist(); }
        /// <summary>
        /// cur is reset before the list is rebuilt, so the next selection does not save the deleted
        /// job's fields into the job that now sits at that index.
        /// </summary>
        void DelJob() { if (cur < 0 || cur >= jobs.Count) return; jobs.RemoveAt(cur); cur = -1; RefreshList(); if (jobs.Count > 0) lstJobs.SelectedIndex = 0; Persist(); }
        void Log(string m)
        {
            Logger.Write("[SYNC] " + m);
            UpdateLogUi(m);
        }
        void UpdateLogUi(string m)
        {
            try
            {
                if (log.IsDisposed) return;
                // Called from worker threads, this re-enters itself on the UI thread. Errors
                // during closing are swallowed.
                if (log.InvokeRequired) { log.BeginInvoke(new Action(() => UpdateLogUi(m))); return; }
                log.AppendText(m + Environment.NewLine);
            }
            catch { }
        }
        void SyncOne()
        {
            // Saving first makes the engine run with the values currently on screen.
            SaveCur(); Persist();
            if (cur < 0) return;
            var j = jobs[cur];
            if (busy) return;
            busy = true;
            // busy is cleared in finally even if the engine throws, so later runs are not blocked.
            new Thread(new ThreadStart(() => { try { bool ok = SyncEngine.RunJob(j, new Action<string>(Log)); ConsoleReporter.Report(ok ? ("Sync '" + j.Name + "' OK") : ("Sync '" + j.Name + "' ECHEC")); } catch (Exception ex) { Logger.Write("[SYNC] ERREUR INATTENDUE (evitee): " + ex); } finally { busy = false; } })) { IsBackground = true }.Start();
        }
        void SyncAll()
        {
            SaveCur(); Persist();
            if (busy) return;
            busy = true;
            new Thread(new ThreadStart(() => { try { bool ok = SyncEngine.RunAllJobs(new Action<string>(Log)); ConsoleReporter.Report(ok ? ("Synchronisation (tous jobs) OK") : ("Synchronisation (tous jobs) ECHEC")); } catch (Exception ex) { Logger.Write("[SYNC] ERREUR INATTENDUE (evitee): " + ex); } finally { busy = false; } })) { IsBackground = true }.Start();
        }
        void StartRt()
        {
            SaveCur(); Persist();
            try
            {
                foreach (var j in jobs)
                {
                    // Left folders are watched only if they exist; a right folder is created when
                    // missing.
                    if (Directory.Exists(j.Left)) watchers.Add(MakeW(j.Left));
                    try { Directory.CreateDirectory(j.Right); } catch { }
                    if (Directory.Exists(j.Right)) watchers.Add(MakeW(j.Right));
                }
                // Every watcher event restarts this timer, so RunAll fires once, 1.5 seconds after
                // the last change.
                deb = new System.Windows.Forms.Timer { Interval = 1500 }; deb.Tick += delegate { deb.Stop(); RunAll(); };
                rt = true;
                RunAll();
            }
            catch (Exception ex) { Log("ERREUR temps reel: " + ex.Message); StopRt(); return; }
            bRt.Text = L("Arreter temps reel", "Stop real-time"); UpdateRtLabel();
        }
        FileSystemWatcher MakeW(string path)
        {
            var w = new FileSystemWatcher(path); w.IncludeSubdirectories = true;
            w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
            FileSystemEventHandler h = delegate { Poke(); };
            w.Changed += h; w.Created += h; w.Deleted += h;
            w.Renamed += delegate { Poke(); };
            w.EnableRaisingEvents = true;
            return w;
        }
        void Poke()
        {
            // Watcher events arrive off the UI thread, while a Forms timer must be handled on it,
            // so the restart is marshalled.
            try { this.BeginInvoke(new Action(() => { if (deb != null) { deb.Stop(); deb.Start(); } })); } catch { }
        }
        void RunAll()
        {
            // While a sync runs, the timer is restarted, so changes made meanwhile get another run
            // after 1.5 seconds.
            if (busy) { deb.Start(); return; } // temps reel : relancer apres la synchro en cours
            busy = true;
            new Thread(new ThreadStart(() => { try { SyncEngine.RunAllJobs(new Action<string>(Log)); } catch (Exception ex) { Logger.Write("[SYNC] ERREUR INATTENDUE (evitee): " + ex); } finally { busy = false; } })) { IsBackground = true }.Start();
        }
        void StopRt()
        {
            rt = false;
            // Works when real-time was never started: the list is empty and deb is null.
            foreach (var w in watchers) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } }
            watchers.Clear();
            try { if (deb != null) { deb.Stop(); deb.Dispose(); deb = null; } } catch { }
            if (bRt != null) bRt.Text = L("Demarrer temps reel (tout)", "Start real-time (all)");
            UpdateRtLabel();
        }
        void UpdateRtLabel() { lblRt.Text = rt ? L("Temps reel ACTIF (" + watchers.Count + " dossiers).", "Real-time ACTIVE (" + watchers.Count + " folders).") : L("Temps reel inactif.", "Real-time inactive."); }
    }
}
