/*
 * Starts the program either as the main window or as a windowless scheduled backup. With "--run"
 * as the first argument, it runs one backup, logs it, reports the result and returns 0 on success
 * or 1 on failure. Otherwise it opens MainForm and returns 0 once the window closes.
 */
using System;
using System.Windows.Forms;

namespace DBBackupManager
{
    static class Program
    {
        // Sans argument : fenetre principale. "--run" : sauvegarde sans fenetre (tache planifiee), code 0 = succes, 1 = echec.
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0].Equals("--run", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Write("Lancement de la sauvegarde planifiee...");
                bool ok = BackupEngine.RunBackup(Logger.Write);
                ConsoleReporter.Report(ok ? "Sauvegarde OK" : "Sauvegarde ECHEC");
                return ok ? 0 : 1;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
