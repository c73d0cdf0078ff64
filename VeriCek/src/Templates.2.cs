/*
 * Turns JSON template packs into concrete datasets, reports and dashboards for one installation.
 * List and Load read packs from the folder Dir returns. ResolveParams and Normalize validate the
 * pack's declared parameters, Substitute fills {name} placeholders, and Prefix builds the text
 * that makes ids unique. Materialize picks single or consolidated mode, and Build clones each
 * section in order: datasets first, then the reports that point at them, then the dashboards that
 * point at reports. Install saves the result and can test each dataset against SQL Server, while
 * LogoFirms and LogoPeriods read the lists the wizard offers.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    /// <summary>
    /// Şablon paketleri — çok kuruluma dağıtım birimi. Paket kendi veri setlerini, raporlarını ve panolarını içerir.
    /// </summary>
    public static class Templates
    {
        // --- Depo ------------------------------------------------------

        public static string Dir()
        {
            // A non-empty environment variable overrides the default templates folder next to the
            // running assembly.
            var env = Environment.GetEnvironmentVariable("VERICEK_TEMPLATES");
            if (!String.IsNullOrEmpty(env)) return env;
            return Path.Combine(Path.GetDirectoryName(typeof(Templates).Assembly.Location), "templates");
        }

        public static JArray List()
        {
            var arr = new JArray();
            string dir = Dir();
            // A missing folder gives an empty list, not an error.
            if (!Directory.Exists(dir)) return arr;
            foreach (string f in Directory.GetFiles(dir, "*.json"))
            {
                // Each file is parsed on its own, so a malformed file is logged and skipped
                // without hiding the others.
                try
                {
                    var t = JObject.Parse(File.ReadAllText(f, Encoding.UTF8));
                    // A pack without an id is listed under its file name, so x.json lists as x.
                    string id = (string)t["id"] ?? Path.GetFileNameWithoutExtension(f);
                    // Only a summary is listed: section counts, plus the connection of the first
                    // dataset, or null when there are no datasets.
                    arr.Add(new JObject { ["id"] = id, ["ad"] = (string)t["ad"] ?? id, ["erp"] = (string)t["erp"] ?? "",
                                          ["aciklama"] = (string)t["aciklama"] ?? "", ["parametreler"] = t["parametreler"] ?? new JArray(),
                                          ["veriSeti"] = (t["veriSetleri"] as JArray)?.Count ?? 0,
                                          ["rapor"] = (t["raporlar"] as JArray)?.Count ?? 0,
                                          ["pano"] = (t["panolar"] as JArray)?.Count ?? 0,
                                          ["baglanti"] = (t["veriSetleri"] as JArray)?.Count > 0 ? t["veriSetleri"][0]["baglanti"] : null });
                }
                catch (Exception ex) { Log.Ex("Templates.List " + f, ex); }
            }
            return arr;
        }

        public static JObject Load(string id)
        {
            string dir = Dir();
            // Safe replaces characters that are invalid in file names, so this fast path only hits
            // when the file is named after the id.
            string path = Path.Combine(dir, Safe(id) + ".json");
            if (File.Exists(path)) return JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
            // dosya adı id ile aynı olmayabilir — içerikten ara
            foreach (string f in Directory.GetFiles(dir, "*.json"))
            {
                JObject t;
                // Unreadable files are logged and skipped during the search by content.
                try { t = JObject.Parse(File.ReadAllText(f, Encoding.UTF8)); }
                catch (Exception ex) { Log.Ex("Templates.Load " + f, ex); continue; }
                // The first file, in the order Directory.GetFiles returns, whose id matches is
                // used.
                if ((string)t["id"] == id) return t;
            }
            throw new Exception(L.T("şablon bulunamadı: ", "template not found: ") + id);
        }

        // --- Parametre çözümü ------------------------------------------

        public static string Normalize(JToken def, string value)
        {
            string ad = (string)def["ad"];
            // A parameter without a tip is treated as kod, and the type is compared without regard
            // to case.
            string tip = ((string)def["tip"] ?? "kod").ToLowerInvariant();
            string v = (value ?? "").Trim();
            // An empty or blank value falls back to varsayilan. If that is empty too, the error
            // names the etiket, or the ad when there is no etiket.
            if (v.Length == 0) v = ((string)def["varsayilan"] ?? "").Trim();
            if (v.Length == 0) throw new Exception("'" + (string)(def["etiket"] ?? ad) + L.T("' gerekli.", "' is required."));
            switch (tip)
            {
                case "logofirma":
                    // Up to four digits are accepted and padded to at least three, so 1 and 0001
                    // both become 001, while 1234 stays 1234.
                    if (!Regex.IsMatch(v, @"^[0-9]{1,4}$")) throw new Exception(L.T("Firma no yalnız rakam olmalı (örn. 1 ya da 001).", "Company no must be digits only (e.g. 1 or 001)."));
                    return int.Parse(v).ToString("000");
                case "logodonem":
                    // Period numbers are padded to two digits, so 1 and 01 both become 01.
                    if (!Regex.IsMatch(v, @"^[0-9]{1,2}$")) throw new Exception(L.T("Dönem no 1-2 haneli rakam olmalı (örn. 1 ya da 01).", "Period no must be 1-2 digits (e.g. 1 or 01)."));
                    return int.Parse(v).ToString("00");
                default: // kod
                    // Other types allow only 1 to 64 letters, digits or underscores, so values
                    // pasted into SQL text and ids hold no other characters.
                    if (!Regex.IsMatch(v, @"^[A-Za-z0-9_]{1,64}$")) throw new Exception("'" + ad + L.T("' yalnız harf, rakam ve _ içerebilir.", "' may contain only letters, digits and _."));
                    return v;
            }
        }

        public static Dictionary<string, string> ResolveParams(JObject tpl, JObject values)
        {
            // Keys are case-insensitive, so {FIRMA} and {firma} resolve to the same value.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            JArray ps = tpl["parametreler"] as JArray;
            if (ps != null) foreach (JToken d in ps)
            {
                string ad = (string)d["ad"];
                // A null values object or a missing key gives null, which Normalize replaces with
                // the default. If two definitions share an ad, the later one wins.
                map[ad] = Normalize(d, (string)values?[ad]);
            }
            return map;
        }

        public static string Substitute(string s, Dictionary<string, string> map)
        {
            if (String.IsNullOrEmpty(s)) return s;
            // Only an identifier in braces, such as {firma}, counts as a placeholder. Text like
            // {1a} is left as it is.
            return Regex.Replace(s, @"\{([A-Za-z_][A-Za-z0-9_]*)\}", m =>
            {
                string v;
                if (map.TryGetValue(m.Groups[1].Value, out v)) return v;
                // An unknown placeholder aborts the whole materialization instead of leaving
                // braces in the SQL.
                throw new Exception(L.T("tanımsız şablon parametresi: ", "undefined template parameter: ") + m.Value);
            });
        }

        public static string Prefix(JObject tpl, Dictionary<string, string> map)
        {
            var parts = new List<string>();
            JArray ps = tpl["parametreler"] as JArray;
            // Values follow the order of the parameter list, so firma 001 and donem 01 give
            // 001-01. An empty list gives an empty prefix.
            if (ps != null) foreach (JToken d in ps) parts.Add(map[(string)d["ad"]]);
            return parts.Count > 0 ? String.Join("-", parts) : "";
        }

        // --- Malzemeleştirme -------------------------------------------

        /// <summary>
        /// Şablonu bir kuruluma somutlaştırır: önekler, paket içi çapraz-referanslar, SQL yer tutucuları.
        /// baglanti verilmişse paket veri setlerine onu uygular.
        /// </summary>
        public static JObject Materialize(JObject tpl, JObject baglanti, JObject values)
        {
            // A non-empty konsolide array switches to the multi-company path. Otherwise values is
            // a single set of parameters.
            JArray firms = values?["konsolide"] as JArray;
            if (firms != null && firms.Count > 0) return MaterializeKonsolide(tpl, baglanti, firms);

            var map = ResolveParams(tpl, values);
            string pfx = Prefix(tpl, map);
            // With pack id sat and prefix 001-01, ids become sat-001-01-<old id> and names gain "
            // (001/01)". With no parameters, ids and names stay unchanged.
            string idPre = pfx.Length > 0 ? (string)tpl["id"] + "-" + pfx + "-" : "";
            string adSuf = pfx.Length > 0 ? " (" + pfx.Replace('-', '/') + ")" : "";
            // The map is also stored as metadata on each dataset, recording the values it was
            // built with.
            return Build(tpl, baglanti, idPre, adSuf, s => Substitute(s, map), JObject.FromObject(map), false);
        }

        /// <summary>
        /// Birim-ötesi konsolidasyon: aynı şablonu k firma için somutlaştırır, veri setlerini UNION ALL birleştirir ve "Firma" boyutu ekler.
        /// Her kaynakta firma etiketi, firma no ve (varsa) firma adıdır.
        /// </summary>
        static JObject MaterializeKonsolide(JObject tpl, JObject baglanti, JArray firms)
        {
            // The first logofirma parameter supplies the company number for each source's label. A
            // pack without one cannot be consolidated.
            JToken fp = (tpl["parametreler"] as JArray ?? new JArray()).FirstOrDefault(d => ((string)d["tip"] ?? "").ToLowerInvariant() == "logofirma")
                        ?? throw new Exception(L.T("bu paket çok firmalı kurulamaz (firma parametresi yok)", "this pack cannot be installed for multiple companies (no company parameter)"));
            if (firms.Count < 2) throw new Exception(L.T("konsolidasyon için en az iki firma seçin", "select at least two companies to consolidate"));
            var maps = new List<Tuple<Dictionary<string, string>, string>>();
            var pfxSeen = new HashSet<string>();
            // Each firms entry is a full parameter set, plus an optional AD title, resolved
            // exactly like a single install.
            foreach (JObject f in firms)
            {
                var map = ResolveParams(tpl, f);
                // Two identical prefixes would produce duplicate UNION ALL branches, so selecting
                // the same company and period twice is rejected.
                if (!pfxSeen.Add(Prefix(tpl, map))) throw new Exception(L.T("aynı firma/dönem iki kez seçildi: ", "the same company/period was selected twice: ") + Prefix(tpl, map));
                string fnr = map[(string)fp["ad"]];
                string unvan = ((string)f["AD"] ?? "").Trim();
                // The label is the company number, plus " · " and the AD title when AD is
                // non-empty, e.g. 001 · <AD>.
                maps.Add(Tuple.Create(map, unvan.Length > 0 ? fnr + " · " + unvan : fnr));
            }
            // With firms 001-01 and 002-01 and pack id sat, the id prefix is sat-k-001-01_002-01-
            // and the suffix is " (Consolidated: 001/01 + 002/01)".
            string allPfx = String.Join("_", maps.Select(m => Prefix(tpl, m.Item1)));
            string idPre = (string)tpl["id"] + "-k-" + allPfx + "-";
            string adSuf = L.T(" (Konsolide: ", " (Consolidated: ") + String.Join(" + ", maps.Select(m => Prefix(tpl, m.Item1).Replace('-', '/'))) + ")";
            // Each firm's substituted query is wrapped as a derived table with a leading Firma
            // column, and quotes in the label are doubled for the N'' literal. All branches must
            // therefore return compatible columns.
            Func<string, string> sqlOf = s => String.Join(" UNION ALL ", maps.Select(
                m => "SELECT N'" + m.Item2.Replace("'", "''") + "' AS Firma, _f.* FROM (" + Substitute(s, m.Item1) + ") AS _f"));
            // The metadata becomes an array holding one parameter map per firm.
            var paramMeta = new JArray(maps.Select(m => (JToken)JObject.FromObject(m.Item1)));
            return Build(tpl, baglanti, idPre, adSuf, sqlOf, paramMeta, true);
        }

        /// <summary>
        /// sqlOf rewrites every SQL text and object name, paramMeta is recorded on each dataset,
        /// and konsolide adds the Firma column, filter and slicer.
        /// </summary>
        static JObject Build(JObject tpl, JObject baglanti, string idPre, string adSuf, Func<string, string> sqlOf, JToken paramMeta, bool konsolide)
        {
            // These old-to-new id maps let reports and tiles be redirected, which is why datasets
            // are built before reports and reports before dashboards.
            var vsMap = new Dictionary<string, string>();
            var rMap = new Dictionary<string, string>();

            var vsOut = new JArray();
            foreach (JToken vt in tpl["veriSetleri"] as JArray ?? new JArray())
            {
                // DeepClone leaves the loaded template untouched, so the same tpl can be
                // materialized again.
                var v = (JObject)((JObject)vt).DeepClone();
                string oid = (string)v["id"];
                string nid = idPre + oid;
                vsMap[oid] = nid;
                v["id"] = nid;
                v["ad"] = (string)v["ad"] + adSuf;

                if (baglanti != null)
                {
                    var bg = v["baglanti"] as JObject ?? new JObject();
                    // Caller connection fields override the pack's, except sifre, which is never
                    // copied into the dataset.
                    foreach (var kv in baglanti) if (kv.Key != "sifre") bg[kv.Key] = kv.Value;
                    v["baglanti"] = bg;
                }
                var ks = v["kaynak"] as JObject;
                if (ks != null)
                {
                    if (konsolide)
                    {
                        // UNION ALL ile sarılabilmesi için select olmayan kaynaklar select'e dönüştürülür.
                        if (((string)ks["tip"] ?? "view").ToLower() != "select")
                        {
                            // A view or table source becomes SELECT * FROM name before
                            // substitution. Its ad is removed so the object-name rewrite below is
                            // skipped.
                            ks["sql"] = "SELECT * FROM " + (string)ks["ad"];
                            ks["tip"] = "select";
                            ks.Remove("ad");
                        }
                    }
                    // Both SQL text and object names may contain placeholders.
                    if (ks["sql"] != null) ks["sql"] = sqlOf((string)ks["sql"]);
                    if (ks["ad"] != null) ks["ad"] = sqlOf((string)ks["ad"]);
                }
                if (konsolide)
                {
                    var kols = v["kolonlar"] as JObject ?? new JObject();
                    var dims = kols["boyutlar"] as JArray ?? new JArray();
                    // Firma becomes the first dimension, and kolonlar and boyutlar are created if
                    // the pack lacks them.
                    dims.Insert(0, "Firma");
                    kols["boyutlar"] = dims;
                    v["kolonlar"] = kols;
                    // Firma filtresi en başa, "set" tipinde eklenir.
                    var filts = Sql.NormalizeFiltreler(v["filtreler"]);
                    filts.Insert(0, new JObject { ["tip"] = "set", ["etiket"] = L.T("Firma", "Company"), ["kolon"] = "Firma" });
                    v["filtreler"] = filts;
                }
                // Every dataset records the pack id, surum, parameter values and mode.
                v["sablon"] = new JObject { ["id"] = tpl["id"], ["surum"] = tpl["surum"], ["parametreler"] = paramMeta, ["konsolide"] = konsolide };
                vsOut.Add(v);
            }

            var rOut = new JArray();
            foreach (JToken rt in tpl["raporlar"] as JArray ?? new JArray())
            {
                var r = (JObject)((JObject)rt).DeepClone();
                string oid = (string)r["id"];
                string nid = idPre + oid;
                rMap[oid] = nid;
                r["id"] = nid;
                r["ad"] = (string)r["ad"] + adSuf;
                string oldVs = (string)r["veriSetiId"];
                string newVs;
                // A report whose veriSetiId is missing or points outside the pack aborts the
                // build, because its reference could not be rewritten.
                if (!vsMap.TryGetValue(oldVs ?? "", out newVs)) throw new Exception(L.T("rapor '", "report '") + oid + L.T("' paket dışı veri setine bağlı: ", "' is linked to a dataset outside the pack: ") + oldVs);
                r["veriSetiId"] = newVs;
                var filt = r["filtre"] as JObject;
                // A report without filtre or kosullar gets an empty condition list.
                if (filt == null || filt["kosullar"] == null) r["filtre"] = new JObject { ["kosullar"] = new JArray() };
                rOut.Add(r);
            }

            var pOut = new JArray();
            foreach (JToken pt in tpl["panolar"] as JArray ?? new JArray())
            {
                var p = (JObject)((JObject)pt).DeepClone();
                // Nothing refers to dashboards, so their new ids need no map.
                p["id"] = idPre + (string)p["id"];
                p["ad"] = (string)p["ad"] + adSuf;
                foreach (JToken dt in p["dosemeler"] as JArray ?? new JArray())
                {
                    string oldR = (string)dt["raporId"];
                    string newR;
                    // Each tile must reference a report from this pack, otherwise the whole build
                    // fails.
                    if (!rMap.TryGetValue(oldR ?? "", out newR)) throw new Exception(L.T("pano döşemesi paket dışı rapora bağlı: ", "dashboard tile is linked to a report outside the pack: ") + oldR);
                    dt["raporId"] = newR;
                }
                // Only dashboards that Dashboard.IsLive accepts get a Firma slicer, placed first
                // unless one is already there.
                if (konsolide && Dashboard.IsLive(p))
                {
                    // Firma dilimleyicisi
                    var sl = p["dilimleyiciler"] as JArray ?? new JArray();
                    if (!sl.Any(v => (string)v == "Firma")) sl.Insert(0, "Firma");
                    p["dilimleyiciler"] = sl;
                }
                pOut.Add(p);
            }

            // onek is the id prefix, and it is empty for a single install without parameters.
            return new JObject { ["veriSetleri"] = vsOut, ["raporlar"] = rOut, ["panolar"] = pOut, ["onek"] = idPre };
        }

        // --- Kurulum + kontrol ----------------------------------------

        public static JObject Install(string id, JObject baglanti, string sifre, JObject values, bool validate = true, bool overwrite = false)
        {
            // Load and Materialize can throw on a missing pack, invalid parameters or references
            // outside the pack, before anything is saved.
            JObject tpl = Load(id);
            JObject mat = Materialize(tpl, baglanti, values);
            // All three sections are checked before any save, so a conflict returns needOverwrite
            // with the names of the existing items and nothing is written.
            if (!overwrite)
            {
                // Önkontrol: aynı id'li kayıtlar zaten varsa üzerine yazma onayı istenir.
                var mevcut = new JArray();
                // Datasets are stored in the profiller collection, and reports and dashboards in
                // collections of the same name.
                foreach (var col in new[] { Tuple.Create("veriSetleri", "profiller"), Tuple.Create("raporlar", "raporlar"), Tuple.Create("panolar", "panolar") })
                    foreach (JObject x in (JArray)mat[col.Item1])
                        if (Store.Exists(col.Item2, (string)x["id"])) mevcut.Add((string)x["ad"]);
                if (mevcut.Count > 0)
                    return new JObject { ["installed"] = true, ["ok"] = false, ["needOverwrite"] = true, ["mevcut"] = mevcut,
                        ["error"] = L.T("Bu paket seçilen firma/dönem için zaten kurulu (", "This pack is already installed for the selected company/period (") + mevcut.Count + L.T(" kayıt). Üzerine yazmak için onaylayın.", " items). Confirm to overwrite.") };
            }
            var checks = new JArray();
            foreach (JObject ds in (JArray)mat["veriSetleri"])
            {
                string oid = (string)ds["id"];
                var bg = ds["baglanti"] as JObject;
                // The password is written through Cred under the new dataset id, only for SQL
                // authentication (windows is the default) and only when one is given.
                if (bg != null && ((string)bg["auth"] ?? "windows").ToLower() == "sql" && !String.IsNullOrEmpty(sifre)) Cred.Write(oid, (string)bg["kullanici"], sifre);
                Store.Save("profiller", oid, ds);
                // Each dataset is saved before it is checked, so a failed check leaves it
                // installed and reports ok false in kontroller.
                if (validate) checks.Add(Check(ds));
            }
            foreach (JObject r in (JArray)mat["raporlar"]) Store.Save("raporlar", (string)r["id"], r);
            foreach (JObject p in (JArray)mat["panolar"]) Store.Save("panolar", (string)p["id"], p);
            Log.Write("Templates.Install " + id + " onek=" + (string)mat["onek"]);
            // ok is true even when checks fail, and callers read kontroller for the result of each
            // dataset.
            return new JObject { ["installed"] = true, ["ok"] = true, ["id"] = id, ["ad"] = (string)tpl["ad"],
                                 ["veriSeti"] = ((JArray)mat["veriSetleri"]).Count, ["rapor"] = ((JArray)mat["raporlar"]).Count, ["pano"] = ((JArray)mat["panolar"]).Count,
                                 ["kontroller"] = checks };
        }

        /// <summary>Bir veri setini gerçekten dener: SQL'i derler ve SchemaOnly yürütür (yetki + tablo/alan varlığı).</summary>
        public static JObject Check(JObject ds)
        {
            try
            {
                // The preview asks for one row and SchemaOnly returns only metadata, which tests
                // login, permissions and object names without reading data.
                string sql = Sql.PreviewSql((JObject)ds["kaynak"], 1); // TOP 1
                using (var cn = new SqlConnection(Conn.SqlClientCs((JObject)ds["baglanti"], (string)ds["id"])))
                {
                    cn.Open();
                    // A 60-second timeout limits the wait on slow servers.
                    using (var cmd = new SqlCommand(sql, cn)) { cmd.CommandTimeout = 60; using (cmd.ExecuteReader(System.Data.CommandBehavior.SchemaOnly)) { } }
                }
                // Any failure, including a bad connection, is returned as ok false with its
                // message instead of being thrown.
                return new JObject { ["ad"] = ds["ad"], ["ok"] = true };
            }
            catch (Exception ex) { return new JObject { ["ad"] = ds["ad"], ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Sihirbaza liste kaynağı — salt okunur basit okuma.</summary>
        public static JArray LogoFirms(JObject baglanti, string sifre)
        {
            var arr = new JArray();
            // Uses the fixed credential key _tpl and the password passed in, because no dataset id
            // exists yet.
            using (var cn = new SqlConnection(Conn.SqlClientCs(baglanti, "_tpl", sifre)))
            {
                cn.Open();
                // Company numbers and names come from L_CAPIFIRM in number order, and a null name
                // becomes an empty string.
                using (var cmd = new SqlCommand("SELECT NR, NAME FROM L_CAPIFIRM ORDER BY NR", cn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) arr.Add(new JObject { ["nr"] = Convert.ToInt32(r.GetValue(0)), ["ad"] = r.IsDBNull(1) ? "" : r.GetString(1) });
            }
            return arr;
        }

        public static JArray LogoPeriods(JObject baglanti, string sifre, int firma)
        {
            var arr = new JArray();
            using (var cn = new SqlConnection(Conn.SqlClientCs(baglanti, "_tpl", sifre)))
            {
                cn.Open();
                // Dates come back as yyyy-MM-dd or null, and aktif is true only when ACTIVE equals
                // 1.
                using (var cmd = new SqlCommand("SELECT NR, BEGDATE, ENDDATE, ACTIVE FROM L_CAPIPERIOD WHERE FIRMNR=@f ORDER BY NR", cn))
                {
                    // The company number is sent as a parameter, not pasted into the SQL.
                    cmd.Parameters.AddWithValue("@f", firma);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) arr.Add(new JObject { ["nr"] = Convert.ToInt32(r.GetValue(0)),
                            ["bas"] = r.IsDBNull(1) ? null : r.GetDateTime(1).ToString("yyyy-MM-dd"),
                            ["bit"] = r.IsDBNull(2) ? null : r.GetDateTime(2).ToString("yyyy-MM-dd"),
                            ["aktif"] = !r.IsDBNull(3) && Convert.ToInt32(r.GetValue(3)) == 1 });
                }
            }
            return arr;
        }

        /// <summary>
        /// Every invalid file name character becomes an underscore, so a/b maps to a_b.json.
        /// </summary>
        static string Safe(string s) { foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_'); return s; }
    }
}
