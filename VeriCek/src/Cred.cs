/*
 * Keeps a user name and password per id in a Base64 text file under the store's cred folder,
 * encrypted with Windows DPAPI for the current user; Write saves the pair and Read returns only
 * the password.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace VeriCek
{
    public static class Cred
    {
        public static void Write(string id, string kullanici, string sifre)
        {
            var dir = Store.Root("cred");
            Directory.CreateDirectory(dir);
            // Read splits on this tab and returns the second part.
            var plain = Encoding.Unicode.GetBytes(kullanici + "\t" + sifre);
            var enc = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            File.WriteAllText(Path.Combine(dir, Safe(id) + ".cred"), Convert.ToBase64String(enc), new UTF8Encoding(false));
        }
        public static string Read(string id)
        {
            // Corrupt files or ones encrypted by another user also return an empty string.
            try
            {
                var path = Path.Combine(Store.Root("cred"), Safe(id) + ".cred");
                if (!File.Exists(path)) return "";
                var enc = Convert.FromBase64String(File.ReadAllText(path, Encoding.UTF8).Trim());
                var plain = Encoding.Unicode.GetString(ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser));
                var parts = plain.Split('\t');
                return parts.Length > 1 ? parts[1] : "";
            }
            catch { return ""; }
        }
        /// <summary>
        /// Each character illegal in file names becomes '_', so ids "a/b" and "a_b" share one file.
        /// </summary>
        static string Safe(string s) { foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_'); return s; }
    }
}
