/*
 * Supplies forms with their window icon, returning null instead of throwing when the resource is
 * absent or is not a valid icon.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

namespace DBBackupManager
{
    // Loads the embedded "lds.ico" manifest resource.
    internal static class Ico
    {
        public static Icon App()
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("lds.ico"))
                    if (s != null) return new Icon(s);
            }
            catch { }
            return null;
        }
    }
}
