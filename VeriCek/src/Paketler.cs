/*
 * Packages installed ERP datasets (profiles), reports and dashboards into a single JSON pack, and
 * manages the groups created by installing from a template. Gruplar groups stored profiles by the
 * template snapshot saved in each one, then pulls in the reports and dashboards that hang off
 * them; Kurulu, Kaldir and Baglamla all work on those groups. Coz expands a selection from
 * dashboards to reports to datasets and reads firm and period numbers out of the source text, and
 * Kaydet uses that result to build a parameterised pack. Dogrula checks every pack's internal
 * links before Kaydet or IceAktar saves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    /// <summary>
    /// Paketler — bir ERP kurulumunun veri seti, rapor ve pano kümesinin
    /// tek dosyada paylaşılabilir hâli. LOGO kurulumunda firma No + Dönem No
    /// paket parametresi olarak (logoFirma / logoDonem) saklanır, kurulumda sorulur.
    /// </summary>
    public static class Paketler
    {
        /// <summary>
        /// Store subfolder that holds user packs; GeriAl also accepts it as a restorable kind, so a
        /// pack removed by Sil can be brought back.
        /// </summary>
        public const string SUB = "paketler";

        public static string UserDir() { return Store.Root(SUB); }

        /// <summary>Kurulumun gruplama anahtarı: şablon id + parametreler + konsolide/bağlamlı.</summary>
        private static string Anahtar(JObject s)
        {
            // Example: id "x", parametreler {"FIRMA":"1"}, konsolide false gives
            // x|{"FIRMA":"1"}|False, and "|b" is appended when baglamli is true. Missing
            // parametreler yields x||False. Switching baglamli on changes the key, so the group
            // shows up under a new key afterwards.
            return (string)s["id"] + "|" + s["parametreler"]?.ToString(Formatting.None)
                + "|" + ((bool?)s["konsolide"]).GetValueOrDefault() + (((bool?)s["baglamli"]).GetValueOrDefault() ? "|b" : "");
        }

        /// <summary>Kurulu paketler: aynı şablondan kurulan veri seti/rapor/pano kümeleri tek satır.</summary>
        public static JArray Kurulu()
        {
            // Maps template ids to display names; a group whose template is no longer listed falls
            // back to showing its raw id.
            var adOf = Templates.List().ToDictionary(t => (string)t["id"], t => (string)t["ad"]);
            var a = new JArray();
            foreach (var g in Gruplar())
            {
                // The group's template snapshot comes from its first profile only; the other
                // profiles in the group share the same key, so they agree on id, parameters and
                // flags.
                var sabl = g.Item2; string tplId = (string)sabl["id"];
                // donusebilir says whether Baglamla would accept this group: it must be neither
                // context-bound nor consolidated, and Coz over its datasets must find exactly one
                // firm and at most one period.
                a.Add(new JObject
                {
                    ["anahtar"] = g.Item1, ["sablonId"] = tplId,
                    ["ad"] = adOf.TryGetValue(tplId ?? "", out string n) ? n : tplId,
                    ["etiket"] = Etiket(sabl), ["baglamli"] = ((bool?)sabl["baglamli"]).GetValueOrDefault(),
                    ["donusebilir"] = !((bool?)sabl["baglamli"]).GetValueOrDefault() && !((bool?)sabl["konsolide"]).GetValueOrDefault() && Coz(new JObject { ["veriSetleri"] = new JArray(g.Item3) })["logoParam"].Value<bool>(),
                    ["veriSeti"] = g.Item3.Count, ["rapor"] = g.Item4.Count, ["pano"] = g.Item5.Count,
                    ["ids"] = new JObject { ["veriSetleri"] = new JArray(g.Item3), ["raporlar"] = new JArray(g.Item4), ["panolar"] = new JArray(g.Item5) }
                });
            }
            return a;
        }

        /// <summary>
        /// Builds the short label for a group: a fixed text for context-bound installs, parameter
        /// values joined with "/" for one company, and each company's values joined with " + "
        /// under a prefix for a consolidated array.
        /// </summary>
        private static string Etiket(JObject s)
        {
            if (((bool?)s["baglamli"]).GetValueOrDefault())
                return L.T("Firma seçicili", "Company picker");
            if (s["parametreler"] is JObject op)
                return string.Join("/", op.Properties().Select(x => (string)x.Value));
            if (s["parametreler"] is JArray oq)
                return L.T("Konsolide: ", "Consolidated: ") + string.Join(" + ", oq.OfType<JObject>()
                    .Select(o => string.Join("/", o.Properties().Select(x => (string)x.Value))));
            return "";
        }

        /// <summary>Şablondan kurulmuş veri setleri anahtarlarına göre gruplanır: (anahtar, ilk veri setinin
        /// şablonu, veri seti id'leri, bu veri setlerine bağlı raporlar, yalnız bu raporları içeren panolar).</summary>
        private static List<Tuple<string, JObject, List<string>, List<string>, List<string>>> Gruplar()
        {
            // Reports and dashboards are loaded once and filtered again for each group.
            var raporlar = Store.List("raporlar"); var panolar = Store.List("panolar");
            var grp = new List<Tuple<string, JObject, List<string>, List<string>, List<string>>>();
            // Only profiles that carry a template snapshot object are treated as installed;
            // hand-made datasets never form a group.
            var gruplanmis = Store.List("profiller")
                .Where(p => p["sablon"] is JObject)
                .GroupBy(p => Anahtar((JObject)p["sablon"]));
            foreach (var g in gruplanmis)
            {
                var dsIds = g.Select(p => (string)p["id"]).ToList();
                var dsSet = new HashSet<string>(dsIds);
                // A report belongs to the group when its veriSetiId is one of the group's
                // datasets; a missing id is compared as "" and so never matches.
                var rpIds = raporlar.Where(r => dsSet.Contains((string)r["veriSetiId"] ?? "")).Select(r => (string)r["id"]).ToList();
                var rpSet = new HashSet<string>(rpIds);
                // Pano ancak boş değilse ve tüm döşemeleri bu kurulumun raporlarındaysa pakete girer
                var pnIds = panolar.Where(p => { var d = (p["dosemeler"] as JArray) ?? new JArray(); return d.Count > 0 && d.All(x => rpSet.Contains((string)x["raporId"] ?? "")); }).Select(p => (string)p["id"]).ToList();
                grp.Add(Tuple.Create(g.Key, (JObject)g.First()["sablon"], dsIds, rpIds, pnIds));
            }
            return grp;
        }

        /// <summary>
        /// Deletes the group's dashboards, then its reports, then its datasets, so dependents go
        /// before what they point to. The returned silinen list of sub/id pairs is the input GeriAl
        /// expects for undo.
        /// </summary>
        public static JObject Kaldir(string anahtar)
        {
            // Groups are rebuilt from the store each call, so the key must match a current group
            // exactly, or the call throws.
            var g = Gruplar().FirstOrDefault(x => x.Item1 == anahtar)
                ?? throw new Exception(L.T("kurulu paket bulunamadı", "installed pack not found"));
            var silinen = new JArray();
            foreach (string id in g.Item5) { Store.Delete("panolar", id); silinen.Add(new JObject { ["sub"] = "panolar", ["id"] = id }); }
            foreach (string id in g.Item4) { Store.Delete("raporlar", id); silinen.Add(new JObject { ["sub"] = "raporlar", ["id"] = id }); }
            foreach (string id in g.Item3) { Store.Delete("profiller", id); silinen.Add(new JObject { ["sub"] = "profiller", ["id"] = id }); }
            Log.Write("Paketler.Kaldir " + anahtar + " -> " + silinen.Count + " öğe");
            return new JObject { ["paketKaldir"] = true, ["ok"] = true, ["silinen"] = silinen, ["adet"] = silinen.Count };
        }

        /// <summary>
        /// Restores each recorded item through Store.Restore. Entries whose kind is not one of the
        /// four known subfolders are skipped without error, and a null list does nothing.
        /// </summary>
        public static JObject GeriAl(JArray silinen)
        {
            foreach (JObject i in silinen ?? new JArray())
            {
                string sub = (string)i["sub"];
                if (sub == "profiller" || sub == "raporlar" || sub == "panolar" || sub == SUB)
                    Store.Restore(sub, (string)i["id"]);
            }
            return new JObject { ["paketGeriAl"] = true, ["ok"] = true };
        }

        /// <summary>Sabit (tek firmalı) LOGO kurulumunu firma seçicili türe çevirir.
        /// O an çözülmüş firma/dönem NO'su korunur; kaynaklar yer tutucu biçimine dönüştürülür,
        /// adlardaki " (firma/dönem)" eki kaldırılır; son seçim yoksa bu firma/dönem yazılır.</summary>
        public static JObject Baglamla(string anahtar)
        {
            // Converts in place: profile sources are rewritten to placeholder form, names lose
            // their " (firm/period)" suffix, and the template snapshot is flagged context-bound.
            var g = Gruplar().FirstOrDefault(x => x.Item1 == anahtar)
                ?? throw new Exception(L.T("kurulu paket bulunamadı", "installed pack not found"));
            var s = Coz(new JObject { ["veriSetleri"] = new JArray(g.Item3) });
            // Coz must report a single-firm, unconsolidated, not-yet-bound selection; logoParam
            // being true guarantees exactly one firm, so firmalar[0] below is safe.
            if ((bool)s["konsolide"] || (bool)s["baglamli"] || !(bool)s["logoParam"])
                throw new Exception(L.T("Yalnız tek firmalı (sabit) LOGO kurulumu firma seçiciye geçirilebilir.", "Only a single-company (fixed) LOGO install can be switched to the company picker."));
            string firma = (string)s["firmalar"][0];
            // The period is kept only when exactly one was found; with none, both the suffix and
            // the saved selection carry the firm alone.
            string donem = ((JArray)s["donemler"]).Count == 1 ? (string)s["donemler"][0] : null;
            // Example: firma "125", donem "01" gives " (125/01)", so "Sales (125/01)" becomes
            // "Sales"; a name without that exact ending is left unchanged.
            string ek = " (" + firma + (donem != null ? "/" + donem : "") + ")";
            string Eki(string ad) => ad == null || !ad.EndsWith(ek) ? ad : ad.Substring(0, ad.Length - ek.Length);
            var keep = new JObject { ["firma"] = firma }; if (donem != null) keep["donem"] = donem;
            foreach (string id in g.Item3)
            {
                var prof = Store.Load("profiller", id);
                var kay = prof["kaynak"] as JObject;
                if (kay != null)
                {
                    foreach (string alan in new[] { "sql", "ad" })
                        if (kay[alan] != null) kay[alan] = LogoBaglam.YerTutucuya((string)kay[alan], firma, donem);
                    // The resolved firm/period is stored on the source as its current choice; each
                    // profile gets its own copy so later edits don't share one object.
                    if (LogoBaglam.Baglamli(kay)) kay["logo"] = keep.DeepClone();
                }
                prof["ad"] = Eki((string)prof["ad"]);
                var sabl = prof["sablon"] as JObject; if (sabl != null) sabl["baglamli"] = true;
                Store.Save("profiller", id, prof);
            }
            // Reports and dashboards only need the name suffix removed; their links to datasets
            // and reports keep the same ids.
            foreach (object[] altlik in new[] { new object[] { "raporlar", g.Item4 }, new object[] { "panolar", g.Item5 } })
                foreach (string id in (List<string>)altlik[1])
                {
                    var o = Store.Load((string)altlik[0], id); o["ad"] = Eki((string)o["ad"]); Store.Save((string)altlik[0], id, o);
                }
            // Seeds the global last selection with this firm/period only if none exists, so an
            // earlier user choice is not overwritten.
            if (LogoBaglam.SonSecim() == null) LogoBaglam.SonSecimYaz(LogoBaglam.Yeni(firma, donem));
            Log.Write("Paketler.Baglamla " + anahtar + " -> " + firma + "/" + (donem ?? "-") + " ds=" + g.Item3.Count);
            return new JObject
            {
                ["ok"] = true, ["firma"] = firma, ["donem"] = donem,
                ["veriSeti"] = g.Item3.Count, ["rapor"] = g.Item4.Count, ["pano"] = g.Item5.Count
            };
        }

        /// <summary>
        /// Shortcuts to the shared patterns; Coz takes group 1 as the firm number and, for
        /// LogoDonemli, group 2 as the period number.
        /// </summary>
        private static Regex LogoDonemli => LogoBaglam.Donemli;
        private static Regex LogoFirmali => LogoBaglam.Firmali;

        /// <summary>Seçilen panoların raporlarını, raporların veri setlerini toplar ve
        /// kaynaklardan firma/dönem numaralarını çıkarır.</summary>
        public static JObject Coz(JObject msg)
        {
            // Each list is de-duplicated and keeps its first-seen order.
            var veriSetleri = Ids(msg["veriSetleri"]);
            var raporlar = Ids(msg["raporlar"]);
            var panolar = Ids(msg["panolar"]);
            // Iterates over a copy because raporlar grows inside the loop; tiles with no raporId
            // are skipped.
            foreach (string id in panolar.ToList())
                foreach (var d in (Store.Load("panolar", id)["dosemeler"] as JArray) ?? new JArray())
                    if (d["raporId"] != null && !raporlar.Contains((string)d["raporId"])) raporlar.Add((string)d["raporId"]);
            // Same copy-then-add pattern: every selected or dashboard-reached report adds its
            // dataset, so the result is closed under both links.
            foreach (string id in raporlar.ToList())
            {
                string ds = (string)Store.Load("raporlar", id)["veriSetiId"];
                if (ds != null && !veriSetleri.Contains(ds)) veriSetleri.Add(ds);
            }
            var firmalar = new HashSet<string>();
            var donemler = new HashSet<string>();
            bool konsolide = false, baglamli = false;
            foreach (string id in veriSetleri)
            {
                var prof = Store.Load("profiller", id);
                // A single consolidated profile marks the whole selection consolidated.
                if (((bool?)prof["sablon"]?["konsolide"]).GetValueOrDefault()) konsolide = true;
                // For context-bound profiles the firm comes from the stored choice; the period
                // counts only when it is set, is not the "*" wildcard, and the source text
                // actually uses {DONEM}.
                if (LogoBaglam.Baglamli(prof))
                {
                    baglamli = true;
                    var logo = prof["kaynak"]["logo"] as JObject;
                    if (logo?["firma"] != null) firmalar.Add(LogoBaglam.Firma((string)logo["firma"]));
                    string dn = LogoBaglam.Donem((string)logo?["donem"]);
                    if (dn != null && dn != "*" && KaynakMetni((JObject)prof["kaynak"]).Contains("{DONEM}")) donemler.Add(dn);
                }
                // Literal table names in the SQL or source name add firms and periods as well, so
                // a fixed install is detected from its text alone.
                string metin = KaynakMetni(prof["kaynak"] as JObject);
                foreach (Match m in LogoDonemli.Matches(metin)) { firmalar.Add(m.Groups[1].Value); donemler.Add(m.Groups[2].Value); }
                foreach (Match m in LogoFirmali.Matches(metin)) firmalar.Add(m.Groups[1].Value);
            }
            // logoParam is true only when nothing is consolidated, exactly one firm was found and
            // at most one period. Example: firms {125}, periods {01,02} gives false, so the
            // selection cannot become a one-firm parameterised pack.
            return new JObject
            {
                ["veriSetleri"] = new JArray(veriSetleri), ["raporlar"] = new JArray(raporlar), ["panolar"] = new JArray(panolar),
                ["firmalar"] = new JArray(firmalar.OrderBy(x => x)), ["donemler"] = new JArray(donemler.OrderBy(x => x)),
                ["konsolide"] = konsolide, ["baglamli"] = baglamli,
                ["logoParam"] = !konsolide && firmalar.Count == 1 && donemler.Count <= 1
            };
        }

        /// <summary>
        /// A null or non-array token gives an empty list; null and empty entries are dropped and
        /// duplicates removed.
        /// </summary>
        private static List<string> Ids(JToken t)
        {
            return ((t as JArray) ?? new JArray()).Select(x => (string)x).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
        }

        /// <summary>
        /// Joins SQL and source name with a space, so a pattern search sees both; a null source
        /// gives "".
        /// </summary>
        private static string KaynakMetni(JObject k)
        {
            return k != null ? (string)k["sql"] + " " + (string)k["ad"] : "";
        }

        /// <summary>Seçili veri seti/rapor/panolardan kullanıcı paketi oluşturur ya da günceller.</summary>
        public static JObject Kaydet(JObject msg)
        {
            // Name is required and trimmed; Coz then closes the selection, and at least one
            // dataset must come out of it.
            string ad = ((string)msg["ad"] ?? "").Trim();
            if (ad.Length == 0) throw new Exception(L.T("Paket adı gerekli.", "Pack name is required."));
            var c = Coz(msg);
            if (((JArray)c["veriSetleri"]).Count == 0)
                throw new Exception(L.T("En az bir veri seti, rapor ya da pano seçin.", "Select at least one dataset, report or dashboard."));
            if ((bool)c["konsolide"])
                throw new Exception(L.T("Konsolide (çok firmalı) kurulumdan paket yapılamaz; tek firmalı kurulumu seçin.", "A consolidated (multi-company) install cannot be saved as a pack; pick a single-company install."));
            // hedefId updates an existing pack and must name a user pack; with no hedefId the id
            // is derived from the name.
            string hedefId = (string)msg["hedefId"];
            JObject eski = null;
            if (!string.IsNullOrEmpty(hedefId))
            {
                if (!KullaniciPaketi(hedefId))
                    throw new Exception(L.T("Yalnız kendi paketlerinizi güncelleyebilirsiniz.", "You can only update your own packs."));
                eski = Templates.Load(hedefId);
            }
            string id = hedefId;
            if (string.IsNullOrEmpty(id))
            {
                // The derived id is "u-" plus the slug of the name. On a collision the caller gets
                // ok=false instead of an exception; needOverwrite is true only when the clash is
                // with a user pack, since built-in packs can never be replaced.
                id = "u-" + Slug(ad);
                if (Templates.List().Any(t => (string)t["id"] == id))
                {
                    if (!((bool?)msg["overwrite"]).GetValueOrDefault() || !KullaniciPaketi(id))
                        return new JObject
                        {
                            ["paketKaydet"] = true, ["ok"] = false, ["needOverwrite"] = KullaniciPaketi(id), ["id"] = id,
                            ["error"] = L.T("Bu adla bir paket zaten var.", "A pack with this name already exists.")
                        };
                    eski = Templates.Load(id);
                }
            }
            // Placeholders are used when the selection resolves to one firm and either the caller
            // didn't turn them off (default on) or the items are already context-bound; a
            // context-bound selection cannot be saved with fixed numbers.
            bool parametreli = (bool)c["logoParam"] && (((bool?)msg["logoParam"]).GetValueOrDefault(true) || (bool)c["baglamli"]);
            // A context-bound selection spread over several firms or periods cannot be expressed
            // with one FIRMA/DONEM pair.
            if ((bool)c["baglamli"] && !(bool)c["logoParam"])
                throw new Exception(L.T("Seçim farklı firmalara bağlı; tek firmanın öğelerini seçin.", "The selection is linked to different companies; pick items of a single company."));
            string firma = parametreli ? (string)c["firmalar"][0] : null;
            string donem = parametreli && ((JArray)c["donemler"]).Count == 1 ? (string)c["donemler"][0] : null;
            string ek = firma == null ? null : " (" + firma + (donem != null ? "/" + donem : "") + ")";
            Func<string, string> yerTutucu = s => LogoBaglam.YerTutucuya(s, firma, donem);
            // Strips the " (firm/period)" suffix only when parameterised; without a firm, names
            // pass through untouched.
            Func<string, string> adOf = s => ek != null && s != null && s.EndsWith(ek) ? s.Substring(0, s.Length - ek.Length) : s;
            var dsMap = new Dictionary<string, string>();
            var rpMap = new Dictionary<string, string>();
            var kullan = new HashSet<string>();
            // One used-id set is shared by datasets, reports and dashboards, so ids are unique
            // across the whole pack. Example: three items named "Sales" get "sales", "sales-2",
            // "sales-3".
            Func<string, string> yeniId = s =>
            {
                string taban = Slug(adOf(s));
                string k = taban;
                int n = 2;
                while (!kullan.Add(k)) k = taban + "-" + n++;
                return k;
            };

            var dsArr = new JArray();
            foreach (var v in (JArray)c["veriSetleri"])
            {
                // Works on a deep copy so the installed profile in the store is not altered.
                var ds = (JObject)Store.Load("profiller", (string)v).DeepClone();
                string yeni = yeniId((string)ds["ad"]);
                dsMap[(string)v] = yeni;
                ds["id"] = yeni;
                ds["ad"] = adOf((string)ds["ad"]);
                // The template snapshot, stored password and the bound firm/period choice are
                // dropped; the pack's own FIRMA/DONEM parameters replace the latter.
                ds.Remove("sablon");
                // Paylaşılırken kimlik bilgisi gitmez
                var bag = ds["baglanti"] as JObject;
                bag?.Remove("sifre");
                var kay = ds["kaynak"] as JObject;
                if (kay != null)
                {
                    if (kay["sql"] != null) kay["sql"] = yerTutucu((string)kay["sql"]);
                    if (kay["ad"] != null) kay["ad"] = yerTutucu((string)kay["ad"]);
                    kay.Remove("logo");
                }
                dsArr.Add(ds);
            }
            var rpArr = new JArray();
            foreach (var v in (JArray)c["raporlar"])
            {
                var rp = (JObject)Store.Load("raporlar", (string)v).DeepClone();
                string yeni = yeniId((string)rp["ad"]);
                rpMap[(string)v] = yeni;
                rp["id"] = yeni;
                rp["ad"] = adOf((string)rp["ad"]);
                // Coz already added every report's dataset, so the lookup in dsMap finds the new
                // id.
                rp["veriSetiId"] = dsMap[(string)rp["veriSetiId"]];
                rpArr.Add(rp);
            }
            var pnArr = new JArray();
            foreach (var v in (JArray)c["panolar"])
            {
                var pn = (JObject)Store.Load("panolar", (string)v).DeepClone();
                pn["id"] = yeniId((string)pn["ad"]);
                pn["ad"] = adOf((string)pn["ad"]);
                // Tiles are re-pointed to the new report ids through rpMap, keeping the pack's
                // internal links consistent for Dogrula.
                foreach (var d in (pn["dosemeler"] as JArray) ?? new JArray())
                    d["raporId"] = rpMap[(string)d["raporId"]];
                pnArr.Add(pn);
            }
            // Parameters are declared only for values actually turned into placeholders, with the
            // resolved numbers as defaults; Dogrula rejects any {NAME} in sources that lacks a
            // declaration here.
            var parametreler = new JArray();
            if (firma != null)
                parametreler.Add(new JObject { ["ad"] = "FIRMA", ["etiket"] = L.T("Firma No", "Company No"), ["tip"] = "logoFirma", ["varsayilan"] = firma });
            if (donem != null)
                parametreler.Add(new JObject { ["ad"] = "DONEM", ["etiket"] = L.T("Dönem No", "Period No"), ["tip"] = "logoDonem", ["varsayilan"] = donem });
            // A new pack starts at version 1; overwriting increments the previous version, read by
            // Surum.
            int surum = eski == null ? 1 : Surum(eski) + 1;
            var paket = new JObject
            {
                ["id"] = id, ["ad"] = ad,
                ["erp"] = ((string)msg["erp"] ?? (firma != null ? "LOGO" : "")).Trim(),
                ["surum"] = surum.ToString(),
                ["aciklama"] = ((string)msg["aciklama"] ?? "").Trim(),
                ["kullanici"] = true,
                ["olusturan"] = Environment.UserName,
                ["tarih"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                ["parametreler"] = parametreler,
                ["veriSetleri"] = dsArr, ["raporlar"] = rpArr, ["panolar"] = pnArr
            };
            // Validation runs before saving, so an inconsistent pack is never written.
            Dogrula(paket);
            Store.Save(SUB, id, paket);
            Log.Write("Paketler.Kaydet " + id + " v" + surum + " ds=" + dsArr.Count + " rp=" + rpArr.Count + " pn=" + pnArr.Count + " param=" + (firma ?? "-"));
            return new JObject
            {
                ["paketKaydet"] = true, ["ok"] = true, ["id"] = id, ["ad"] = ad, ["surum"] = surum,
                ["veriSeti"] = dsArr.Count, ["rapor"] = rpArr.Count, ["pano"] = pnArr.Count,
                ["parametreli"] = firma != null
            };
        }

        private static int Surum(JObject t)
        {
            // A missing or non-numeric version counts as 1, so the next save becomes 2.
            return int.TryParse((string)t["surum"], out int n) ? n : 1;
        }

        public static bool KullaniciPaketi(string id)
        {
            // A pack counts as the user's own when a JSON file for its sanitised id exists in the
            // user pack folder; built-in templates live elsewhere and fail this check.
            return !string.IsNullOrEmpty(id) && File.Exists(Path.Combine(UserDir(), Safe(id) + ".json"));
        }

        public static void Dogrula(JObject t)
        {
            string id = (string)t["id"];
            // Ids are limited to 1–80 ASCII letters, digits, "_" and "-", which also keeps them
            // usable as file names.
            if (string.IsNullOrEmpty(id) || !Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,80}$"))
                throw new Exception(L.T("Paket kimliği geçersiz.", "Invalid pack id."));
            if (string.IsNullOrWhiteSpace((string)t["ad"]))
                throw new Exception(L.T("Paket adı yok.", "Pack has no name."));
            var veriSetleri = t["veriSetleri"] as JArray;
            if (veriSetleri == null || veriSetleri.Count == 0)
                throw new Exception(L.T("Pakette veri seti yok.", "Pack has no datasets."));
            var parametreler = (t["parametreler"] as JArray) ?? new JArray();
            var tanimli = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Parameter type defaults to "kod" and is compared case-insensitively; any other type
            // stops validation. Parameter names are collected case-insensitively for the
            // placeholder check.
            foreach (var p in parametreler)
            {
                string tip = ((string)p["tip"] ?? "kod").ToLowerInvariant();
                if (tip != "logofirma" && tip != "logodonem" && tip != "kod")
                    throw new Exception(L.T("Bilinmeyen parametre tipi: ", "Unknown parameter type: ") + tip);
                tanimli.Add((string)p["ad"]);
            }
            var dsIds = new HashSet<string>();
            var rpIds = new HashSet<string>();
            // Dataset ids must be unique, and every {NAME} in a dataset's SQL or source name must
            // be a declared parameter.
            foreach (JObject ds in veriSetleri)
            {
                if (!dsIds.Add((string)ds["id"] ?? ""))
                    throw new Exception(L.T("Yinelenen veri seti kimliği: ", "Duplicate dataset id: ") + ds["id"]?.ToString());
                foreach (Match m in Regex.Matches(KaynakMetni(ds["kaynak"] as JObject), "\\{([A-Za-z_][A-Za-z0-9_]*)\\}"))
                    if (!tanimli.Contains(m.Groups[1].Value))
                        throw new Exception(L.T("Tanımsız parametre: ", "Undefined parameter: ") + m.Value);
            }
            // Each report must point to a dataset inside the pack; dashboards are then checked
            // against the report ids gathered here.
            foreach (JObject rp in (t["raporlar"] as JArray) ?? new JArray())
            {
                if (!dsIds.Contains((string)rp["veriSetiId"] ?? ""))
                    throw new Exception(L.T("Rapor paket dışı veri setine bağlı: ", "Report is linked to a dataset outside the pack: ") + rp["ad"]?.ToString());
                rpIds.Add((string)rp["id"]);
            }
            foreach (JObject pn in (t["panolar"] as JArray) ?? new JArray())
                foreach (var d in (pn["dosemeler"] as JArray) ?? new JArray())
                    if (!rpIds.Contains((string)d["raporId"] ?? ""))
                        throw new Exception(L.T("Pano paket dışı rapora bağlı: ", "Dashboard is linked to a report outside the pack: ") + pn["ad"]?.ToString());
        }

        public static JObject IceAktar(string dosya, bool overwrite)
        {
            JObject paket;
            // Read or parse errors are rethrown with a localized prefix and the original message.
            try { paket = JObject.Parse(File.ReadAllText(dosya, Encoding.UTF8)); }
            catch (Exception ex) { throw new Exception(L.T("Paket dosyası okunamadı: ", "Could not read pack file: ") + ex.Message); }
            Dogrula(paket);
            string id = (string)paket["id"];
            // A built-in template's id cannot be taken over by an imported pack, even with
            // overwrite.
            if (Templates.List().Any(x => (string)x["id"] == id && !(bool)(x["kullanici"] ?? false)))
                throw new Exception(L.T("Bu kimlik hazır bir VeriÇek paketine ait: ", "This id belongs to a built-in VeriÇek pack: ") + id);
            // An existing user pack is replaced only after the caller confirms; otherwise ok=false
            // with needOverwrite=true lets the UI ask and call again.
            if (KullaniciPaketi(id) && !overwrite)
                return new JObject
                {
                    ["paketIceAktar"] = true, ["ok"] = false, ["needOverwrite"] = true, ["ad"] = (string)paket["ad"],
                    ["error"] = L.T("Bu paket zaten var. Üzerine yazılsın mı?", "This pack already exists. Overwrite it?")
                };
            // Imported packs are always marked as user packs, regardless of what the file
            // contains.
            paket["kullanici"] = true;
            Store.Save(SUB, id, paket);
            Log.Write("Paketler.IceAktar " + id + " <- " + dosya);
            return new JObject { ["paketIceAktar"] = true, ["ok"] = true, ["id"] = id, ["ad"] = (string)paket["ad"] };
        }

        /// <summary>
        /// Only user packs can be exported; the kullanici flag is removed from the written file,
        /// and IceAktar sets it again on import. Output is indented UTF-8 without a byte-order
        /// mark.
        /// </summary>
        public static void DisaAktar(string id, string dosya)
        {
            if (!KullaniciPaketi(id))
                throw new Exception(L.T("Yalnız kendi paketleriniz dışa aktarılır.", "Only your own packs can be exported."));
            var paket = Templates.Load(id);
            paket.Remove("kullanici");
            File.WriteAllText(dosya, paket.ToString(Formatting.Indented), new UTF8Encoding(false));
        }

        /// <summary>
        /// The returned silinen entry uses the same sub/id shape as Kaldir, so GeriAl can restore
        /// the pack.
        /// </summary>
        public static JObject Sil(string id)
        {
            if (!KullaniciPaketi(id))
                throw new Exception(L.T("Hazır paketler silinemez.", "Built-in packs cannot be deleted."));
            Store.Delete(SUB, Safe(id));
            return new JObject
            {
                ["paketSil"] = true, ["ok"] = true,
                ["silinen"] = new JArray(new JObject { ["sub"] = SUB, ["id"] = Safe(id) })
            };
        }

        /// <summary>
        /// Lowercases, maps the Turkish letters ı ş ğ ü ö ç to ASCII, and turns every run of other
        /// characters into one hyphen. Example: "Satış Özeti" becomes "satis-ozeti". The result is
        /// trimmed of hyphens, cut to 60 characters, and falls back to "paket" when nothing is
        /// left.
        /// </summary>
        private static string Slug(string s)
        {
            var sb = new StringBuilder();
            string t = (s ?? "").ToLowerInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                switch (c)
                {
                    case 'ı': c = 'i'; break;
                    case 'ş': c = 's'; break;
                    case 'ğ': c = 'g'; break;
                    case 'ü': c = 'u'; break;
                    case 'ö': c = 'o'; break;
                    case 'ç': c = 'c'; break;
                }
                if (c < 128 && char.IsLetterOrDigit(c)) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            var k = sb.ToString().Trim('-'); if (k.Length > 60) k = k.Substring(0, 60).Trim('-');
            return k.Length == 0 ? "paket" : k;
        }

        /// <summary>
        /// Replaces each character the file system forbids in file names with "_", so an id maps to
        /// one file under the pack folder.
        /// </summary>
        private static string Safe(string s)
        {
            foreach (char b in Path.GetInvalidFileNameChars()) s = s.Replace(b, '_');
            return s;
        }
    }
}
