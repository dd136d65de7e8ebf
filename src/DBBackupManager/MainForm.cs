/*
 * Builds the main settings window for the backup tool and carries values between its controls and
 * the stored configuration. The constructor loads the configuration, builds the menu and the
 * scrolling body, then applies the current language and refreshes the schedule fields and status.
 * Each text-bearing control is registered with a resource key in R or RM, so a language switch can
 * rewrite every label in place. Menu items and buttons call shared handlers; most of them first
 * write the UI to Config through SaveFromUi. A manual backup runs on a background thread, and the
 * backupBusy flag blocks a second run and closing the window until it finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DBBackupManager
{
    internal class MainForm : Form
    {
        // ---- Champs ----
        private TextBox tSource = new TextBox(), tNas = new TextBox(), tLocal = new TextBox(), tPatterns = new TextBox(),
            tPrefix = new TextBox(), tDailyTime = new TextBox(), tSchedPass = new TextBox();
        private CheckBox cLocal = new CheckBox(), cCompress = new CheckBox();
        private ComboBox cbSchedule = new ComboBox();
        private NumericUpDown nHours = new NumericUpDown(), nMinutes = new NumericUpDown(), nRetDaysNas = new NumericUpDown(),
            nMaxNas = new NumericUpDown(), nRetDaysLoc = new NumericUpDown(), nMaxLoc = new NumericUpDown();
        private CheckBox cEncrypt = new CheckBox(), cChecksum = new CheckBox(), cVss = new CheckBox();
        private TextBox tEncPass = new TextBox();
        private Label lblSchedStatus = new Label();
        private TextBox tLog = new TextBox();
        private Panel host;

        // Texte par langue
        private readonly List<KeyValuePair<Control, string>> R = new List<KeyValuePair<Control, string>>();
        /// <summary>
        /// Pairs each menu item with its resource key so ApplyLanguage can rewrite menu text; R
        /// does the same for ordinary controls.
        /// </summary>
        private readonly List<KeyValuePair<ToolStripItem, string>> RM = new List<KeyValuePair<ToolStripItem, string>>();
        private ToolStripMenuItem miFr, miEn;

        /// <summary>
        /// Set on the UI thread before the worker thread starts and cleared by that thread in its
        /// finally block; read by BackupNow and by the FormClosing handler.
        /// </summary>
        private bool backupBusy = false;

        // Cree un controle, l'enregistre pour la traduction, applique le texte actuel.
        private Control Tr(Control c, string key)
        {
            // The entry stays in R for the life of the form, so ApplyLanguage can later reset the
            // text from the same key.
            R.Add(new KeyValuePair<Control, string>(c, key));
            c.Text = Lang.S(key);
            return c;
        }

        /// <summary>
        /// Menu counterpart of Tr: ToolStripItem is not a Control, so menu items need their own
        /// list and method.
        /// </summary>
        private ToolStripItem TrM(ToolStripItem it, string key)
        {
            RM.Add(new KeyValuePair<ToolStripItem, string>(it, key));
            it.Text = Lang.S(key);
            return it;
        }

        /// <summary>
        /// The order matters: the menu must exist before ApplyLanguage sets the check marks on miFr
        /// and miEn, and the body must exist before the schedule fields are shown or hidden.
        /// </summary>
        public MainForm()
        {
            // Config must be loaded before the language is read here and before LoadToUi fills the
            // fields during BuildBody.
            Config.Load();
            // Any stored value other than "en", including an empty one, falls back to French.
            Lang.Cur = (Config.Get("Language") == "en") ? "en" : "fr";

            Text = "ValleLia & Backup  -  Peldetia Consulting";
            Width = 780; Height = 760;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.0f);
            MinimumSize = new Size(780, 700);
            Icon = Ico.App();

            // The menu is added to Controls before the fill panel. With docking, the panel added
            // last takes the space left below the menu strip.
            BuildMenu();

            host = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            Controls.Add(host);

            BuildBody();
            // Tr has already set each text once; this call adds the language check marks and fills
            // the frequency list in the current language.
            ApplyLanguage();
            UpdateScheduleFields();
            UpdateScheduleStatus();

            // Empecher la fermeture pendant une sauvegarde
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // Cancelling here also blocks the Quit menu item, because that item only calls
                // Close.
                if (backupBusy)
                {
                    e.Cancel = true;
                    MessageBox.Show(Lang.Cur == "en"
                        ? "A backup is in progress. Wait for it to finish before closing."
                        : "Une sauvegarde est en cours. Attendez sa fin avant de fermer l'application.");
                }
            };
        }

        private void BuildMenu()
        {
            MenuStrip ms = new MenuStrip();
            // The green color table is passed to the professional renderer, which uses it to draw
            // menu highlights and drop-downs.
            ms.Renderer = new ToolStripProfessionalRenderer(new GreenColorTable());
            ms.BackColor = Theme.Green;
            ms.ForeColor = Color.White;
            ms.Padding = new Padding(6, 2, 0, 2);

            ToolStripMenuItem mBackup  = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_backup");  mBackup.ForeColor = Color.White;
            ToolStripMenuItem mBNow    = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_backup_now");
            ToolStripMenuItem mRestore = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_restore");
            ToolStripMenuItem mJournal = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_journal");
            mBNow.Click += delegate { BackupNow(); };
            mRestore.Click += delegate { OpenRestore(); };
            mJournal.Click += delegate { OpenLog(); };
            mBackup.DropDownItems.AddRange(new ToolStripItem[] { mBNow, mRestore, new ToolStripSeparator(), mJournal });

            ToolStripMenuItem mSync = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_sync"); mSync.ForeColor = Color.White;
            ToolStripMenuItem mSyncNow = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_sync_now");
            ToolStripMenuItem mSyncRt  = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_sync_rt");
            mSyncNow.Click += delegate { OpenSync(); };
            mSyncRt.Click  += delegate { OpenSync(); };
            mSync.DropDownItems.AddRange(new ToolStripItem[] { mSyncNow, mSyncRt });

            ToolStripMenuItem mConfig = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_config"); mConfig.ForeColor = Color.White;
            ToolStripMenuItem mSave  = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_save");
            ToolStripMenuItem mSONow = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_sched_on");
            ToolStripMenuItem mSOFf  = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_sched_off");
            ToolStripMenuItem mRem   = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_remote");
            ToolStripMenuItem mCons  = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_console");
            ToolStripMenuItem mOpen  = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_openfolder");
            ToolStripMenuItem mQuit  = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_quit");
            mSave.Click  += delegate { SaveFromUi(); Log(Lang.S("msg_saved")); };
            mSONow.Click += delegate { EnableSchedule(); };
            mSOFf.Click  += delegate { DisableSchedule(); };
            mRem.Click   += delegate { OpenRemote(); };
            mCons.Click  += delegate { OpenConsole(); };
            // The folder is created first so Explorer has a folder to open; any error here is
            // swallowed and nothing is shown.
            mOpen.Click  += delegate { try { Directory.CreateDirectory(Config.Dir); System.Diagnostics.Process.Start("explorer.exe", Config.Dir); } catch { } };
            mQuit.Click  += delegate { Close(); };
            mConfig.DropDownItems.AddRange(new ToolStripItem[] {
                mSave, new ToolStripSeparator(), mSONow, mSOFf, new ToolStripSeparator(), mRem, mCons, mOpen, mQuit });

            ToolStripMenuItem mLang = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_lang"); mLang.ForeColor = Color.White;
            // The two language items keep fixed text and are not registered with TrM, so each
            // language name always reads in its own language.
            miFr = new ToolStripMenuItem("Francais");
            miEn = new ToolStripMenuItem("English");
            miFr.Click += delegate { SetLanguage("fr"); };
            miEn.Click += delegate { SetLanguage("en"); };
            mLang.DropDownItems.AddRange(new ToolStripItem[] { miFr, miEn });

            ToolStripMenuItem mAbout = (ToolStripMenuItem)TrM(new ToolStripMenuItem(), "m_about"); mAbout.ForeColor = Color.White;
            mAbout.Click += delegate { ShowAbout(); };

            ms.Items.AddRange(new ToolStripItem[] { mBackup, mSync, mConfig, mLang, mAbout });
            MainMenuStrip = ms;
            Controls.Add(ms);
        }

        private void BuildBody()
        {
            // Running vertical position. Each MakeGroup call advances it: g1 at 12 with height 150
            // moves it to 170, then g2 to 358, g3 to 526 and g4 to 630, where the action buttons
            // sit.
            int y = 12;

            // ============================== SOURCE & NAS ==============================
            GroupBox g1 = MakeGroup("g1", ref y, 150);
            AddPathRow(g1, "l_source", tSource, 24);
            AddPathRow(g1, "l_nas", tNas, 66);

            // The local-copy row is built by hand rather than with AddPathRow, because it puts a
            // checkbox on the same line as the path box.
            Tr(cLocal, "c_local");
            cLocal.SetBounds(12, 108, 210, 24);
            tLocal.SetBounds(228, 108, 400, 24);
            tLocal.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Button bLocal = MakeBrowse(tLocal);
            bLocal.SetBounds(636, 106, 96, 26);
            g1.Controls.AddRange(new Control[] { cLocal, tLocal, bLocal });

            // ============================== OPTIONS ==============================
            GroupBox g2 = MakeGroup("g2", ref y, 180);
            Control lPatterns = Tr(new Label { Left = 12, Top = 26, Width = 360 }, "l_patterns");
            tPatterns.SetBounds(376, 24, 356, 24); tPatterns.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            Tr(cCompress, "c_compress"); cCompress.SetBounds(12, 62, 200, 24);
            Control lPrefix = Tr(new Label { Left = 230, Top = 64, Width = 160 }, "l_prefix");
            tPrefix.SetBounds(392, 60, 120, 24);

            Tr(cEncrypt, "c_encrypt"); cEncrypt.SetBounds(12, 104, 150, 24);
            Control lEncPass = Tr(new Label { Left = 172, Top = 106, Width = 80 }, "l_encpass");
            tEncPass.SetBounds(256, 102, 190, 24); tEncPass.UseSystemPasswordChar = true;

            Tr(cChecksum, "c_checksum"); cChecksum.SetBounds(470, 104, 240, 24);
            Tr(cVss, "c_vss"); cVss.SetBounds(12, 140, 500, 24);
            g2.Controls.AddRange(new Control[] { lPatterns, tPatterns, cCompress, lPrefix, tPrefix, cEncrypt, lEncPass, tEncPass, cChecksum, cVss });

            // ============================== PLANIFICATION ==============================
            GroupBox g3 = MakeGroup("g3", ref y, 160);
            // The frequency label and combo sit on the same row as the daily, hourly and minute
            // fields; UpdateScheduleFields shows only one of those sets.
            Control lFreq = Tr(new Label { Left = 12, Top = 28, Width = 80 }, "l_freq");
            cbSchedule.SetBounds(96, 24, 200, 24);
            cbSchedule.DropDownStyle = ComboBoxStyle.DropDownList;
            // Changing the frequency re-runs the tag filter, so the matching time or interval
            // fields appear at once.
            cbSchedule.SelectedIndexChanged += delegate { UpdateScheduleFields(); };

            Control lDaily = Tr(new Label { Left = 312, Top = 28, Width = 110 }, "l_time");
            // The Tag strings "daily", "hours" and "minutes" are the keys UpdateScheduleFields
            // uses to decide visibility.
            lDaily.Tag = "daily"; tDailyTime.SetBounds(426, 24, 70, 24); tDailyTime.Tag = "daily";

            // This label overlaps the daily-time label at the same position; only one is visible
            // at a time.
            Control lHours = Tr(new Label { Left = 312, Top = 28, Width = 60 }, "l_hours");
            lHours.Tag = "hours"; nHours.SetBounds(376, 24, 60, 24);
            // Hours run from 1 to 168, which is one week; LoadToUi clamps stored values to the
            // same range.
            nHours.Minimum = 1; nHours.Maximum = 168; nHours.Tag = "hours";

            Control lMin = Tr(new Label { Left = 460, Top = 28, Width = 60 }, "l_minutes");
            lMin.Tag = "minutes"; nMinutes.SetBounds(524, 24, 60, 24);
            nMinutes.Minimum = 1; nMinutes.Maximum = 1440; nMinutes.Tag = "minutes";

            Control lSched = Tr(new Label { Left = 12, Top = 60, Width = 700 }, "l_schedpass");
            tSchedPass.SetBounds(12, 78, 300, 24); tSchedPass.UseSystemPasswordChar = true;

            Button bOn = new Button { Left = 12, Top = 110, Width = 200, Height = 30 };
            Theme.StyleButton(bOn); Tr(bOn, "m_sched_on");
            bOn.Click += delegate { EnableSchedule(); };
            Button bOff = new Button { Left = 222, Top = 110, Width = 150, Height = 30 };
            Theme.StyleButton(bOff); Tr(bOff, "m_sched_off");
            bOff.Click += delegate { DisableSchedule(); };

            lblSchedStatus.SetBounds(12, 144, 720, 22);
            lblSchedStatus.ForeColor = Theme.GreenDark;
            g3.Controls.AddRange(new Control[] { lFreq, cbSchedule, lDaily, tDailyTime, lHours, nHours, lMin, nMinutes, lSched, tSchedPass, bOn, bOff, lblSchedStatus });

            // ============================== RETENTION ==============================
            GroupBox g4 = MakeGroup("g4", ref y, 96);
            // All four retention boxes keep the NumericUpDown minimum of 0, which matches the
            // lower bound LoadToUi clamps to.
            Control l1 = Tr(new Label { Left = 12, Top = 26, Width = 140 }, "l_ret_nas");
            nRetDaysNas.SetBounds(156, 24, 70, 24); nRetDaysNas.Maximum = 3650;
            Control l2 = Tr(new Label { Left = 236, Top = 26, Width = 70 }, "l_maxcopies");
            nMaxNas.SetBounds(310, 24, 70, 24); nMaxNas.Maximum = 9999;
            Control l3 = Tr(new Label { Left = 400, Top = 26, Width = 150 }, "l_ret_loc");
            nRetDaysLoc.SetBounds(556, 24, 70, 24); nRetDaysLoc.Maximum = 3650;
            Control l4 = Tr(new Label { Left = 632, Top = 26, Width = 30 }, "l_max");
            nMaxLoc.SetBounds(664, 24, 64, 24); nMaxLoc.Maximum = 9999;
            Control l0 = Tr(new Label { Left = 12, Top = 56, Width = 200, ForeColor = Color.Gray }, "l_unlimited");
            g4.Controls.AddRange(new Control[] { l1, nRetDaysNas, l2, nMaxNas, l3, nRetDaysLoc, l4, nMaxLoc, l0 });

            // ============================== ACTIONS ==============================
            Button bSave = new Button { Left = 12, Top = y, Width = 130, Height = 34 };
            // The Save button and the Save menu item run the same two steps: write the UI to
            // Config, then log the saved message.
            Theme.StyleButton(bSave); Tr(bSave, "b_save");
            bSave.Click += delegate { SaveFromUi(); Log(Lang.S("msg_saved")); };

            Button bNow = new Button { Left = 150, Top = y, Width = 190, Height = 34 };
            Theme.StyleButton(bNow); Tr(bNow, "b_now");
            bNow.Click += delegate { BackupNow(); };

            Button bRestore = new Button { Left = 348, Top = y, Width = 200, Height = 34 };
            Theme.StyleButton(bRestore); Tr(bRestore, "b_restore");
            bRestore.Click += delegate { OpenRestore(); };

            Button bLog = new Button { Left = 556, Top = y, Width = 176, Height = 34 };
            Theme.StyleButton(bLog); Tr(bLog, "b_log");
            bLog.Click += delegate { OpenLog(); };

            host.Controls.AddRange(new Control[] { bSave, bNow, bRestore, bLog });
            // Moves past the 34-pixel buttons plus a 10-pixel gap, so the journal label lands at
            // 674 and the log box at 694.
            y += 44;

            // ============================== JOURNAL ==============================
            Control lJ = Tr(new Label { Left = 12, Top = y, Width = 200 }, "l_journal");
            y += 20;
            // The log box is anchored on all four sides, so it grows with the window while
            // everything above keeps its size.
            tLog.SetBounds(12, y, 740, 130);
            tLog.Multiline = true;
            tLog.ReadOnly = true;
            tLog.ScrollBars = ScrollBars.Vertical;
            tLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            host.Controls.AddRange(new Control[] { lJ, tLog });

            // The fields are filled only after every control exists. LoadToUi also sets the
            // combo's index, which needs the list built.
            LoadToUi();
        }

        /// <summary>
        /// Adds a registered, right-anchored group box at the current y and moves y past it plus an
        /// 8-pixel gap, so sections stack without overlap.
        /// </summary>
        private GroupBox MakeGroup(string key, ref int y, int height)
        {
            GroupBox g = new GroupBox { Left = 12, Top = y, Width = 744, Height = height };
            g.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Tr(g, key);
            host.Controls.Add(g);
            y += height + 8;
            return g;
        }

        private Button MakeBrowse(TextBox target)
        {
            Button b = new Button { Width = 96, Height = 26 };
            Theme.StyleButton(b); Tr(b, "browse");
            b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The click handler captures the target box, so each Browse button writes the chosen
            // folder into its own field; Cancel leaves the field unchanged.
            b.Click += delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                    if (d.ShowDialog() == DialogResult.OK) target.Text = d.SelectedPath;
            };
            return b;
        }

        private void AddPathRow(GroupBox g, string key, TextBox box, int top)
        {
            Control lbl = Tr(new Label { Left = 12, Top = top, Width = 710 }, key);
            // The box sits 18 pixels below its label, and the button 16 pixels below, 2 pixels
            // higher and taller, so the two line up.
            box.SetBounds(12, top + 18, 620, 24);
            box.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Button b = MakeBrowse(box);
            b.SetBounds(636, top + 16, 96, 26);
            g.Controls.AddRange(new Control[] { lbl, box, b });
        }

        private void PopulateFreq()
        {
            // Items.Clear resets SelectedIndex to -1, so the current choice is saved first; -1, as
            // on the first call from LoadToUi, becomes 0.
            int sel = cbSchedule.SelectedIndex;
            if (sel < 0) sel = 0;
            cbSchedule.Items.Clear();
            cbSchedule.Items.AddRange(new object[] { Lang.S("freq_daily"), Lang.S("freq_hourly"), Lang.S("freq_minutes") });
            // Setting the index raises SelectedIndexChanged, which refreshes the visible schedule
            // fields. The Math.Min keeps it inside the three items.
            cbSchedule.SelectedIndex = Math.Min(sel, 2);
        }

        private void UpdateScheduleFields()
        {
            bool daily = cbSchedule.SelectedIndex == 0;
            bool hourly = cbSchedule.SelectedIndex == 1;
            bool minutes = cbSchedule.SelectedIndex == 2;
            // The tagged controls live inside the scheduling group box, not directly in host, so a
            // recursive walk is needed to reach them.
            foreach (Control c in AllControls(host))
            {
                string tag = c.Tag as string;
                if (tag == null) continue;
                if (tag == "daily") c.Visible = daily;
                else if (tag == "hours") c.Visible = hourly;
                else if (tag == "minutes") c.Visible = minutes;
            }
        }

        /// <summary>
        /// Depth-first: each control is yielded before its children, and the children of every
        /// nested container are visited.
        /// </summary>
        private IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control cc in AllControls(c)) yield return cc;
            }
        }

        /// <summary>
        /// Only Scheduler.Exists decides between the active and inactive text; when active, the
        /// key's format string gets a fixed name in place of {0}.
        /// </summary>
        private void UpdateScheduleStatus()
        {
            lblSchedStatus.Text = Scheduler.Exists()
                ? string.Format(Lang.S("st_active"), "ValleLia")
                : Lang.S("st_inactive");
        }

        // ==================== Langue ====================
        private void SetLanguage(string lang)
        {
            // Anything but "en" is stored as "fr", the same rule the constructor uses when it
            // reads the setting.
            Lang.Cur = (lang == "en") ? "en" : "fr";
            Config.Set("Language", Lang.Cur);
            Config.Save();
            ApplyLanguage();
        }

        private void ApplyLanguage()
        {
            // The check marks show the active language on the two items whose text never changes.
            miFr.Checked = (Lang.Cur == "fr");
            miEn.Checked = (Lang.Cur == "en");
            foreach (KeyValuePair<Control, string> kv in R) kv.Key.Text = Lang.S(kv.Value);
            foreach (KeyValuePair<ToolStripItem, string> kv in RM) kv.Key.Text = Lang.S(kv.Value);
            // The frequency items are plain strings, not registered controls, so they are rebuilt
            // here; PopulateFreq keeps the selected index.
            PopulateFreq();
            UpdateScheduleFields();
            UpdateScheduleStatus();
        }

        // ==================== Config <-> UI ====================
        private void LoadToUi()
        {
            tSource.Text = Config.Get("SourcePath");
            tNas.Text = Config.Get("NasPath");
            cLocal.Checked = Config.GetBool("LocalCopyEnabled");
            tLocal.Text = Config.Get("LocalCopyPath");
            tPatterns.Text = Config.Get("FilePatterns");
            cCompress.Checked = Config.GetBool("Compress");
            tPrefix.Text = Config.Get("Prefix");
            cEncrypt.Checked = Config.GetBool("Encrypt");
            // Passwords are stored only in the form Sec.Protect produces and are turned back into
            // text for the boxes through Sec.Unprotect.
            tEncPass.Text = Sec.Unprotect(Config.Get("EncryptPassEnc"));
            cChecksum.Checked = Config.GetBool("Checksum");
            cVss.Checked = Config.GetBool("UseVss");
            // The list must be filled before SelectedIndex is set below; on an empty ComboBox,
            // setting an index throws.
            PopulateFreq();
            string st = Config.Get("ScheduleType");
            // Matches are case-insensitive. Any other stored value, including an empty one,
            // selects Daily (index 0), which mirrors the mapping in SaveFromUi.
            cbSchedule.SelectedIndex = st.Equals("Hourly", StringComparison.OrdinalIgnoreCase) ? 1
                : st.Equals("Minutes", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
            tDailyTime.Text = Config.Get("DailyTime");
            tSchedPass.Text = Sec.Unprotect(Config.Get("SchedulePassEnc"));
            // Clamping is required because setting a NumericUpDown Value outside its Minimum or
            // Maximum throws; a stored 0 hours becomes 1, and 5000 retention days becomes 3650.
            nHours.Value = Clamp(Config.GetInt("IntervalHours"), 1, 168);
            nMinutes.Value = Clamp(Config.GetInt("IntervalMinutes"), 1, 1440);
            nRetDaysNas.Value = Clamp(Config.GetInt("RetentionDaysNas"), 0, 3650);
            nMaxNas.Value = Clamp(Config.GetInt("MaxCopiesNas"), 0, 9999);
            nRetDaysLoc.Value = Clamp(Config.GetInt("RetentionDaysLocal"), 0, 3650);
            nMaxLoc.Value = Clamp(Config.GetInt("MaxCopiesLocal"), 0, 9999);
        }

        /// <summary>
        /// Returns decimal because NumericUpDown.Value is decimal. With a min of 1 and a max of
        /// 1440, an input of -3 gives 1.
        /// </summary>
        private static decimal Clamp(int v, int min, int max)
        {
            return (decimal)Math.Max(min, Math.Min(max, v));
        }

        /// <summary>
        /// Every field is written, then Config.Save runs once at the end. The handlers for backup,
        /// restore and scheduling call this first, so they act on what is on screen.
        /// </summary>
        private void SaveFromUi()
        {
            Config.Set("SourcePath", tSource.Text.Trim());
            Config.Set("NasPath", tNas.Text.Trim());
            Config.Set("LocalCopyEnabled", cLocal.Checked.ToString());
            Config.Set("LocalCopyPath", tLocal.Text.Trim());
            // A blank pattern is stored as "*" and a blank prefix as "DB", so these keys never
            // hold an empty value after a save.
            Config.Set("FilePatterns", Compat.IsNullOrWhiteSpace(tPatterns.Text) ? "*" : tPatterns.Text.Trim());
            Config.Set("Compress", cCompress.Checked.ToString());
            Config.Set("Prefix", Compat.IsNullOrWhiteSpace(tPrefix.Text) ? "DB" : tPrefix.Text.Trim());
            Config.Set("Encrypt", cEncrypt.Checked.ToString());
            Config.Set("EncryptPassEnc", Sec.Protect(tEncPass.Text));
            Config.Set("Checksum", cChecksum.Checked.ToString());
            Config.Set("UseVss", cVss.Checked.ToString());
            // The index maps back to the same three names LoadToUi recognises: 1 to Hourly, 2 to
            // Minutes, anything else to Daily.
            Config.Set("ScheduleType", cbSchedule.SelectedIndex == 1 ? "Hourly" : cbSchedule.SelectedIndex == 2 ? "Minutes" : "Daily");
            Config.Set("DailyTime", tDailyTime.Text.Trim());
            Config.Set("SchedulePassEnc", Sec.Protect(tSchedPass.Text));
            // The casts drop nothing, because the boxes keep the default of zero decimal places.
            Config.Set("IntervalHours", ((int)nHours.Value).ToString());
            Config.Set("IntervalMinutes", ((int)nMinutes.Value).ToString());
            Config.Set("RetentionDaysNas", ((int)nRetDaysNas.Value).ToString());
            Config.Set("MaxCopiesNas", ((int)nMaxNas.Value).ToString());
            Config.Set("RetentionDaysLocal", ((int)nRetDaysLoc.Value).ToString());
            Config.Set("MaxCopiesLocal", ((int)nMaxLoc.Value).ToString());
            Config.Set("Language", Lang.Cur);

            Config.Save();
        }

        private void EnableSchedule()
        {
            // Saves everything first, so the schedule-password dialog gets the password that was
            // just stored from the text box.
            SaveFromUi();
            string pwd;
            using (SchedulePasswordForm f = new SchedulePasswordForm(Sec.Unprotect(Config.Get("SchedulePassEnc"))))
            {
                // On cancel, the settings saved above stay saved, but no scheduler call is made.
                if (f.ShowDialog(this) != DialogResult.OK)
                {
                    Log(Lang.Cur == "en" ? "Scheduling cancelled." : "Planification annulee.");
                    return;
                }
                pwd = f.Password;
            }
            // The password from the dialog replaces the one in the box and is saved again before
            // Scheduler.Create receives the same text.
            tSchedPass.Text = pwd;
            Config.Set("SchedulePassEnc", Sec.Protect(pwd));
            Config.Save();
            string err;
            bool ok = Scheduler.Create(out err, pwd);
            Log(ok ? Lang.S("msg_sched_on") : ("ERR: " + err));
            // Runs on both success and failure, so the status label shows whatever
            // Scheduler.Exists now reports.
            UpdateScheduleStatus();
        }

        /// <summary>
        /// Config is not touched here; only the scheduler entry is removed, and the result is
        /// logged.
        /// </summary>
        private void DisableSchedule()
        {
            string err;
            bool ok = Scheduler.Delete(out err);
            Log(ok ? Lang.S("msg_sched_off") : ("ERR: " + err));
            UpdateScheduleStatus();
        }

        private void OpenRestore()
        {
            // The restore dialog is built with no arguments, so the current fields are written to
            // Config first.
            SaveFromUi();
            using (RestoreForm r = new RestoreForm()) r.ShowDialog(this);
        }

        /// <summary>
        /// Both synchronisation menu items open this same dialog.
        /// </summary>
        private void OpenSync()
        {
            using (SyncForm s = new SyncForm()) s.ShowDialog(this);
        }

        private void OpenRemote()
        {
            using (RemoteForm rf = new RemoteForm()) rf.ShowDialog(this);
        }

        private void OpenConsole()
        {
            using (ConsoleForm cf = new ConsoleForm()) cf.ShowDialog(this);
        }

        /// <summary>
        /// Notepad opens only when the current log file exists; a missing file shows the no_log
        /// message, and any launch error is swallowed.
        /// </summary>
        private void OpenLog()
        {
            try
            {
                if (File.Exists(Logger.CurrentLogFile)) System.Diagnostics.Process.Start("notepad.exe", Logger.CurrentLogFile);
                else MessageBox.Show(Lang.S("no_log"));
            }
            catch { }
        }

        // Journal securise : n'echoue pas si le formulaire est ouvert/ferme
        private void Log(string m)
        {
            // The message goes to the log file first, so it is written even when the text box can
            // no longer be updated.
            Logger.Write(m);
            UpdateLogUi(m);
        }

        /// <summary>
        /// Safe to call from the backup worker thread. Off the UI thread it queues itself with
        /// BeginInvoke and returns without waiting, and the UI-thread call then appends the line.
        /// </summary>
        private void UpdateLogUi(string m)
        {
            try
            {
                // After the form closes, the box is disposed and the message is kept only in the
                // log file.
                if (tLog.IsDisposed) return;
                if (tLog.InvokeRequired) { tLog.BeginInvoke(new Action(() => UpdateLogUi(m))); return; }
                tLog.AppendText(m + Environment.NewLine);
            }
            catch { }
        }

        private void ShowAbout()
        {
            string msg = "ValleLia & Backup  v1.0.0\r\n\r\n"
                + "Auteur / Author : Peldetia Consulting\r\n"
                + "Site : https://legeniconsulting.example\r\n"
                + "Plateforme : https://vallelia.legeniconsulting.example\r\n\r\n"
                + "Copyright (c) 2026 Peldetia Consulting  -  Licence MIT\r\n\r\n"
                + Lang.S("about_open");
            // Only a Yes answer opens the web address in the default handler; a launch failure is
            // ignored.
            if (MessageBox.Show(msg, Lang.S("m_about"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                try
                {
                    System.Diagnostics.Process.Start("https://vallelia.legeniconsulting.example");
                }
                catch { }
            }
        }

        private void BackupNow()
        {
            // A second click while a backup runs is ignored; nothing is saved or logged.
            if (backupBusy) return; // empecher la double sauvegarde
            SaveFromUi();
            Log(Lang.S("run_manual"));
            // The flag is set before the thread starts, so a quick second click or a close attempt
            // sees it at once.
            backupBusy = true;
            // BackupEngine.RunBackup gets Log as its callback, so its progress lines reach the log
            // file and, through UpdateLogUi, the text box.
            System.Threading.Thread t = new System.Threading.Thread(delegate()
            {
                // Filet de securite : une exception imprevue ne doit JAMAIS
                // propager et faire quitter l'application.
                try
                {
                    // The true or false result picks both the done or failed message and the text
                    // sent to ConsoleReporter.
                    bool ok = BackupEngine.RunBackup(Log);
                    Log(ok ? Lang.S("done") : Lang.S("failed"));
                    ConsoleReporter.Report(ok ? "Sauvegarde OK" : "Sauvegarde ECHEC");
                }
                catch (Exception ex)
                {
                    // An unhandled exception on a worker thread would end the process, so it is
                    // caught and only written to the log file.
                    Logger.Write("ERREUR INATTENDUE (evitee): " + ex);
                }
                finally
                {
                    // Clearing the flag in finally re-enables BackupNow and closing, whether the
                    // run succeeded, failed or threw.
                    backupBusy = false;
                }
            });
            // A background thread does not keep the process alive on its own; the FormClosing
            // check is what stops the window closing mid-backup.
            t.IsBackground = true;
            t.Start();
        }
    }
}
