/*
 * Shares profile, report and dashboard JSON definitions between the local store and a catalog
 * folder named in ayarlar.json. Publishing and getting both start from Kapanis, which walks an
 * item's dependencies so that profiles come before the reports and dashboards that use them. Both
 * then check every item for conflicts before writing any file. Conflicts are judged by Hash, which
 * ignores the "yayin" block, together with the version number kept in that block; a local copy's
 * yayin.hash records the content hash at its last publish or get. Liste compares every catalog
 * file with its local copy, and Kaldir moves a catalog file into _trash and returns a fresh
 * listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    /// <summary>
    /// Ortak katalog: profil / rapor / pano tanimlarinin ag klasorunde yonetimi.
    /// Duz dosyalar: <root>/profiller|raporlar|panolar/<id>.json.
    /// Surum Yayinla ile artar; Al yerelde degismis ogeleri onaysiz ezmez.
    /// Hash yayin bolumu haric hesaplanir; silme cop klasorune (_trash) tasinir.
    /// </summary>
    public static class Katalog
    {
        // ---------------- Kok ----------------

        /// <summary>Katalog klasoru; ayarlar.json icinde ("katalogKlasoru").
        /// Yoksa null (= katalog kapali).</summary>
        public static string Root()
        {
            // The settings file is read again on every call, so a change made by SetRoot takes
            // effect at once. A missing file means the catalog is off, and a malformed file makes
            // JObject.Parse throw out of this method.
            string ayar = Path.Combine(Store.Root(""), "ayarlar.json");
            if (!File.Exists(ayar)) return null;
            JObject o = JObject.Parse(File.ReadAllText(ayar, Encoding.UTF8));
            string k = (string)o["katalogKlasoru"];
            // A whitespace-only value counts as unset; any other value is returned trimmed.
            return string.IsNullOrWhiteSpace(k) ? null : k.Trim();
        }

        /// <summary>ayarlar.json'daki "katalogKlasoru" anahtarini ekler/duzenler;
        /// dosyadaki diger tum anahtarlar oldugu gibi korunur.</summary>
        public static void SetRoot(string path)
        {
            string ayar = Path.Combine(Store.Root(""), "ayarlar.json");
            JObject o = File.Exists(ayar) ? JObject.Parse(File.ReadAllText(ayar, Encoding.UTF8)) : new JObject();
            // A blank path stores a JSON null instead of removing the key, and Root reads that
            // back as null, which turns the catalog off.
            o["katalogKlasoru"] = string.IsNullOrWhiteSpace(path) ? (JToken)null : path.Trim();
            // The store root may not exist yet when the settings file is written for the first
            // time.
            Directory.CreateDirectory(Store.Root(""));
            File.WriteAllText(ayar, o.ToString(Formatting.Indented), new UTF8Encoding(false));
        }

        /// <summary>Erisim durumu (klasor tanimli degilse yalniz tanimli=false; varsa erisim/yazma olcumu).</summary>
        public static JObject Durum()
        {
            string root = Root();
            // All flags start false, so each early return reports no access and no write
            // permission.
            var o = new JObject { ["klasor"] = root, ["tanimli"] = root != null, ["erisim"] = false, ["yazilabilir"] = false };
            if (root == null) return o;
            try
            {
                if (!Directory.Exists(root)) { o["hata"] = L.T("klasör bulunamadı", "folder not found"); return o; }
                // Listing the files throws when the folder cannot be read, so erisim becomes true
                // only after this succeeds.
                Directory.GetFiles(root); // erisim testi
                o["erisim"] = true;
                // Yazma: gercekten deneyerek olc.
                string test = Path.Combine(root, ".vc_yazma_testi_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(test, "x");
                File.Delete(test);
                o["yazilabilir"] = true;
            }
            catch (Exception e) { if (!(bool)o["erisim"]) o["hata"] = e.Message; }
            // If a failure happens after the read test has passed, only yazilabilir stays false;
            // hata is set only when the folder itself could not be read.
            return o;
        }

        // ---------------- Modeller / depolar ----------------

        private static readonly string[] Subs = { "profiller", "raporlar", "panolar" };

        private static string Dir(string root, string sub) => Path.Combine(root, sub);
        /// <summary>
        /// Layout is root/sub/id.json, for example root/raporlar/R1.json.
        /// </summary>
        private static string FilePath(string root, string sub, string id) => Path.Combine(root, sub, id + ".json");

        /// <summary>
        /// Returns null for a missing file, which callers treat as "not in the catalog".
        /// </summary>
        private static JObject LoadAt(string root, string sub, string id)
        {
            string p = FilePath(root, sub, id);
            return File.Exists(p) ? JObject.Parse(File.ReadAllText(p, Encoding.UTF8)) : null;
        }

        /// <summary>
        /// Overwrites the object's id field with the id from the path, so stored content always
        /// matches its file name; the passed object is changed in place.
        /// </summary>
        private static void SaveAt(string root, string sub, string id, JObject o)
        {
            Directory.CreateDirectory(Dir(root, sub));
            o["id"] = id;
            File.WriteAllText(FilePath(root, sub, id), o.ToString(Formatting.Indented), new UTF8Encoding(false));
        }

        /// <summary>Icerik ozeti: yayin bolumu haric JSON'un SHA256'inin 16 hanesi.</summary>
        public static string Hash(JObject o)
        {
            // The clone keeps the caller's object intact when yayin is removed. The hash is taken
            // over compact JSON, so the same data with keys in a different order gives a different
            // hash. Sixteen hex characters are the first 8 bytes of the digest.
            var c = (JObject)o.DeepClone();
            c.Remove("yayin");
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(c.ToString(Formatting.None))))
                    .Replace("-", "").Substring(0, 16);
        }

        /// <summary>
        /// A null object or a missing yayin.surum counts as version 0; for example, an item that
        /// was never published compares as 0 against a catalog version of 3.
        /// </summary>
        private static int Surum(JObject o) => o?["yayin"]?["surum"] == null ? 0 : (int)o["yayin"]["surum"];

        /// <summary>
        /// Accepts both the short kind names and the folder names; anything else throws.
        /// </summary>
        private static string SubOf(string kind)
        {
            switch ((kind ?? "").ToLowerInvariant())
            {
                case "ds": case "profiller": return "profiller";
                case "report": case "raporlar": return "raporlar";
                case "pano": case "panolar": return "panolar";
                default: throw new Exception(L.T("bilinmeyen tür: ", "unknown type: ") + kind);
            }
        }

        // ---------------- Kapanis ----------------

        /// <summary>Bagli her sey: rapor -> profili; pano -> dosemelerinin raporlari (+onlarin profilleri).
        /// Bagimliliklar once gelir. Doner: ("profiller"|"raporlar"|"panolar", "id").
        /// load(sub, id) yerel veya katalogdan okur.</summary>
        internal static List<Tuple<string, string>> Kapanis(string kind, string id, Func<string, string, JObject> load)
        {
            // The seen set is keyed by "sub/id", so a report used by two dashboard tiles is listed
            // only once.
            var qq = new KapQ { load = load, res = new List<Tuple<string, string>>(), seen = new HashSet<string>() };
            Bag(SubOf(kind), id, ref qq);
            return qq.res;
        }

        /// <summary>
        /// Passed by ref through Bag, so every recursive call works on the same fields.
        /// </summary>
        private struct KapQ { public HashSet<string> seen; public Func<string, string, JObject> load; public List<Tuple<string, string>> res; }

        private static void Bag(string sub, string i, ref KapQ q)
        {
            // Empty ids are skipped, for example a tile without raporId or a report without
            // veriSetiId. Items already visited are also skipped.
            if (string.IsNullOrEmpty(i) || !q.seen.Add(sub + "/" + i)) return;
            // Any missing item aborts the whole walk.
            JObject o = q.load(sub, i) ?? throw new Exception(L.T("bulunamadı: ", "not found: ") + sub + "/" + i);
            if (sub == "panolar")
                foreach (JToken d in o["dosemeler"] as JArray ?? new JArray())
                    Bag("raporlar", (string)d["raporId"], ref q);
            if (sub == "raporlar")
                Bag("profiller", (string)o["veriSetiId"], ref q);
            // Each item is added after its dependencies. For dashboard P with a tile on report R,
            // which uses profile S, the order is profiller/S, raporlar/R, panolar/P.
            q.res.Add(Tuple.Create(sub, i));
        }

        private static JObject LocalLoad(string sub, string id) => Store.Exists(sub, id) ? Store.Load(sub, id) : null;

        // ---------------- Yayinla ----------------

        public static JObject Yayinla(string kind, string id, bool overwrite)
        {
            string root = Root() ?? throw new Exception(L.T("Katalog klasörü tanımlı değil.", "No catalog folder is set."));
            // Write permission is measured by a real test write, not assumed.
            if (!(bool)Durum()["yazilabilir"])
                throw new Exception(L.T("Katalog klasörüne yazma izniniz yok (salt okunur).", "You have no write access to the catalog folder (read-only)."));
            // The closure is built from the user's local store.
            var close = Kapanis(kind, id, LocalLoad);
            var ayrilanlar = new JArray();
            foreach (var it in close)
            {
                JObject ka = LoadAt(root, it.Item1, it.Item2), lo = Store.Load(it.Item1, it.Item2);
                // A conflict is an item whose catalog copy has a higher version and different
                // content. If local is version 2 and catalog version 3 has other content, it is
                // listed; if catalog version 3 has identical content, it is not.
                if (ka != null && Surum(ka) > Surum(lo) && Hash(ka) != Hash(lo))
                    ayrilanlar.Add(new JObject { ["ad"] = lo["ad"], ["katalogSurum"] = Surum(ka), ["yayinlayan"] = ka["yayin"]?["yayinlayan"] });
            }
            // Returns before anything is written, so the caller can ask for confirmation and call
            // again with overwrite.
            if (ayrilanlar.Count > 0 && !overwrite)
                return new JObject { ["katYayin"] = true, ["ok"] = false, ["needOverwrite"] = true, ["cakisan"] = ayrilanlar,
                    ["error"] = L.T("Katalogda bu öğelerin daha yeni sürümü var; önce alın ya da üzerine yazmayı onaylayın.", "The catalog has newer versions of these items; get them first or confirm overwriting.") };
            var yayinlanan = new JArray();
            foreach (var it in close)
            {
                JObject lo = Store.Load(it.Item1, it.Item2);   // kapanis ogeleri kullanicinin diskinden
                JObject ka = LoadAt(root, it.Item1, it.Item2);
                string h = Hash(lo);
                // A new item gets version 1, and unchanged content keeps the catalog version.
                // Otherwise the version is the higher of the two plus one: catalog 3 and local 2
                // give 4, while catalog 3 and local 5 give 6.
                int surum = ka == null ? 1 : (Hash(ka) == h ? Surum(ka) : Math.Max(Surum(ka), Surum(lo)) + 1);
                var yayinBilgi = new JObject { ["surum"] = surum, ["yayinlayan"] = Environment.UserName, ["makine"] = Environment.MachineName,
                    ["tarih"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"), ["hash"] = h };
                // The file is written only when the content differs, so unchanged items keep their
                // original publish info.
                if (ka == null || Hash(ka) != h)
                {
                    var copy = (JObject)lo.DeepClone();
                    copy["yayin"] = yayinBilgi;
                    SaveAt(root, it.Item1, it.Item2, copy);
                }
                else yayinBilgi = (JObject)ka["yayin"];
                // The local copy gets a clone of the publish info, so its yayin.hash marks this
                // content as unchanged in later Al and Liste checks.
                lo["yayin"] = yayinBilgi.DeepClone();
                Store.Save(it.Item1, it.Item2, lo);
                yayinlanan.Add(new JObject { ["tur"] = it.Item1, ["id"] = it.Item2, ["ad"] = lo["ad"], ["surum"] = surum });
            }
            Log.Write("Katalog.Yayinla " + kind + "/" + id + " -> " + yayinlanan.Count + " oge");
            return new JObject { ["katYayin"] = true, ["ok"] = true, ["ogeler"] = yayinlanan };
        }

        // ---------------- Al ----------------

        public static JObject Al(string kind, string id, bool overwrite)
        {
            string root = Root() ?? throw new Exception(L.T("Katalog klasörü tanımlı değil.", "No catalog folder is set."));
            // The closure is built from the catalog, so a dependency missing from the catalog
            // throws here.
            var close = Kapanis(kind, id, (s, i) => LoadAt(root, s, i));
            var cakisan = new JArray();
            foreach (var it in close)
            {
                JObject lo = LocalLoad(it.Item1, it.Item2);
                // An item not present locally cannot lose local changes.
                if (lo == null) continue;
                // An item counts as locally changed if it was never published or got, or if its
                // content no longer matches the hash recorded at that time.
                bool degisti = lo["yayin"] == null || Hash(lo) != (string)lo["yayin"]["hash"];
                JObject ka = LoadAt(root, it.Item1, it.Item2);
                // A local change is a conflict only when it also differs from the catalog content.
                if (degisti && Hash(lo) != Hash(ka)) cakisan.Add((string)lo["ad"]);
            }
            if (cakisan.Count > 0 && !overwrite)
                return new JObject { ["katAl"] = true, ["ok"] = false, ["needOverwrite"] = true, ["mevcut"] = cakisan,
                    ["error"] = L.T("Bu öğeler yerelde değiştirilmiş; katalog sürümü alınırsa değişiklikler kaybolur.", "These items were changed locally; getting the catalog version discards the changes.") };
            var alinan = new JArray();
            var gerekli = new JArray();
            foreach (var it in close)
            {
                JObject ka = LoadAt(root, it.Item1, it.Item2);
                var copy = (JObject)ka.DeepClone();
                // The catalog copy replaces the local one together with its yayin block, so the
                // item then reads as unchanged.
                Store.Save(it.Item1, it.Item2, copy);
                alinan.Add(new JObject { ["tur"] = it.Item1, ["id"] = it.Item2, ["ad"] = ka["ad"], ["surum"] = Surum(ka) });
                // Missing auth counts as "windows"; only profiles using SQL authentication can
                // need a password.
                if (it.Item1 == "profiller")
                {
                    // Sifre katalogla tasinmaz; SQL kimlik dogrulamali profilde
                    // yerel sifre yoksa kullanicidan istenir.
                    if (((string)ka["baglanti"]?["auth"] ?? "windows").ToLower() == "sql")
                    {
                        // The profile name goes into sifreGerekli when no credential is stored
                        // locally under its id.
                        if (string.IsNullOrEmpty(Cred.Read(it.Item2))) gerekli.Add((string)ka["ad"]);
                    }
                }
            }
            Log.Write("Katalog.Al " + kind + "/" + id + " -> " + alinan.Count + " oge");
            return new JObject { ["katAl"] = true, ["ok"] = true, ["ogeler"] = alinan, ["sifreGerekli"] = gerekli };
        }

        // ---------------- Liste ----------------

        public static JObject Liste()
        {
            JObject dur = Durum();
            var items = new JArray();
            string root = Root();
            // Listing happens only when the folder is readable; otherwise items stays empty.
            if (root != null && (bool)dur["erisim"])
                foreach (string sub in Subs)
                    if (Directory.Exists(Dir(root, sub)))
                        foreach (string f in Directory.GetFiles(Dir(root, sub), "*.json"))
                        {
                            JObject ka;
                            // Files that fail to parse are skipped without a message.
                            try { ka = JObject.Parse(File.ReadAllText(f, Encoding.UTF8)); } catch { continue; }
                            // The id comes from the content and falls back to the file name.
                            string id = (string)ka["id"] ?? Path.GetFileNameWithoutExtension(f);
                            JObject lo = LocalLoad(sub, id);
                            string durum;
                            // "yok" means the item is not held locally and "guncel" means the
                            // content is identical.
                            if (lo == null) durum = "yok";
                            else if (Hash(lo) == Hash(ka)) durum = "guncel";
                            else
                            {
                                bool degisti = lo["yayin"] == null || Hash(lo) != (string)lo["yayin"]["hash"];
                                // When content differs: a higher catalog version gives
                                // "yerelDegisti" if the local copy was edited, else "yeniSurum";
                                // otherwise "yerelYeni". For example, catalog 4 with unedited
                                // local 3 gives yeniSurum.
                                durum = Surum(ka) > Surum(lo) ? (degisti ? "yerelDegisti" : "yeniSurum") : "yerelYeni";
                            }
                            items.Add(new JObject { ["tur"] = sub, ["id"] = id, ["ad"] = ka["ad"], ["kategori"] = ka["kategori"],
                                ["surum"] = Surum(ka), ["yayinlayan"] = ka["yayin"]?["yayinlayan"], ["tarih"] = ka["yayin"]?["tarih"], ["durum"] = durum });
                        }
            // The result reuses the Durum object, so the caller receives the access flags and the
            // items together.
            dur["katList"] = true;
            dur["items"] = items;
            return dur;
        }

        // ---------------- Sil ----------------

        public static JObject Kaldir(string kind, string id)
        {
            string root = Root() ?? throw new Exception(L.T("Katalog klasörü tanımlı değil.", "No catalog folder is set."));
            string sub = SubOf(kind);
            string src = FilePath(root, sub, id);
            if (File.Exists(src))
            {
                // Each type has its own _trash folder.
                string trash = Path.Combine(root, sub, "_trash");
                Directory.CreateDirectory(trash);
                string dst = Path.Combine(trash, id + ".json");
                // Any earlier trashed copy is deleted first, because File.Move fails when the
                // target exists.
                if (File.Exists(dst)) File.Delete(dst);
                File.Move(src, dst);
            }
            return Liste();
        }
    }
}
