/*
 * A dialog that lists backup paths from BackupEngine.ListBackups for the NAS root and, when
 * enabled, the local copy root, then restores the selected one into a folder the user types or
 * browses to. The restore runs synchronously in the click handler, and each log line goes both to
 * Logger and to the form's text box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DBBackupManager
{
    // Restore screen (lists NAS + local backups, pick target folder, verify SHA-256, execute).
    internal class RestoreForm : Form
    {
        ListBox list = new ListBox();
        TextBox target = new TextBox();
        TextBox log = new TextBox();

        public RestoreForm()
        {
            Text = Lang.S("b_restore"); Width = 720; Height = 560;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f); Icon = Ico.App();

            // These labels show English only when Lang.Cur is "en"; any other value shows French.
            var lblList = new Label { Text = (Lang.Cur == "en" ? "Available backups (NAS and local copy):" : "Sauvegardes disponibles (NAS et copie locale) :"), Left = 12, Top = 12, Width = 500 };
            list.SetBounds(12, 34, 680, 240); list.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            var lblT = new Label { Text = (Lang.Cur == "en" ? "Target folder (new server / location):" : "Dossier cible (nouveau serveur / emplacement) :"), Left = 12, Top = 286, Width = 500 };
            target.SetBounds(12, 308, 560, 24); target.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            var btnB = new Button { Text = Lang.S("browse"), Left = 580, Top = 306, Width = 112 }; Theme.StyleButton(btnB); btnB.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnB.Click += delegate { using (var fd = new FolderBrowserDialog()) if (fd.ShowDialog() == DialogResult.OK) target.Text = fd.SelectedPath; };
            var btn = new Button { Text = Lang.S("b_restore"), Left = 12, Top = 342, Width = 160, Height = 30 }; Theme.StyleButton(btn);
            btn.Click += new EventHandler(DoRestore);
            log.SetBounds(12, 384, 680, 130); log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            Controls.AddRange(new Control[] { lblList, list, lblT, target, btnB, btn, log });
            // The list is filled once, when the form is built, so backups made while the dialog is
            // open do not appear.
            LoadList();
        }

        void LoadList()
        {
            list.Items.Clear();
            string prefix = Config.Get("Prefix"); if (Compat.IsNullOrWhiteSpace(prefix)) prefix = "DB";
            var nas = BackupEngine.ListBackups(Config.Get("NasPath"), prefix);
            // NAS backups come first, followed by local ones, each group newest first. Items are
            // full paths that DoRestore passes straight to Restore.
            foreach (var b in nas) list.Items.Add(b);
            if (Config.GetBool("LocalCopyEnabled"))
            {
                var loc = BackupEngine.ListBackups(Config.Get("LocalCopyPath"), prefix);
                foreach (var b in loc) list.Items.Add(b);
            }
            // The placeholder starts with "(" so DoRestore can tell it apart from a real path.
            if (list.Items.Count == 0) list.Items.Add("(aucune sauvegarde / no backup)");
        }

        void DoRestore(object sender, EventArgs e)
        {
            if (list.SelectedItem == null) { MessageBox.Show("Selectionnez une sauvegarde."); return; }
            string b = list.SelectedItem.ToString();
            // A selection starting with "(" is the placeholder, so the click does nothing.
            if (b.StartsWith("(")) return;
            if (Compat.IsNullOrWhiteSpace(target.Text)) { MessageBox.Show("Choisissez un dossier cible."); return; }
            if (MessageBox.Show(Path.GetFileName(b) + " -> " + target.Text + " ?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // If updating the text box throws, the exception is swallowed so logging continues;
            // Logger still receives every line.
            Action<string> lg = delegate (string m) { Logger.Write(m); try { log.AppendText(m + Environment.NewLine); } catch { } };
            bool ok = BackupEngine.Restore(b, target.Text, lg);
            MessageBox.Show(ok ? "OK" : "Echec / Failed");
        }
    }
}
