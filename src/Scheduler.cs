using System;
using System.Diagnostics;
using System.Text;

namespace DBBackupManager
{
    internal static class Scheduler
    {
        // Decode Task Scheduler output using the console OEM code page (non-Latin OS
        // languages, e.g. Vietnamese, produce mojibake if decoded with the ANSI code page).
        static Encoding OemEncoding()
        {
            try { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
            catch { return Encoding.Default; }
        }

        // Quotes a single process argument using the standard MSVCRT/CommandLineToArgvW
        // rules so that a user path like C:\Program Files\DB Sync\DBSync.exe round-trips
        // through /TR intact (doubled backslashes + escaped embedded quotes handled).
        static string QuoteArg(string arg)
        {
            if (arg == null) arg = "";
            if (arg.Length > 0 && arg.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', '"' }) < 0) return arg;
            var sb = new StringBuilder();
            sb.Append('"');
            int i = 0;
            while (i < arg.Length)
            {
                int backslashes = 0;
                while (i < arg.Length && arg[i] == '\\') { backslashes++; i++; }
                if (i == arg.Length) { sb.Append('\\', backslashes * 2); break; }
                if (arg[i] == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); i++; }
                else { sb.Append('\\', backslashes); sb.Append(arg[i]); i++; }
            }
            sb.Append('"');
            return sb.ToString();
        }

        static int Run(string args, out string output)
        {
            ProcessStartInfo p = new ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, CreateNoWindow = true, StandardOutputEncoding = OemEncoding(), StandardErrorEncoding = OemEncoding() };
            using (var pr = Process.Start(p))
            {
                // Close stdin immediately: the interactive TN prompt normally never fires
                // in argument-driven mode, but a closed pipe guarantees a hang can't happen.
                try { pr.StandardInput.Close(); } catch { }
                output = pr.StandardOutput.ReadToEnd() + pr.StandardError.ReadToEnd();
                pr.WaitForExit();
                return pr.ExitCode;
            }
        }

        public static bool Exists()
        {
            string o;
            return Run("/Query /TN " + QuoteArg("ValleLia"), out o) == 0;
        }

        public static bool Create(out string message) { return Create(out message, null); }

        // Optional Windows password so the task runs as the current user on unattended startup.
        // Empty => task created without /RU.
        public static bool Create(out string message, string windowsPassword)
        {
            // QuoteArg-wrapped executable path AND --run argument: a path with spaces
            // (e.g. C:\Program Files\DB Sync\DBSync.exe) otherwise truncates at the first space.
            string action = QuoteArg("\"" + System.Windows.Forms.Application.ExecutablePath + "\" --run");
            string freq;
            string t = Config.Get("ScheduleType");
            if (t.Equals("Hourly", StringComparison.OrdinalIgnoreCase))
                freq = "/SC HOURLY /MO " + Math.Max(1, Config.GetInt("IntervalHours"));
            else if (t.Equals("Minutes", StringComparison.OrdinalIgnoreCase))
                freq = "/SC MINUTE /MO " + Math.Max(1, Config.GetInt("IntervalMinutes"));
            else
            {
                string at = Config.Get("DailyTime"); if (Compat.IsNullOrWhiteSpace(at)) at = "22:00";
                freq = "/SC DAILY /ST " + QuoteArg(at);
            }
            // Optional /RU (run as) with the current user's Windows credentials
            string ruArgs = "";
            if (!Compat.IsNullOrWhiteSpace(windowsPassword))
            {
                string who = Environment.UserDomainName + "\\" + Environment.UserName;
                ruArgs = " /RU " + QuoteArg(who) + " /RP " + QuoteArg(windowsPassword);
            }
            string args = "/Create /F /TN " + QuoteArg("ValleLia") + " /TR " + action + " " + freq + ruArgs;
            return Run(args, out message) == 0;
        }

        public static bool Delete(out string message)
        {
            return Run("/Delete /F /TN " + QuoteArg("ValleLia"), out message) == 0;
        }
    }
}
