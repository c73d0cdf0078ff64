/*
 * Turns parameterised pack files (JSON) into concrete datasets, reports and dashboards, and stores
 * them. List and Load search the program's templates folder first and the user pack folder second.
 * Install loads a pack and hands it to Materialize, which validates the values through
 * ResolveParams and Normalize and then takes one of three paths: plain, company-picker or
 * consolidated. All three paths end in Build, which clones each item, prefixes its id and rewrites
 * its SQL through a supplied function. Install then checks for existing records, saves datasets
 * before reports and dashboards, and can probe each dataset with Check. LogoFirms and LogoPeriods
 * read the company and period lists that the pickers show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    /// <summary>
    /// Paketler — indirilebilir hazır çözümler. Bir paket; veri setleri, raporlar ve
    /// panolar içeren parametreli bir şablondur; alıcı parametreleri verip kurar.
    /// SQL'deki <c>{AD}</c> yer tutucuları, tipine göre doğrulanmış parametre
    /// değerleriyle değiştirilir.
    ///
    /// Paket dosyası formatı:
    /// {
    ///   "id": "havale", "ad": "Havale Raporu", "erp": "Logo",
    ///   "parametreler": [ { "ad":"FIRMA", "etiket":"Firma kodu",
    ///                       "tip":"logofirma", "varsayilan":"110" } ],
    ///   "veriSetleri": [ { "id":"ds_satilar",
    ///       "ad":"Havale — Satışlardan",
    ///       "kaynak":{"tip":"select","sql":"... PFICHE_{FIRMA}_01 ..."},
    ///       ... } ],
    ///   "raporlar":   [ { "id":"rp_satilar", "veriSetiId":"ds_satilar", ... } ],
    ///   "panolar":    [ { "id":"pano_havale", ... } ]
    /// }
    /// </summary>
    public static class Templates
    {
        /// <summary>
        /// The VERICEK_TEMPLATES environment variable overrides the folder. Otherwise the folder is
        /// "templates" next to the assembly file.
        /// </summary>
        public static string Dir()
        {
            string env = Environment.GetEnvironmentVariable("VERICEK_TEMPLATES");
            // An empty variable is treated as unset and falls through to the assembly folder.
            if (!string.IsNullOrEmpty(env)) return env;
            return Path.Combine(Path.GetDirectoryName(
                typeof(Templates).Assembly.Location), "templates");
        }

        /// <summary>
        /// Şablon klasörleri: önce programın kendi templates\ klasörü, sonra
        /// kullanıcının paket klasörü. Aynı kimlikte paket varsa ilk bulunan kullanılır.
        /// </summary>
        static IEnumerable<Tuple<string, bool>> Dirs()
        {
            // Order matters: the program folder comes first, so in both List and Load a pack id
            // found there hides the same id in the user folder. Item2 is true only for the user
            // folder.
            yield return Tuple.Create(Dir(), false);
            yield return Tuple.Create(Paketler.UserDir(), true);
        }

        /// <summary>Yerel kütüphane: şablon klasörlerindeki *.json özetleri. Kullanıcı
        /// paketleri (Paketler'den gelen) ayrı işaretlenir.</summary>
        public static JArray List()
        {
            JArray arr = new JArray();
            // Holds the ids already emitted across both folders; because Dirs yields the program
            // folder first, the first folder containing an id wins.
            HashSet<string> gorulenler = new HashSet<string>();
            foreach (Tuple<string, bool> klasor in Dirs())
            {
                if (!Directory.Exists(klasor.Item1)) continue;
                foreach (string f in Directory.GetFiles(klasor.Item1, "*.json"))
                {
                    try
                    {
                        JObject p = JObject.Parse(File.ReadAllText(f, Encoding.UTF8));
                        // A file without an "id" field is listed under its file name; for example,
                        // "havale.json" becomes "havale".
                        string pid = (string)p["id"] ?? Path.GetFileNameWithoutExtension(f);
                        // HashSet.Add returns false for an id that was already seen, so a later
                        // duplicate is skipped silently rather than reported.
                        if (!gorulenler.Add(pid)) continue;
                        // Only a summary is emitted: item arrays become counts, while parameter
                        // definitions are passed through so a form can be built. "baglanti" comes
                        // from the first dataset only and is null when the pack has no datasets.
                        arr.Add(new JObject {
                            ["id"]        = pid,
                            ["ad"]        = (string)p["ad"] ?? pid,
                            ["erp"]       = (string)p["erp"] ?? "",
                            ["aciklama"]  = (string)p["aciklama"] ?? "",
                            ["surum"]     = (string)p["surum"] ?? "",
                            ["kullanici"] = klasor.Item2,
                            ["parametreler"] = p["parametreler"] ?? new JArray(),
                            ["veriSet"]   = ((p["veriSetleri"] as JArray)?.Count ?? 0),
                            ["rapor"]     = ((p["raporlar"] as JArray)?.Count ?? 0),
                            ["pano"]      = ((p["panolar"] as JArray)?.Count ?? 0),
                            ["baglanti"]  = (p["veriSetleri"] as JArray)?.Count > 0
                                            ? p["veriSetleri"][0]["baglanti"] : null
                        });
                    }
                    catch (Exception ex) { Log.Ex("Templates.List " + f, ex); }
                }
            }
            return arr;
        }

        /// <summary>
        /// For each folder in Dirs order, the exact file name derived from the id is tried first,
        /// then every JSON file in that folder is scanned by content. So a content match in the
        /// program folder beats a file-name match in the user folder. The id must not be null,
        /// because Safe calls Replace on it.
        /// </summary>
        public static JObject Load(string id)
        {
            foreach (Tuple<string, bool> klasor in Dirs())
            {
                if (!Directory.Exists(klasor.Item1)) continue;
                // Safe turns directory separators and other invalid file-name characters into '_',
                // so the file-name probe stays a plain name inside the folder.
                string dosya = Path.Combine(klasor.Item1, Safe(id) + ".json");
                if (File.Exists(dosya))
                    return JObject.Parse(File.ReadAllText(dosya, Encoding.UTF8));
                // Dosya adı id'den farklı olabilir — içerikten dene.
                foreach (string g in Directory.GetFiles(klasor.Item1, "*.json"))
                {
                    // As in List, an invalid JSON file is logged and skipped.
                    JObject p;
                    try { p = JObject.Parse(File.ReadAllText(g, Encoding.UTF8)); }
                    catch (Exception ex) { Log.Ex("Templates.Load " + g, ex); continue; }
                    // The content match is an ordinal, case-sensitive comparison of the "id" field
                    // with the requested id.
                    if ((string)p["id"] == id) return p;
                }
            }
            // Reached only when no folder holds a matching file name or content id.
            throw new Exception(L.T("şablon bulunamadı: ", "template not found: ") + id);
        }

        /// <summary>Parametre değerini tipe göre doğrula/normalleştir. Kurala uymazsa
        /// hata — SQL'e tırnak/boşluk gibi şey geçirmeyiz.</summary>
        public static string Normalize(JToken def, string value)
        {
            string ad = (string)def["ad"];
            // A missing "tip" defaults to "kod", which matches no case below and so gets the
            // letters, digits and underscore rule.
            string tip = ((string)def["tip"] ?? "kod").ToLowerInvariant();
            string v = (value ?? "").Trim();
            // An empty or whitespace-only value falls back to the trimmed "varsayilan". If that is
            // empty too, the error names the "etiket", or the "ad" when there is no label.
            if (v.Length == 0)
            {
                v = ((string)def["varsayilan"] ?? "").Trim();
                if (v.Length == 0)
                    throw new Exception("'" + (string)(def["etiket"] ?? ad) + L.T("' gerekli.", "' is required."));
            }
            switch (tip)
            {
                case "logofirma":
                    // From one to four ASCII digits are accepted, so int.Parse cannot overflow.
                    // For example, "12345", "-1" and "1a" are rejected.
                    if (!Regex.IsMatch(v, "^[0-9]{1,4}$"))
                        throw new Exception(L.T("Firma no yalnız rakam olmalı (örn. 1 ya da 001).",
                                                "Company no must be digits only (e.g. 1 or 001)."));
                    // The value is padded to at least three digits: "1" gives "001" and "0110"
                    // gives "110". "1234" stays "1234" because the format only pads.
                    return int.Parse(v).ToString("000");   // firma no: en az 3 hane
                case "logodonem":
                    // One or two digits are accepted; "123" is rejected.
                    if (!Regex.IsMatch(v, "^[0-9]{1,2}$"))
                        throw new Exception(L.T("Dönem no 1-2 haneli rakam olmalı (örn. 1 ya da 01).",
                                                "Period no must be 1-2 digits (e.g. 1 or 01)."));
                    // "1" gives "01" and "00" stays "00". There is no range check, so "0" is
                    // accepted.
                    return int.Parse(v).ToString("00");     // dönem no: 2 hane
                default:   // metin: harf rakam alt çizgi
                    // Any other tip lands here: from 1 to 64 ASCII letters, digits or underscores.
                    // The value is returned unchanged, so case is kept.
                    if (!Regex.IsMatch(v, "^[A-Za-z0-9_]{1,64}$"))
                        throw new Exception("'" + ad + L.T("' yalnız harf, rakam ve _ içerebilir.",
                                                           "' may contain only letters, digits and _."));
                    return v;
            }
        }

        /// <summary>
        /// Builds a name-to-normalized-value map for every declared parameter. Any invalid value
        /// throws here, before anything is built or saved. Values are read from the values object
        /// by the exact parameter name; a missing entry, or a null values object, uses the default.
        /// </summary>
        public static Dictionary<string, string> ResolveParams(JObject tpl, JObject values)
        {
            // Keys compare case-insensitively, so "{firma}" in SQL resolves the same as "{FIRMA}"
            // during substitution.
            Dictionary<string, string> map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            JArray ps = tpl["parametreler"] as JArray;
            if (ps != null)
                foreach (JToken d in ps)
                {
                    string ad = (string)d["ad"];
                    // If two parameters share a name, the later definition overwrites the earlier
                    // one in the map.
                    map[ad] = Normalize(d, (string)values?[ad]);
                }
            // A pack with no "parametreler" array yields an empty map, and Substitute then throws
            // on any placeholder.
            return map;
        }

        /// <summary>SQL üzerinde {AD} yer tutucularını çözülmüş değerlerle değiştirir.
        /// Tanımsız yer tutucu = paket dosyasının bozuk olması; sessizce geçmeyiz.</summary>
        public static string Substitute(string s, Dictionary<string, string> map)
        {
            // A null or empty string is returned unchanged rather than scanned.
            if (string.IsNullOrEmpty(s)) return s;
            // A placeholder must start with a letter or an underscore, so "{0}" and "{ A }" are
            // left as text. Replacement is a single pass: "PFICHE_{FIRMA}_01" with FIRMA=110 gives
            // "PFICHE_110_01", and an inserted value is never rescanned.
            return Regex.Replace(s, @"\{([A-Za-z_][A-Za-z0-9_]*)\}", m =>
            {
                string val;
                if (map.TryGetValue(m.Groups[1].Value, out val)) return val;
                // Any placeholder that is not in the map throws, so unresolved text never reaches
                // a saved query.
                throw new Exception(L.T("tanımsız şablon parametresi: ", "undefined template parameter: ") + m.Value);
            });
        }

        /// <summary>Parametre değerlerinden "001-01" gibi bir ön ek: kurulan
        /// kayıtların kimlik/ad ekidir — aynı firma/dönemin iki kez seçilmesini
        /// de yakalar.</summary>
        public static string Prefix(JObject tpl, Dictionary<string, string> map)
        {
            // Joins the normalized values in declaration order; for example, FIRMA=1 and DONEM=1
            // give "001-01". Every declared parameter must already be in the map, or the indexer
            // throws.
            List<string> parts = new List<string>();
            JArray ps = tpl["parametreler"] as JArray;
            if (ps != null)
                foreach (JToken d in ps) parts.Add(map[(string)d["ad"]]);
            // A pack without parameters gives "", which leaves ids and names unprefixed.
            return parts.Count > 0 ? string.Join("-", parts) : "";
        }

        /// <summary>Şablonu, verilen parametre değerlerine göre somut bir paket
        /// nesnesine dönüştürür. values: {"FIRMA":"110","DONEM":"01",...} —
        /// {"konsolide":[{...},{...}]} varsa KONSOLİDASYON: her firma/dönem
        /// örneklemesinin sorgusu UNION ALL ile tek veri setinde birleşir (her
        /// satıra hangi firmadan geldiği eklenir).
        /// {"baglam":true} varsa firma/dönem seçicili (bağlamlı) kurulum.
        /// Kimlikler şablon kimliği ve parametre ön ekiyle çevrilir (örn.
        /// "havale-001-01-ds_satilar"); raporların veriSetiId'si ve pano
        /// döşemelerinin raporId'si buna göre güncellenir.</summary>
        public static JObject Materialize(JObject tpl, JObject baglanti, JObject values)
        {
            // Consolidation takes precedence over both other paths. An empty "konsolide" array
            // falls through to the normal install.
            JArray donemler = values?["konsolide"] as JArray;
            if (donemler != null && donemler.Count > 0)
                return MaterializeKonsolide(tpl, baglanti, donemler);
            // Parameters are resolved even on the picker path, so every value, defaults included,
            // is validated first.
            var map = ResolveParams(tpl, values);
            // Only a JSON boolean true selects the picker path; a missing or false value does not.
            bool baglam = (bool?)values?["baglam"] == true;
            string pre = Prefix(tpl, map);
            // For example, with pack "havale" and prefix "001-01", idPre is "havale-001-01-" and
            // adSuf is " (001/01)".
            string idPre = pre.Length > 0 ? (string)tpl["id"] + "-" + pre + "-" : "";
            string adSuf = pre.Length > 0 ? " (" + pre.Replace("-", "/") + ")" : "";
            // The picker path computes its own prefix and suffix; the two values above are not
            // passed to it.
            if (baglam)
                return MaterializeBaglamli(tpl, baglanti, map);
            // Plain install: placeholders take the resolved values, the map is recorded as
            // parameter metadata, and no logo data is attached.
            return Build(tpl, baglanti, idPre, adSuf,
                         s => Substitute(s, map), JObject.FromObject(map), false);
        }

        /// <summary>Firma/dönem seçicili (bağlamlı) kurulum: firma/dönem parametreleri
        /// {FIRMA}/{DONEM} etiketi olarak kalır, id/ad bunlarla sabitlenmez; kurulumda
        /// seçilen firma/dönem kaynağın logo bilgisine yazılır.</summary>
        private static JObject MaterializeBaglamli(JObject tpl, JObject baglanti,
                                                   Dictionary<string, string> map)
        {
            // A company parameter (tip "logofirma") is required. A period parameter (tip
            // "logodonem") is optional, and only the first of each is used.
            List<JToken> ps = (tpl["parametreler"] as JArray ?? new JArray()).ToList();
            JToken fdef = ps.FirstOrDefault(d => Tip(d) == "logofirma")
                ?? throw new Exception(L.T("bu paket firma seçicili kurulamaz (firma parametresi yok)",
                                           "this pack cannot be installed with the company picker (no company parameter)"));
            JToken ddef = ps.FirstOrDefault(d => Tip(d) == "logodonem");
            // This copies the map but swaps the company value for the literal "{FIRMA}". Because
            // Substitute does not rescan, the saved SQL keeps "{FIRMA}" (and "{DONEM}") as labels
            // instead of a fixed number.
            Dictionary<string, string> sub = new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase)
                { [(string)fdef["ad"]] = "{FIRMA}" };
            if (ddef != null) sub[(string)ddef["ad"]] = "{DONEM}";
            // The values of the remaining parameters, in declaration order, form the prefix.
            // Tokens are compared by reference to exclude the company and period definitions.
            List<string> kalan = ps.Where(d => d != fdef && d != ddef)
                                   .Select(d => map[(string)d["ad"]]).ToList();
            // The prefix leaves out the chosen company, so with no other parameters the ids are
            // just "havale-…". Installing again for another company produces the same ids, which
            // Install reports as existing records.
            string idPre = (string)tpl["id"] + "-" + (kalan.Count > 0 ? string.Join("-", kalan) + "-" : "");
            string adSuf = kalan.Count > 0 ? " (" + string.Join("/", kalan) + ")" : "";
            // The chosen company and period in normalized form, for example
            // {"firma":"001","donem":"01"}. Build writes this onto sources that
            // LogoBaglam.Baglamli accepts.
            JObject meta = new JObject { ["firma"] = map[(string)fdef["ad"]] };
            if (ddef != null) meta["donem"] = map[(string)ddef["ad"]];
            return Build(tpl, baglanti, idPre, adSuf, s => Substitute(s, sub),
                         JObject.FromObject(map), false, meta);
        }

        /// <summary>Konsolidasyon (çok firmalı): listedeki her firma/dönem
        /// örneklemesinin sorgusu UNION ALL ile tek veri setinde birleştirilir.
        /// Her satıra Firma sütunu eklenir; Firma boyut, filtre ve canlı panoda
        /// dilimleyici olur.</summary>
        private static JObject MaterializeKonsolide(JObject tpl, JObject baglanti, JArray firms)
        {
            // A company parameter is required so that each branch can be labelled with its company
            // number.
            JToken fdef = (tpl["parametreler"] as JArray ?? new JArray())
                .FirstOrDefault(d => ((string)d["tip"] ?? "").ToLowerInvariant() == "logofirma")
                ?? throw new Exception(L.T("bu paket çok firmalı kurulamaz (firma parametresi yok)",
                                           "this pack cannot be installed for multiple companies (no company parameter)"));
            // A list with only one entry is rejected: consolidation needs at least two companies.
            if (firms.Count < 2)
                throw new Exception(L.T("konsolidasyon için en az iki firma seçin",
                                        "select at least two companies to consolidate"));
            List<Tuple<Dictionary<string, string>, string>> maps =
                new List<Tuple<Dictionary<string, string>, string>>();
            HashSet<string> gorulen = new HashSet<string>();
            foreach (JObject fd in firms)
            {
                // Each entry is resolved separately, so a parameter missing from an entry takes
                // its default.
                Dictionary<string, string> m = ResolveParams(tpl, fd);
                // Duplicates are detected after normalization, so entries "1" and "001" for the
                // same period collide as "001-01".
                if (!gorulen.Add(Prefix(tpl, m)))
                    throw new Exception(L.T("aynı firma/dönem iki kez seçildi: ",
                                            "the same company/period was selected twice: ") + Prefix(tpl, m));
                string nr = m[(string)fdef["ad"]];
                string nm = ((string)fd["AD"] ?? "").Trim();
                // The branch label is "001 · Name" when the entry has a non-empty "AD", and "001"
                // otherwise.
                maps.Add(Tuple.Create(m, nm.Length > 0 ? nr + " · " + nm : nr));
            }
            // For example, "havale-k-001-01_002-01-". Entry order is part of the id, so the same
            // companies in another order install as different records.
            string idPre = (string)tpl["id"] + "-k-" + string.Join("_",
                maps.Select(m => Prefix(tpl, m.Item1))) + "-";
            string adSuf = L.T(" (Konsolide: ", " (Consolidated: ") +
                string.Join(" + ", maps.Select(m => Prefix(tpl, m.Item1).Replace("-", "/"))) + ")";
            // Each branch becomes SELECT N'label' AS Firma, _f.* FROM (query) AS _f, and the
            // branches are joined with UNION ALL. Single quotes in the label are doubled to keep
            // the literal intact. All branches come from the same template query, so their column
            // lists line up.
            Func<string, string> sqlOf = s => string.Join(" UNION ALL ", maps.Select(m =>
                "SELECT N'" + m.Item2.Replace("'", "''") + "' AS Firma, _f.* FROM (" +
                Substitute(s, m.Item1) + ") AS _f"));
            // The metadata records one resolved map per entry, in entry order.
            JArray paramMeta = new JArray(maps.Select(m => JObject.FromObject(m.Item1)));
            return Build(tpl, baglanti, idPre, adSuf, sqlOf, paramMeta, true);
        }

        /// <summary>
        /// Works on deep clones, so the loaded template is not changed. Datasets are built first,
        /// filling vsMap; reports are built next and look up vsMap while filling rMap; dashboard
        /// tiles then look up rMap. This order is required. The returned "onek" is the id prefix,
        /// which is "" only on the plain path without parameters.
        /// </summary>
        private static JObject Build(JObject tpl, JObject baglanti,
                                     string idPre, string adSuf,
                                     Func<string, string> sqlOf, JToken paramMeta, bool konsolide,
                                     JObject logo = null)
        {
            var vsMap = new Dictionary<string, string>();
            var rMap  = new Dictionary<string, string>();
            JArray wset = new JArray(), wrap = new JArray(), wpano = new JArray();
            foreach (JToken o in tpl["veriSetleri"] as JArray ?? new JArray())
            {
                JObject vs = (JObject)((JObject)o).DeepClone();
                string vsid = (string)vs["id"];
                string nid = idPre + vsid;
                // Keyed by the pack's own dataset id. A duplicate id in the pack overwrites the
                // earlier entry, and both datasets are emitted under the same new id.
                vsMap[vsid] = nid;
                vs["id"] = nid; vs["ad"] = (string)vs["ad"] + adSuf;
                // Seçilen bağlantının alanları paketteki bağlantının üzerine yazılır;
                // şifre pakete yazılmaz.
                if (baglanti != null)
                {
                    // The chosen connection's fields overwrite the pack's fields of the same name.
                    // Fields that only the pack has are kept, and "sifre" is never copied.
                    JObject vb = vs["baglanti"] as JObject ?? new JObject();
                    foreach (JProperty p in baglanti.Properties())
                        if (p.Name != "sifre") vb[p.Name] = p.Value;
                    vs["baglanti"] = vb;
                }
                if (vs["kaynak"] is JObject ks)
                {
                    if (konsolide)
                    {
                        // Konsolide veri seti: görünüm kaynağı düz SQL'e çevrilir,
                        // ardından örneklemeler UNION ALL ile birleşir.
                        if (((string)ks["tip"] ?? "view").ToLower() != "select")
                        {
                            // A source that is not a select (a missing tip counts as "view")
                            // becomes "SELECT * FROM <ad>", and "ad" is removed. This gives sqlOf
                            // one SQL text to wrap; for example, view V_X becomes "SELECT * FROM
                            // V_X".
                            ks["sql"] = "SELECT * FROM " + (string)ks["ad"];
                            ks["tip"] = "select"; ks.Remove("ad");
                        }
                    }
                    // Both the SQL and the view name go through the path's rewrite function, so
                    // placeholders in either are resolved or relabelled.
                    if (ks["sql"] != null) ks["sql"] = sqlOf((string)ks["sql"]);
                    if (ks["ad"] != null) ks["ad"] = sqlOf((string)ks["ad"]);
                    // Bağlamlı kurulumda seçilen firma/dönem kaynağa yazılır.
                    if (logo != null && LogoBaglam.Baglamli(ks))
                        ks["logo"] = logo.DeepClone();
                }
                // The added Firma column becomes the first dimension, and a set filter on Firma is
                // inserted before any existing filters.
                if (konsolide)
                {
                    JObject kl = vs["kolonlar"] as JObject ?? new JObject();
                    JArray bos = kl["boyutlar"] as JArray ?? new JArray();
                    bos.Insert(0, "Firma"); kl["boyutlar"] = bos;
                    vs["kolonlar"] = kl;
                    JArray fl = Sql.NormalizeFiltreler(vs["filtreler"]);
                    fl.Insert(0, new JObject { ["tip"] = "set", ["etiket"] = L.T("Firma", "Company"), ["kolon"] = "Firma" });
                    vs["filtreler"] = fl;
                }
                // Kaynak şablon bilgisi: hangi paketten, hangi sürüm ve
                // parametrelerle kurulduğu.
                vs["sablon"] = new JObject { ["id"] = tpl["id"], ["surum"] = tpl["surum"],
                    ["parametreler"] = paramMeta, ["konsolide"] = konsolide };
                // The marker is set only on picker installs, which are the only ones that pass
                // logo data.
                if (logo != null) ((JObject)vs["sablon"])["baglamli"] = true;
                wset.Add(vs);
            }
            foreach (JToken o in tpl["raporlar"] as JArray ?? new JArray())
            {
                JObject r = (JObject)((JObject)o).DeepClone();
                string rid = (string)r["id"];
                string nid = idPre + rid;
                rMap[rid] = nid;
                r["id"] = nid; r["ad"] = (string)r["ad"] + adSuf;
                string vsid = (string)r["veriSetiId"];
                // A report must point at a dataset from the same pack. A missing veriSetiId is
                // looked up as "", which matches only a dataset whose id is empty.
                string id2; if (!vsMap.TryGetValue(vsid ?? "", out id2))
                    throw new Exception(L.T("rapor '", "report '") + rid + L.T("' paket dışı veri setine bağlı: ", "' is linked to a dataset outside the pack: ") + vsid);
                r["veriSetiId"] = id2;
                // Filtre yoksa boş koşul listesiyle verilir.
                if (r["filtre"] as JObject == null || ((JObject)r["filtre"])["kosullar"] == null)
                    r["filtre"] = JObject.FromObject(new { kosullar = new JArray() });
                // Reports without a filter object, or without a "kosullar" list, were given an
                // empty condition list above, so every saved report has one.
                wrap.Add(r);
            }
            foreach (JToken o in tpl["panolar"] as JArray ?? new JArray())
            {
                JObject p = (JObject)((JObject)o).DeepClone();
                // The dashboard id is prefixed but not put in a map, since nothing in the pack
                // refers to dashboards.
                p["id"] = idPre + (string)p["id"]; p["ad"] = (string)p["ad"] + adSuf;
                foreach (JToken c in p["dosemeler"] as JArray ?? new JArray())
                {
                    string rd = (string)c["raporId"], id2;
                    // Every tile must point at a report from the same pack; a tile outside the
                    // pack stops the whole build.
                    if (!rMap.TryGetValue(rd ?? "", out id2))
                        throw new Exception(L.T("pano döşemesi paket dışı rapora bağlı: ", "dashboard tile is linked to a report outside the pack: ") + rd);
                    c["raporId"] = id2;
                }
                // Konsolide canlı panoda "Firma" dilimleyicisi yoksa başa eklenir.
                if (konsolide && Dashboard.IsLive(p))
                {
                    JArray dl = p["dilimleyiciler"] as JArray ?? new JArray();
                    // "Firma" is added as the first slicer only when no slicer named "Firma"
                    // exists yet.
                    if (!dl.Any(x => (string)x == "Firma")) dl.Insert(0, "Firma");
                    p["dilimleyiciler"] = dl;
                }
                wpano.Add(p);
            }
            return new JObject { ["veriSetleri"] = wset, ["raporlar"] = wrap,
                                 ["panolar"] = wpano, ["onek"] = idPre };
        }

        /// <summary>Kurulumu uygular: çakışan kayıt varsa overwrite olmadan kurmaz.
        /// SQL kimlik doğrulamalı bağlantının şifresi Cred'e yazılır (pakette
        /// tutulmaz); validate ise her veri setinin sorgusu denenir.</summary>
        public static JObject Install(string id, JObject baglanti, string sifre,
                                      JObject values, bool validate = true,
                                      bool overwrite = false)
        {
            // Loading and materializing come first, so parameter and link errors throw before
            // anything is written.
            JObject tpl = Load(id);
            JObject pkt = Materialize(tpl, baglanti, values);

            // All conflicts are checked before the first Store.Save, so an install that needs
            // confirmation writes nothing. Datasets are checked in the "profiller" collection.
            if (!overwrite)
            {
                JArray mev = new JArray();
                var sablonlar = new[] { Tuple.Create("veriSetleri", "profiller"),
                                        Tuple.Create("raporlar", "raporlar"),
                                        Tuple.Create("panolar", "panolar") };
                foreach (var t in sablonlar)
                    foreach (JObject o in (JArray)pkt[t.Item1])
                        if (Store.Exists(t.Item2, (string)o["id"])) mev.Add((string)o["ad"]);
                // The response has ok false and needOverwrite true, plus the clashing names. Its
                // message differs for picker installs, where the same ids recur for every company.
                if (mev.Count > 0)
                    return new JObject { ["installed"] = true, ["ok"] = false, ["needOverwrite"] = true,
                        ["mevcut"] = mev, ["error"] = (bool?)values?["baglam"] == true
                            ? L.T("Bu paket firma seçicili olarak zaten kurulu (", "This pack is already installed with the company picker (") + mev.Count + L.T(" kayıt). Firmayı değiştirmek için panelin üstündeki seçiciyi kullanın; üzerine yazmak için onaylayın.", " items). Use the picker at the top of the panel to change company; confirm to overwrite.")
                            : L.T("Bu paket seçilen firma/dönem için zaten kurulu (", "This pack is already installed for the selected company/period (") + mev.Count + L.T(" kayıt). Üzerine yazmak için onaylayın.", " items). Confirm to overwrite.") };
            }

            JArray kontroller = new JArray();
            foreach (JObject ds in (JArray)pkt["veriSetleri"])
            {
                string dsid = (string)ds["id"];
                JObject bg = ds["baglanti"] as JObject;
                // The password is stored only for "sql" auth (in any case; a missing auth counts
                // as "windows") and only when one was given. It is keyed by the dataset id
                // together with the connection's "kullanici".
                if (bg != null && ((string)bg["auth"] ?? "windows").ToLower() == "sql"
                    && !string.IsNullOrEmpty(sifre))
                {
                    Cred.Write(dsid, (string)bg["kullanici"], sifre);
                }
                // Each dataset is saved before it is checked, and Check does not throw, so a
                // failed query is reported in "kontroller" with ok false without stopping the
                // install.
                Store.Save("profiller", dsid, ds);
                if (validate) kontroller.Add(Check(ds));
            }
            // Reports and dashboards are saved after all datasets, and ids in the same collection
            // are overwritten.
            foreach (JObject r in (JArray)pkt["raporlar"]) Store.Save("raporlar", (string)r["id"], r);
            foreach (JObject p in (JArray)pkt["panolar"])  Store.Save("panolar", (string)p["id"], p);
            // On picker installs, the company and period from the first dataset that has logo data
            // are handed to LogoBaglam.SonSecimYaz. If no source received logo data, nothing is
            // written.
            if ((bool?)values?["baglam"] == true)
            {
                JToken lg = ((JArray)pkt["veriSetleri"])
                    .FirstOrDefault(d => d["kaynak"]?["logo"] != null)?["kaynak"]?["logo"];
                if (lg != null) LogoBaglam.SonSecimYaz(LogoBaglam.Yeni(
                    (string)lg["firma"], (string)lg["donem"]));
            }
            Log.Write("Templates.Install " + id + " onek=" + (string)pkt["onek"]);
            // The counts are of items written; "kontroller" stays empty when validation is off.
            return new JObject { ["installed"] = true, ["ok"] = true, ["id"] = id, ["ad"] = (string)tpl["ad"],
                ["veriSeti"] = ((JArray)pkt["veriSetleri"]).Count,
                ["rapor"] = ((JArray)pkt["raporlar"]).Count,
                ["pano"] = ((JArray)pkt["panolar"]).Count,
                ["kontroller"] = kontroller };
        }

        /// <summary>Bir veri seti sorgusunu canlı dener: önizleme sorgusunu yalnız
        /// şema olarak çalıştırır — alıcı yanlış firma numarasını hemen görür
        /// (eşleşen tablo yoksa sunucu kendi hatasını verir).</summary>
        public static JObject Check(JObject ds)
        {
            try
            {
                // The preview SQL is built with a row count of 1 from the source that
                // LogoBaglam.Kaynak returns. Errors from building the SQL, connecting or running
                // the query all end in the catch below.
                string sql = Sql.PreviewSql(LogoBaglam.Kaynak(ds, false), 1);
                // The dataset id is passed as the credential key, the same key Install uses with
                // Cred.Write, with no password given directly.
                using (System.Data.SqlClient.SqlConnection c = new System.Data.SqlClient.SqlConnection(
                    Conn.SqlClientCs((JObject)ds["baglanti"], (string)ds["id"], null)))
                {
                    c.Open();
                    using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(sql, c))
                    {
                        // A slow server gets 60 seconds before the check fails.
                        cmd.CommandTimeout = 60;
                        // SchemaOnly asks the server for column metadata only, so an unknown table
                        // raises the server's error without reading rows. The empty block just
                        // opens and closes the reader.
                        using (System.Data.SqlClient.SqlDataReader rd = cmd.ExecuteReader(System.Data.CommandBehavior.SchemaOnly)) { }
                    }
                }
                return new JObject { ["ad"] = ds["ad"], ["ok"] = true };
            }
            catch (Exception ex)
            {
                // The check never throws; the error message is returned with ok false under the
                // dataset name.
                return new JObject { ["ad"] = ds["ad"], ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>Seçici kaynağı: firmalar, NR sırasıyla.</summary>
        public static JArray LogoFirms(JObject baglanti, string sifre, string credId = "_tpl")
        {
            // The password is given directly, and credId defaults to "_tpl" rather than a dataset
            // id. NR is converted to int, and a null NAME becomes "".
            JArray arr = new JArray();
            using (System.Data.SqlClient.SqlConnection c = new System.Data.SqlClient.SqlConnection(
                Conn.SqlClientCs(baglanti, credId, sifre)))
            {
                c.Open();
                using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(
                    "SELECT NR, NAME FROM L_CAPIFIRM ORDER BY NR", c))
                using (System.Data.SqlClient.SqlDataReader rd = cmd.ExecuteReader())
                    while (rd.Read()) arr.Add(new JObject {
                        ["nr"] = Convert.ToInt32(rd.GetValue(0)),
                        ["ad"] = rd.IsDBNull(1) ? "" : rd.GetString(1) });
            }
            return arr;
        }

        /// <summary>Seçici kaynağı: firmanın dönemleri; aktif işareti
        /// L_CAPIPERIOD'un ACTIVE alanından gelir.</summary>
        public static JArray LogoPeriods(JObject baglanti, string sifre, int firma, string credId = "_tpl")
        {
            // The company number is sent as parameter @f, not spliced into the SQL.
            JArray arr = new JArray();
            using (System.Data.SqlClient.SqlConnection c = new System.Data.SqlClient.SqlConnection(
                Conn.SqlClientCs(baglanti, credId, sifre)))
            {
                c.Open();
                using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(
                    "SELECT NR, BEGDATE, ENDDATE, ACTIVE FROM L_CAPIPERIOD WHERE FIRMNR=@f ORDER BY NR", c))
                {
                    cmd.Parameters.AddWithValue("@f", firma);
                    using (System.Data.SqlClient.SqlDataReader rd = cmd.ExecuteReader())
                        while (rd.Read())
                            arr.Add(new JObject {
                                ["nr"] = Convert.ToInt32(rd.GetValue(0)),
                                ["bas"] = rd.IsDBNull(1) ? (string)null : rd.GetDateTime(1).ToString("yyyy-MM-dd"),
                                ["bit"] = rd.IsDBNull(2) ? (string)null : rd.GetDateTime(2).ToString("yyyy-MM-dd"),
                                ["aktif"] = !rd.IsDBNull(3) && Convert.ToInt32(rd.GetValue(3)) == 1 });
                }
            }
            return arr;
        }

        static string Safe(string s)
        {
            // For example, "a/b" becomes "a_b" wherever '/' is invalid in file names.
            foreach (char ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '_');
            return s;
        }

        internal static string Tip(JToken d)
        {
            // A missing tip yields "", unlike Normalize, which defaults to "kod". Only an explicit
            // "logofirma" or "logodonem" matches in the picker path.
            return ((string)d["tip"] ?? "").ToLowerInvariant();
        }
    }
}
