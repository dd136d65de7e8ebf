/*
 * Encrypts and decrypts whole files with AES-256-CBC under a key stretched from a passphrase, and
 * hashes files with SHA-256. EncryptFile writes a 48-byte header (salt, passphrase check, IV)
 * before the ciphertext. DecryptFile reads that header back, rederives the same 48 bytes from the
 * stored salt and compares the check before decrypting. The header layout is therefore the
 * contract between the two methods.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DBBackupManager
{
    // AES-256 (CBC) avec cle derivee de la passphrase (PBKDF2).
    // Format du fichier chiffre : sel (16) | controle de passphrase (16) | IV (16) | donnees chiffrees.
    internal static class Crypto
    {
        /// <summary>
        /// PBKDF2 iteration count. Changing it makes every existing file fail the passphrase check,
        /// because Derive would then return different bytes.
        /// </summary>
        const int Iterations = 20000;

        /// <summary>
        /// Returns the digest as 64 lowercase hex characters, with BitConverter's dashes removed.
        /// </summary>
        public static string Sha256(string path)
        {
            using (var s = File.OpenRead(path))
            using (var h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        // 32 octets de cle AES puis 16 octets de controle (detecte une mauvaise passphrase).
        static byte[] Derive(string passphrase, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(passphrase, salt, Iterations)) return kdf.GetBytes(48);
        }

        public static void EncryptFile(string src, string dst, string passphrase)
        {
            byte[] salt = new byte[16];
            // A new random salt for each file gives a different key and check for each file, even
            // under the same passphrase.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            byte[] k = Derive(passphrase, salt);
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256; aes.Key = Sub(k, 0, 32); aes.GenerateIV();
                using (var input = File.OpenRead(src))
                using (var output = new FileStream(dst, FileMode.Create, FileAccess.Write))
                {
                    // The stored check is derived bytes 32..47, never the key itself. The IV comes
                    // from GenerateIV on this Aes instance.
                    output.Write(salt, 0, 16); output.Write(k, 32, 16); output.Write(aes.IV, 0, 16);
                    using (var cs = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        StreamCompat.CopyTo(input, cs);
                }
            }
        }

        // false = passphrase incorrecte ou fichier illisible.
        public static bool DecryptFile(string src, string dst, string passphrase)
        {
            try
            {
                using (var input = File.OpenRead(src))
                {
                    byte[] head = new byte[48];
                    // Input shorter than the 48-byte header is rejected before any key is derived.
                    if (input.Read(head, 0, 48) != 48) return false;
                    byte[] k = Derive(passphrase, Sub(head, 0, 16));
                    // Any byte mismatch between the stored check and the rederived one means a
                    // wrong passphrase; dst is not created.
                    for (int i = 0; i < 16; i++) if (k[32 + i] != head[16 + i]) return false;
                    using (var aes = Aes.Create())
                    {
                        aes.KeySize = 256; aes.Key = Sub(k, 0, 32); aes.IV = Sub(head, 32, 16);
                        using (var output = new FileStream(dst, FileMode.Create, FileAccess.Write))
                        using (var cs = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                            StreamCompat.CopyTo(cs, output);
                    }
                }
                // Only CryptographicException is caught below, where the partial output is
                // deleted; other exceptions reach the caller.
                return true;
            }
            catch (CryptographicException) { try { File.Delete(dst); } catch { } return false; }
        }

        /// <summary>
        /// Copies len bytes from start, e.g. Sub(k, 0, 32) is the AES key.
        /// </summary>
        static byte[] Sub(byte[] b, int start, int len) { byte[] r = new byte[len]; Array.Copy(b, start, r, 0, len); return r; }
    }
}
