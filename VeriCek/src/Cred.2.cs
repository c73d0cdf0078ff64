/*
 * Stores one username and password per profile, encrypted with DPAPI for the current Windows user,
 * in a "<id>.cred" file under Store.Root("cred"). Write joins the two values with a tab, encodes
 * them as UTF-16, protects the bytes and saves them as Base64. Read reverses those steps and
 * returns only the password part.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    /// <summary>Kimlik bilgisi DPAPI şifreli (CurrentUser) — Türkçe karakter kaybı yok (UTF16 Base64).</summary>
    public static class Cred
    {
        public static void Write(string id, string kullanici, string sifre)
        {
            string dir = Store.Root("cred");
            Directory.CreateDirectory(dir);
            byte[] sifreli = ProtectedData.Protect(Encoding.Unicode.GetBytes(kullanici + "\t" + sifre), null, DataProtectionScope.CurrentUser);
            File.WriteAllText(Path.Combine(dir, Safe(id) + ".cred"), Convert.ToBase64String(sifreli), new UTF8Encoding(false));
        }

        public static string Read(string id)
        {
            try
            {
                string p = Path.Combine(Store.Root("cred"), Safe(id) + ".cred");
                // A missing file returns "", and so does any Base64, decryption or read failure
                // caught below, so callers see no difference between these cases.
                if (!File.Exists(p)) return "";
                byte[] b = ProtectedData.Unprotect(Convert.FromBase64String(File.ReadAllText(p, Encoding.UTF8).Trim()), null, DataProtectionScope.CurrentUser);
                string[] parca = Encoding.Unicode.GetString(b).Split('\t');
                return parca.Length > 1 ? parca[1] : "";
            }
            catch { return ""; }
        }

        private static string Safe(string s)
        {
            // Each character not allowed in file names becomes '_'; for example, id "a/b" is
            // stored as "a_b.cred".
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }
    }
}
