/*
 * Keeps JSON documents as one file per id inside named subfolders of a data root that VERICEK_HOME
 * can override, otherwise under the user's application data folder. The file name without ".json"
 * is the document id, and Save writes that id into the document. Delete moves a file to the
 * subfolder's "_trash" folder and Restore moves it back, replacing any file already there. Slug
 * derives a new id from a display name and adds a numeric suffix until no live file uses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    public static class Store
    {
        public static string Root(string sub)
        {
            string b = Environment.GetEnvironmentVariable("VERICEK_HOME");
            if (string.IsNullOrEmpty(b)) b = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VeriCek");
            return Path.Combine(b, sub);
        }
        public static List<JObject> List(string sub)
        {
            var r = new List<JObject>();
            string d = Root(sub);
            if (!Directory.Exists(d)) return r;
            foreach (string f in Directory.GetFiles(d, "*.json"))
                try { var o = JObject.Parse(File.ReadAllText(f, System.Text.Encoding.UTF8)); if (o["id"] == null) o["id"] = Path.GetFileNameWithoutExtension(f); r.Add(o); }
                catch { }
            return r;
        }
        /// <summary>
        /// Throws if the file does not exist or is not valid JSON.
        /// </summary>
        public static JObject Load(string sub, string id) { return JObject.Parse(File.ReadAllText(Path.Combine(Root(sub), id + ".json"), System.Text.Encoding.UTF8)); }
        public static bool Exists(string sub, string id) { return File.Exists(Path.Combine(Root(sub), id + ".json")); }
        public static void Save(string sub, string id, JObject o)
        {
            string d = Root(sub); Directory.CreateDirectory(d);
            // Changes the caller's object so its "id" matches the file name.
            o["id"] = id;
            // Writes indented UTF-8 without a BOM and replaces any existing file.
            File.WriteAllText(Path.Combine(d, id + ".json"), o.ToString(Newtonsoft.Json.Formatting.Indented), new System.Text.UTF8Encoding(false));
        }
        public static void Delete(string sub, string id)
        {
            string p = Path.Combine(Root(sub), id + ".json");
            if (!File.Exists(p)) return;
            string td = Path.Combine(Root(sub), "_trash"); Directory.CreateDirectory(td);
            string to = Path.Combine(td, id + ".json");
            // An older trashed copy with the same id is deleted so the move cannot fail on an
            // existing target.
            if (File.Exists(to)) File.Delete(to);
            File.Move(p, to);
        }
        public static void Restore(string sub, string id)
        {
            string p = Path.Combine(Root(sub), "_trash", id + ".json");
            if (!File.Exists(p)) return;
            string to = Path.Combine(Root(sub), id + ".json");
            if (File.Exists(to)) File.Delete(to);
            File.Move(p, to);
        }
        public static string Slug(string sub, string ad)
        {
            var sb = new System.Text.StringBuilder();
            string t = (ad ?? "").ToLowerInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // Letters and digits are kept, with Turkish letters mapped to ASCII; any run of
                // other characters becomes one '-', and none is added at the start.
                if (char.IsLetterOrDigit(c)) sb.Append(TrMap(c));
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            string s = sb.ToString().Trim('-');
            if (s.Length == 0) s = "veriseti";
            string n = s; int k = 2;
            while (Exists(sub, n)) n = s + "-" + (k++);
            return n;
        }
        static char TrMap(char c) { switch (c) { case 'ı': return 'i'; case 'ş': return 's'; case 'ğ': return 'g'; case 'ü': return 'u'; case 'ö': return 'o'; case 'ç': return 'c'; default: return c; } }
    }
}
