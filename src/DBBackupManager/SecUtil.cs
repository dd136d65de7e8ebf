using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace DBBackupManager
{
    /// <summary>
    /// Encrypts and decrypts strings with Windows DPAPI bound to the current user, stored as
    /// Base64. Any failure returns an empty string, the same result as empty input.
    /// </summary>
    static class Sec
    {
        public static string Protect(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                var b = Encoding.UTF8.GetBytes(s);
                // With CurrentUser scope, only the same Windows user can decrypt the result.
                var c = ProtectedData.Protect(b, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(c);
            }
            catch { return ""; }
        }
        public static string Unprotect(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                var c = Convert.FromBase64String(s);
                var b = ProtectedData.Unprotect(c, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(b);
            }
            catch { return ""; }
        }
    }

    static class StreamCompat
    {
        /// <summary>
        /// Copies until Read returns 0. Only the r bytes actually read are written from each pass.
        /// </summary>
        public static void CopyTo(Stream src, Stream dst)
        {
            byte[] b = new byte[81920]; int r;
            while ((r = src.Read(b, 0, b.Length)) > 0) dst.Write(b, 0, r);
        }
    }
}
