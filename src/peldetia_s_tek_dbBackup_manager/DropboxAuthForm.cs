/*
 * A modal dialog that gets a Dropbox refresh token in two steps: a button opens the authorization
 * URL built from the app key, and the user pastes the code Dropbox shows into the text box.
 * Validate passes the key, secret and trimmed code to DropboxAuth.ExchangeCode. On success the
 * token goes into the public RefreshToken field and the dialog closes with DialogResult.OK. On
 * failure the error appears in the status label and the dialog stays open for another try. All
 * visible text is picked in French or English through Lang.Cur.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace DBBackupManager
{
    /// <summary>
    /// Fenetre d'autorisation Dropbox : l'utilisateur clique sur un bouton qui ouvre la page
    /// Dropbox dans son navigateur, autorise l'appli, copie le code, le colle ici.
    /// Aucun terminal. Le refresh token obtenu est expose via RefreshToken.
    /// </summary>
    class DropboxAuthForm : Form
    {
        private string appKey;
        private string appSecret;
        /// <summary>
        /// Stays null unless an exchange succeeds, so callers should read it only after the dialog
        /// returns DialogResult.OK.
        /// </summary>
        public string RefreshToken;
        private TextBox tCode = new TextBox();
        private Label status = new Label();

        // Petit helper : renvoie la chaine selon la langue active.
        static string L(string fr, string en) { return (Lang.Cur == "en") ? en : fr; }

        public DropboxAuthForm(string appKey, string appSecret)
        {
            this.appKey = appKey;
            this.appSecret = appSecret;
            Text = L("Autorisation Dropbox", "Dropbox authorization");
            Width = 560; Height = 300;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Segoe UI", 9f);
            Icon = Ico.App();
            BackColor = Color.White;

            Label l1 = new Label()
            {
                Text = L("1. Cliquez pour ouvrir la page Dropbox, connectez-vous et cliquez \"Allow\".", "1. Click to open the Dropbox page, sign in and click \"Allow\"."),
                Left = 18,
                Top = 18,
                Width = 500,
                Height = 36
            };
            Button open = new Button() { Text = L("Ouvrir la page d'autorisation Dropbox...", "Open Dropbox authorization page..."), Left = 18, Top = 56, Width = 420, Height = 32 };
            Theme.StyleButton(open);
            open.Click += delegate
            {
                // Any error from launching the URL is shown in a message box instead of
                // propagating, so the user can still paste a code obtained another way.
                try { Process.Start(DropboxAuth.AuthorizeUrl(appKey)); }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
            };

            Label l2 = new Label() { Text = L("2. Collez ici le code affiche par Dropbox :", "2. Paste the code shown by Dropbox here:"), Left = 18, Top = 100, Width = 460 };
            tCode.SetBounds(18, 122, 500, 24);

            Button ok = new Button() { Text = L("Valider", "Validate"), Left = 18, Top = 158, Width = 160, Height = 32 };
            Theme.StyleButton(ok);
            ok.Click += delegate { DoExchange(); };
            Button cancel = new Button() { Text = L("Annuler", "Cancel"), Left = 186, Top = 158, Width = 120, Height = 32 };
            Theme.StyleButton(cancel); cancel.BackColor = Color.Gray;
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            status.SetBounds(18, 200, 500, 60);
            status.ForeColor = Theme.GreenDark;

            Controls.AddRange(new Control[] { l1, open, l2, tCode, ok, cancel, status });
        }

        private void DoExchange()
        {
            // Trimming removes stray spaces or line breaks picked up when copying the code from
            // the browser, so whitespace-only input counts as empty.
            string code = tCode.Text.Trim();
            if (code.Length == 0)
            {
                MessageBox.Show(L("Collez d'abord le code.", "Paste the code first."));
                return;
            }
            status.Text = L("Verification...", "Verifying...");
            try
            {
                string rt;
                // RefreshToken is assigned only after this call returns without throwing, so a
                // failed exchange leaves the previous value in place.
                DropboxAuth.ExchangeCode(appKey, appSecret, code, out rt);
                RefreshToken = rt;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The failure branch turns the label red and shows the exception message, keeping
                // the dialog open for a corrected code.
                status.ForeColor = Color.Firebrick;
                status.Text = L("Echec : ", "Failed: ") + ex.Message;
            }
        }
    }
}
