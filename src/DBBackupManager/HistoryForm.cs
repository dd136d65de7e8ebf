/*
 * Shows the archived file versions found under the left and right folders of every sync job and
 * restores the selected one. The constructor collects each job's non-blank folders, asks
 * SyncEngine.ListHistory for the versions and fills the list in the same order as items, so a list
 * index is also an index into items. DoRestore takes that index, picks the target folder and hands
 * the item to SyncEngine.RestoreHistory, mirroring its messages into the log box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace DBBackupManager
{
    class HistoryForm : Form
    {
        List<SyncEngine.HistItem> items;
        /// <summary>
        /// Returns the English text only when Lang.Cur is exactly "en"; any other value gives the
        /// French text.
        /// </summary>
        static string L(string fr,string en){ return Lang.Cur=="en"?en:fr; }
        ListBox list = new ListBox();
        TextBox tTarget = new TextBox();
        CheckBox cOrig = new CheckBox();
        TextBox log = new TextBox();
        public HistoryForm(List<SyncJob> jobs)
        {
            Text= L("Historique des versions","Version history"); Width=780; Height=560; StartPosition=FormStartPosition.CenterParent; Font=new Font("Segoe UI",9f);Icon=Ico.App();
            BackColor = Color.White;
            // recuperer toutes les archives _LDS_history des dossiers des jobs
            var roots = new List<string>();
            // Blank Left or Right paths are skipped. A job's two folders are both added, so each
            // side's archive is searched.
            foreach (var j in jobs) { if (!Compat.IsNullOrWhiteSpace(j.Left)) roots.Add(j.Left); if (!Compat.IsNullOrWhiteSpace(j.Right)) roots.Add(j.Right); }
            items = SyncEngine.ListHistory(roots);

            var lbl = new Label{ Text=L("Versions disponibles (fichier / date / dossier) :","Available versions (file / date / folder):"), Left=12, Top=12, Width=600 };
            list.SetBounds(12,34,740,300); list.Anchor = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom;
            // Each row reads as relative path, stamp and the root's last folder name. Trailing
            // slashes are trimmed first so that "C:\Data\" yields "Data" and not an empty name.
            foreach (var it in items) list.Items.Add(it.Rel + "   [" + it.Stamp + "]   (" + Path.GetFileName(it.Root.TrimEnd('\\','/')) + ")");
            // This placeholder row has no matching entry in items. Selecting it gives index 0
            // while items.Count is 0, so DoRestore's bounds check rejects it.
            if (items.Count==0) list.Items.Add(L("(aucune version dans _LDS_history)","(no versions in _LDS_history)"));

            cOrig.Text = L("Restaurer a l'emplacement d'origine","Restore to original location"); cOrig.SetBounds(12,344,320,24); cOrig.Checked=true;
            // The target folder box is editable only while restoring to the original location is
            // unchecked.
            cOrig.CheckedChanged += delegate { tTarget.Enabled = !cOrig.Checked; };
            var target = new Label{ Text=L("Sinon, dossier cible :","Otherwise, target folder:"), Left=340, Top=346, Width=130 };
            tTarget.SetBounds(474,342,190,24); tTarget.Enabled=false; tTarget.Anchor=AnchorStyles.Top|AnchorStyles.Right;
            var br2 = new Button{ Text=L("...","..."), Left=668, Top=340, Width=40, Height=26 }; Theme.StyleButton(br2); br2.Anchor=AnchorStyles.Top|AnchorStyles.Right;
            br2.Click += delegate { using(var fb=new FolderBrowserDialog()){ if(fb.ShowDialog()==DialogResult.OK) tTarget.Text=fb.SelectedPath; } };
            var bR = new Button{ Text=L("Restaurer cette version","Restore this version"), Left=12, Top=378, Width=220, Height=32 }; Theme.StyleButton(bR);
            bR.Click += DoRestore;
            log.SetBounds(12,418,740,92); log.Multiline=true; log.ReadOnly=true; log.ScrollBars=ScrollBars.Vertical; log.Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
            this.Controls.AddRange(new Control[]{lbl,list,cOrig,target,tTarget,br2,bR,log});
        }
        void DoRestore(object s, EventArgs e)
        {
            int i = list.SelectedIndex;
            if (i < 0 || i>=items.Count) { MessageBox.Show(L("Selectionnez une version.","Select a version.")); return; }
            var it = items[i];
            // The original location is the root folder the version was found under, not a path
            // typed by the user.
            string target = cOrig.Checked ? it.Root : tTarget.Text;
            if (Compat.IsNullOrWhiteSpace(target)) { MessageBox.Show(L("Choisissez un dossier cible.","Choose a target folder.")); return; }
            // Each message goes to the application log with a "[HIST]" tag and to the on-screen
            // log. Failures while appending to the text box are ignored.
            SyncEngine.RestoreHistory(it, target, true, m => { Logger.Write("[HIST] " + m); try { log.AppendText(m + Environment.NewLine); } catch { } });
            MessageBox.Show(L("Version restauree.","Version restored."));
        }
    }
}
