/*
 * Edits the remote destination settings and runs Dropbox authorization. LoadCfg fills the controls
 * from configuration when the form opens, and SaveCfg writes them back when Save is clicked.
 * Passwords and the app secret are shown in clear after Sec.Unprotect and stored again through
 * Sec.Protect. The Dropbox refresh token is written only by DoAuthorize, so a plain Save leaves an
 * existing authorization in place.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DBBackupManager
{
    // Destinations distantes : FTP / FTPS / WebDAV / Dropbox (envoi apres chaque sauvegarde ZIP).
    class RemoteForm : Form
    {
        CheckBox cEnabled = new CheckBox(), cSecure = new CheckBox();
        ComboBox cbType = new ComboBox();
        TextBox tHost = new TextBox(), tPort = new TextBox(), tUser = new TextBox(), tPass = new TextBox(), tDir = new TextBox(),
            tUrl = new TextBox(), tAppKey = new TextBox(), tAppSecret = new TextBox();
        Label status = new Label();
        /// <summary>
        /// Returns the English text only when the current language is "en"; any other value falls
        /// back to French.
        /// </summary>
        static string L(string fr, string en) { return Lang.Cur == "en" ? en : fr; }

        public RemoteForm()
        {
            Text = L("Destinations distantes", "Remote destinations"); Width = 620; Height = 520; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Font = new Font("Segoe UI", 9F); Icon = Ico.App();
            BackColor = Color.White;
            cEnabled.Text = L("Envoyer chaque sauvegarde vers la destination distante", "Send each backup to the remote destination"); cEnabled.SetBounds(18, 14, 560, 24);
            Controls.Add(new Label { Text = L("Type :", "Type:"), Left = 18, Top = 50, Width = 150 });
            cbType.SetBounds(172, 46, 140, 24); cbType.DropDownStyle = ComboBoxStyle.DropDownList;
            // The item order matters: LoadCfg maps unknown types to index 0, "FTP".
            cbType.Items.AddRange(new object[] { "FTP", "FTPS", "WEBDAV", "DROPBOX" });
            cSecure.Text = L("Connexion securisee (TLS)", "Secure connection (TLS)"); cSecure.SetBounds(330, 46, 250, 24);
            Row(L("Serveur FTP :", "FTP host:"), tHost, 82);
            Row(L("Port :", "Port:"), tPort, 114); tPort.Width = 80;
            Row(L("Adresse WebDAV :", "WebDAV URL:"), tUrl, 146);
            Row(L("Utilisateur :", "User:"), tUser, 178);
            Row(L("Mot de passe :", "Password:"), tPass, 210); tPass.UseSystemPasswordChar = true;
            Row(L("Dossier distant :", "Remote folder:"), tDir, 242);
            Row(L("Dropbox App key :", "Dropbox app key:"), tAppKey, 274);
            Row(L("Dropbox App secret :", "Dropbox app secret:"), tAppSecret, 306); tAppSecret.UseSystemPasswordChar = true;
            Button bAuth = new Button { Text = L("Autoriser Dropbox...", "Authorize Dropbox..."), Left = 18, Top = 344, Width = 200, Height = 32 };
            Theme.StyleButton(bAuth); bAuth.Click += (s, e) => { DoAuthorize(); };
            Button bSave = new Button { Text = L("Enregistrer", "Save"), Left = 434, Top = 344, Width = 144, Height = 32 };
            // The status is set after SaveCfg returns, so an exception while saving leaves it
            // unchanged.
            Theme.StyleButton(bSave); bSave.Click += (s, e) => { SaveCfg(); status.Text = L("Enregistre.", "Saved."); };
            status.SetBounds(18, 388, 560, 60); status.ForeColor = Theme.GreenDark;
            Controls.AddRange(new Control[] { cEnabled, cbType, cSecure, bAuth, bSave, status });
            LoadCfg();
        }

        /// <summary>
        /// Puts a label at x=18 and the box at x=172, 406 wide. The label is 4 pixels lower, so its
        /// text lines up with the box.
        /// </summary>
        void Row(string label, TextBox box, int top)
        {
            Controls.Add(new Label { Text = label, Left = 18, Top = top + 4, Width = 150 });
            box.SetBounds(172, top, 406, 24);
            Controls.Add(box);
        }

        void LoadCfg()
        {
            // The stored configuration is reloaded so the controls show what is on disk now.
            Config.Load();
            cEnabled.Checked = Config.GetBool("RemoteEnabled");
            // The stored type is uppercased before lookup, so "webdav" selects "WEBDAV"; an
            // unrecognised or empty type selects "FTP".
            int i = cbType.Items.IndexOf(Config.Get("RemoteType").ToUpperInvariant()); cbType.SelectedIndex = i < 0 ? 0 : i;
            tHost.Text = Config.Get("RemoteHost"); tPort.Text = Config.Get("RemotePort"); tUser.Text = Config.Get("RemoteUser");
            tPass.Text = Sec.Unprotect(Config.Get("RemotePassEnc")); tDir.Text = Config.Get("RemoteDir"); tUrl.Text = Config.Get("RemoteUrl");
            cSecure.Checked = Config.GetBool("RemoteSecure");
            tAppKey.Text = Config.Get("DropboxAppKey"); tAppSecret.Text = Sec.Unprotect(Config.Get("DropboxAppSecretEnc"));
            // Only the presence of a refresh token is reported; it is not tested against Dropbox
            // here.
            status.Text = Compat.IsNullOrWhiteSpace(Config.Get("DropboxRefreshTokenEnc")) ? "" : L("Dropbox : autorisation enregistree.", "Dropbox: authorization saved.");
        }

        void SaveCfg()
        {
            // Reloads first, so keys this form does not edit are kept as stored when Config.Save
            // writes the file.
            Config.Load();
            Config.Set("RemoteEnabled", cEnabled.Checked.ToString()); Config.Set("RemoteType", (string)cbType.SelectedItem);
            Config.Set("RemoteHost", tHost.Text.Trim()); Config.Set("RemotePort", tPort.Text.Trim()); Config.Set("RemoteUser", tUser.Text.Trim());
            Config.Set("RemotePassEnc", Sec.Protect(tPass.Text)); Config.Set("RemoteDir", tDir.Text.Trim()); Config.Set("RemoteUrl", tUrl.Text.Trim());
            Config.Set("RemoteSecure", cSecure.Checked.ToString());
            // The app secret is trimmed before protection, unlike the password, which is stored
            // exactly as typed.
            Config.Set("DropboxAppKey", tAppKey.Text.Trim()); Config.Set("DropboxAppSecretEnc", Sec.Protect(tAppSecret.Text.Trim()));
            Config.Save();
        }

        void DoAuthorize()
        {
            // Both fields must be non-blank before the authorization dialog opens.
            if (Compat.IsNullOrWhiteSpace(tAppKey.Text) || Compat.IsNullOrWhiteSpace(tAppSecret.Text))
            { MessageBox.Show(L("Saisissez d'abord l'App key et l'App secret Dropbox.", "Enter the Dropbox app key and app secret first.")); return; }
            using (var f = new DropboxAuthForm(tAppKey.Text.Trim(), tAppSecret.Text.Trim()))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // The current fields are saved first, so the stored app key and secret match the
                // ones the refresh token was issued for.
                SaveCfg();
                // The token is added after SaveCfg and saved again, since SaveCfg does not write
                // this key.
                Config.Set("DropboxRefreshTokenEnc", Sec.Protect(f.RefreshToken));
                Config.Save();
            }
            status.Text = L("Dropbox : autorisation enregistree.", "Dropbox: authorization saved.");
        }
    }
}
