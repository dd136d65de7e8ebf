/*
 * Two fixed-size bilingual dialogs: one edits the web console address and device API key and can
 * send a test report, the other collects a Windows password before scheduling is enabled and
 * returns it through a public field. Each text is picked by L, which returns the English string
 * only when Lang.Cur is "en" and the French one for any other value. ConsoleForm fills its fields
 * from Config at the end of its constructor, once every control exists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DBBackupManager
{
    class ConsoleForm : Form
    {
        TextBox tUrl = new TextBox(), tKey = new TextBox();
        Label status = new Label();
        static string L(string fr, string en) { return Lang.Cur == "en" ? en : fr; }

        public ConsoleForm()
        {
            Text = L("Console web","Web console"); Width = 620; Height = 340; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Font = new Font("Segoe UI", 9F); Icon = Ico.App();
            BackColor = Color.White;
            Label l1 = new Label { Text = L("Adresse de la console :","Console address:"), Left = 18, Top = 22, Width = 560 };
            tUrl.SetBounds(18, 44, 560, 24);
            Label l2 = new Label { Text = L("Cle API de l'appareil (obtenue en enrolant l'appareil dans la console) :","Device API key (obtained by enrolling the device in the console):"), Left = 18, Top = 82, Width = 560 };
            tKey.SetBounds(18, 104, 560, 24); tKey.UseSystemPasswordChar = true;
            Button bOpen = new Button { Text = L("Ouvrir la console...","Open console..."), Left = 18, Top = 146, Width = 180, Height = 32 };
            Theme.StyleButton(bOpen);
            // Opens the trimmed address with the shell; any exception, such as for an empty or
            // unusable address, is swallowed, so the click then does nothing visible.
            bOpen.Click += (s,e) => { try { System.Diagnostics.Process.Start(tUrl.Text.Trim()); } catch {} };
            Button bTest = new Button { Text = L("Tester / Envoyer maintenant","Test / Send now"), Left = 206, Top = 146, Width = 220, Height = 32 };
            Theme.StyleButton(bTest);
            bTest.Click += (s,e) => { DoTest(); };
            Button bSave = new Button { Text = L("Enregistrer","Save"), Left = 434, Top = 146, Width = 144, Height = 32 };
            Theme.StyleButton(bSave); bSave.Click += (s,e) => { SaveCfg(); status.Text = L("Enregistre.","Saved."); };
            status.SetBounds(18, 190, 560, 60); status.ForeColor = Theme.GreenDark;
            Label note = new Label { Text = L("Le rapport (etat OK/ECHEC) est envoye automatiquement apres chaque sauvegarde et synchronisation.","The status report (OK/FAILED) is sent automatically after every backup and sync."), Left = 18, Top = 252, Width = 560, Height = 40, ForeColor = Color.Gray };
            Controls.AddRange(new Control[] { l1, tUrl, l2, tKey, bOpen, bTest, bSave, status, note });
            LoadCfg();
        }

        /// <summary>
        /// The key is stored only in the form returned by Sec.Protect, so loading turns it back
        /// with Sec.Unprotect before showing it masked.
        /// </summary>
        void LoadCfg() { Config.Load(); tUrl.Text = Config.Get("ConsoleUrl"); tKey.Text = Sec.Unprotect(Config.Get("DeviceApiKeyEnc")); }
        /// <summary>
        /// Reloads Config, then overwrites just these two entries and saves; both values are
        /// trimmed, so surrounding spaces never reach the stored settings.
        /// </summary>
        void SaveCfg() { Config.Load(); Config.Set("ConsoleUrl", tUrl.Text.Trim()); Config.Set("DeviceApiKeyEnc", Sec.Protect(tKey.Text.Trim())); Config.Save(); }

        void DoTest()
        {
            // Saves first, so the stored settings match the fields at the moment of the test.
            SaveCfg();
            status.Text = L("Envoi en cours...","Sending...");
            // Runs the report off the UI thread so the dialog stays responsive while it sends.
            System.Threading.Thread th = new System.Threading.Thread(() =>
            {
                ConsoleReporter.Report(L("Test manuel depuis l'application","Manual test from the app"));
                try
                {
                    // The status is set through BeginInvoke because controls may only be touched
                    // on their own thread; the catch covers a form already closed when the send
                    // finishes, and the message appears whatever the report did.
                    this.BeginInvoke(new Action(() => { status.Text = L("Envoye (voir le journal pour le detail).","Sent (see log for details)."); }));
                }
                catch { }
            });
            // As a background thread, a send still running does not keep the process alive after
            // the application exits.
            th.IsBackground = true; th.Start();
        }
    }

    // demande le mot de passe Windows avant d'activer la planification
    class SchedulePasswordForm : Form
    {
        /// <summary>
        /// Set only by the confirm button; after Cancel it keeps its prior value, null for a new
        /// dialog.
        /// </summary>
        public string Password;
        TextBox tPass = new TextBox();
        CheckBox cShow = new CheckBox();
        static string L(string fr, string en) { return Lang.Cur == "en" ? en : fr; }
        public SchedulePasswordForm(string current)
        {
            Text = L("Mot de passe Windows requis","Windows password required"); Width = 480; Height = 260; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Font = new Font("Segoe UI", 9F); Icon = Ico.App();
            BackColor = Color.White;
            // Domain and user of the running process, shown so the user knows which account's
            // password is asked.
            string user = Environment.UserDomainName + "\\" + Environment.UserName;
            Label l1 = new Label { Text = L("Ce systeme (Windows Server 2003 / XP) exige le mot de passe du compte \"" + user + "\" pour creer une tache planifiee automatique. Sans lui, la planification reste bloquee.","This system (Windows Server 2003 / XP) requires the password of account \"" + user + "\" to create an automatic scheduled task. Without it, scheduling stays stuck."), Left = 18, Top = 18, Width = 434, Height = 70 };
            Label l2 = new Label { Text = L("Mot de passe Windows :","Windows password:"), Left = 18, Top = 96, Width = 434 };
            // Prefills any password already known; null becomes an empty box.
            tPass.SetBounds(18, 116, 434, 24); tPass.UseSystemPasswordChar = true; tPass.Text = current ?? "";
            cShow.Text = L("Afficher","Show"); cShow.SetBounds(18, 144, 120, 24);
            cShow.CheckedChanged += (s,e) => { tPass.UseSystemPasswordChar = !cShow.Checked; };
            Button bc = new Button { Text = L("Activer la planification","Enable scheduling"), Left = 130, Top = 182, Width = 190, Height = 34 };
            Theme.StyleButton(bc);
            bc.Click += (s,e) => { Password = tPass.Text; DialogResult = DialogResult.OK; Close(); };
            Button bx = new Button { Text = L("Annuler","Cancel"), Left = 326, Top = 182, Width = 126, Height = 34 };
            Theme.StyleButton(bx); bx.BackColor = Color.Gray; bx.Click += (s,e) => { DialogResult = DialogResult.Cancel; Close(); };
            // Enter confirms and Escape cancels, matching the two buttons.
            AcceptButton = bc; CancelButton = bx;
            Controls.AddRange(new Control[] { l1, l2, tPass, cShow, bc, bx });
            tPass.Focus();
        }
    }
}
