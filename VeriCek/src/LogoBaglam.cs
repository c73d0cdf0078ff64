/*
 * Decides which LOGO company and period to use and writes them into dataset sources that contain
 * {FIRMA}/{DONEM} placeholders. A selection is looked up first in a defined name of the active
 * workbook, then in a cached last-selection JSON file, then in the profile's kaynak.logo defaults.
 * A selection found outside the workbook is copied into it. When a source needs {DONEM} and none
 * is fixed, Coz asks the database for the period and caches the answer for five minutes.
 * Connection descriptions of the form VeriCek|logo|profile|company|period let ModelleriGuncelle
 * rename LG_ tables in existing OLEDB connections after the selection changes.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    /// <summary>
    /// LOGO tablo adları: LG_XXX_YY_ (XXX = firma, YY = dönem) ve LG_XXX_ (dönemsiz).
    /// Seçilen firma/dönem kitaba ve son seçim dosyasına yazılır; sorgulardaki {FIRMA}/{DONEM} yerine konur.
    /// </summary>
    public static class LogoBaglam
    {
        /// <summary>"Etkin dönem" seçimi: dönem tablolardan çözülür.</summary>
        public const string ETKIN = "*";

        /// <summary>
        /// Group 1 tells which placeholder matched, so one evaluator in Yerlestir handles both.
        /// </summary>
        private static readonly Regex YerTutucu = new Regex(@"\{(FIRMA|DONEM)\}", RegexOptions.Compiled);
        /// <summary>
        /// Example: "LG_001_27_STLINE" gives group 1 = "001" and group 2 = "27".
        /// </summary>
        internal static readonly Regex Donemli = new Regex(@"\bLG_(\d{3,4})_(\d{2})_", RegexOptions.Compiled);
        /// <summary>
        /// The negative lookahead keeps period tables out: "LG_001_ITEMS" matches but
        /// "LG_001_27_STLINE" does not.
        /// </summary>
        internal static readonly Regex Firmali = new Regex(@"\bLG_(\d{3,4})_(?!\d{2}_)", RegexOptions.Compiled);

        /// <summary>
        /// When built by Yeni, Firma is zero-padded to at least three digits and Donem is two
        /// digits, ETKIN or null; a null Firma means nothing is chosen.
        /// </summary>
        public sealed class Secim
        {
            public string Firma;
            public string Donem;
            public JObject Json() { return new JObject { ["firma"] = Firma, ["donem"] = Donem }; }
        }

        /// <summary>
        /// While this is null, EtkinKitap returns null, so workbook-stored selections are neither
        /// read nor written.
        /// </summary>
        public static Excel.Application Uygulama;
        /// <summary>
        /// AD stores "company|period" for KitapOku; AD_ETIKET stores the display label used by
        /// BaslikEtiketi formulas.
        /// </summary>
        private const string AD = "VC_LOGO";
        private const string AD_ETIKET = "VC_LOGO_ETIKET";

        /// <summary>Baktığı yer firma/dönem şablonunu içeriyorsa (SQL'de ya da adda) — seçici yalnız o zaman.</summary>
        public static bool Baglamli(JToken t)
        {
            // Accepts either a profile (uses its "kaynak") or a source object directly.
            var k = (t != null ? t["kaynak"] : null) as JObject ?? t as JObject;
            return k != null && (YerTutucu.IsMatch((string)k["sql"] ?? "") || YerTutucu.IsMatch((string)k["ad"] ?? ""));
        }

        private static bool DonemGerekir(JObject kaynak)
        {
            // Plain substring test on {DONEM} only; a source with just {FIRMA} needs no period.
            return ((string)kaynak["sql"] ?? "").Contains("{DONEM}") || ((string)kaynak["ad"] ?? "").Contains("{DONEM}");
        }

        /// <summary>
        /// Trims, maps empty to null and pads to three digits: "1" gives "001", "1234" stays
        /// "1234"; anything other than 1-4 digits throws a localized error.
        /// </summary>
        public static string Firma(string v)
        {
            v = (v ?? "").Trim();
            if (v.Length == 0) return null;
            if (!Regex.IsMatch(v, "^[0-9]{1,4}$")) throw new Exception(L.T("Firma no yalnız rakam olmalı (örn. 1 ya da 001).", "Company no must be digits only (e.g. 1 or 001)."));
            return int.Parse(v).ToString("000");
        }

        /// <summary>
        /// "*" passes through unchanged; "1" gives "01"; more than two digits or non-digits throw.
        /// </summary>
        public static string Donem(string v)
        {
            v = (v ?? "").Trim();
            if (v.Length == 0) return null;
            if (v == ETKIN) return ETKIN;
            if (!Regex.IsMatch(v, "^[0-9]{1,2}$")) throw new Exception(L.T("Dönem no 1-2 haneli rakam olmalı (örn. 1 ya da 01).", "Period no must be 1-2 digits (e.g. 1 or 01)."));
            return int.Parse(v).ToString("00");
        }

        public static Secim Yeni(string firma, string donem)
        {
            return new Secim { Firma = Firma(firma), Donem = Donem(donem) };
        }

        // ---- Son seçim ---------------------------------------------------

        private static string SonDosya()
        {
            return Path.Combine(Store.Root(""), "logo-secim.json");
        }

        /// <summary>
        /// Cache keyed by file path: the file is re-read only when the path changes, so edits made
        /// to it by other processes are not seen.
        /// </summary>
        private static string _sonYol;
        private static Secim _son;

        public static Secim SonSecim()
        {
            var yol = SonDosya();
            // A null result is cached as well, so a missing or unreadable file is read only once
            // per path.
            if (_sonYol == yol) return _son;
            Secim s = null;
            try
            {
                if (File.Exists(yol))
                {
                    var j = JObject.Parse(File.ReadAllText(yol, Encoding.UTF8));
                    s = Yeni((string)j["firma"], (string)j["donem"]);
                    // A stored selection without a company counts as no selection.
                    if (s.Firma == null) s = null;
                }
            }
            catch (Exception ex) { Log.Ex("LogoBaglam.SonSecim", ex); }
            _sonYol = yol;
            _son = s;
            return s;
        }

        public static void SonSecimYaz(Secim s)
        {
            var yol = SonDosya();
            // Errors here are not caught and reach the caller, e.g. Sec.
            Directory.CreateDirectory(Path.GetDirectoryName(yol));
            // UTF-8 without a byte order mark.
            File.WriteAllText(yol, s.Json().ToString(), new UTF8Encoding(false));
            _sonYol = yol;
            _son = s;
        }

        // ---- Kitapta etkin seçim ------------------------------------------

        public static Secim KitapOku(Excel.Workbook wb)
        {
            if (wb == null) return null;
            try
            {
                // Names.Item throws when the name is missing; the catch below turns that into
                // null.
                var d = (string)wb.Names.Item(AD).RefersTo ?? "";
                // Excel adı formül gibi saklar: ="001|27" (baştaki =, çevreleyen çift tırnak geliyor)
                var m = Regex.Match(d, @"^=""([0-9]{3,4})\|([0-9]{2}|\*|)""$");
                // An empty period part gives a null Donem, e.g. ="001|" reads back as company 001
                // with no period, which is how KitapYaz stores a null period.
                if (m.Success) return new Secim { Firma = m.Groups[1].Value, Donem = m.Groups[2].Value.Length > 0 ? m.Groups[2].Value : null };
            }
            catch { }
            return null;
        }

        public static void KitapYaz(Excel.Workbook wb, Secim s)
        {
            // Removes old names first; deleting a name that does not exist throws, and that is
            // ignored.
            foreach (var n in new string[] { AD, AD_ETIKET })
                try { wb.Names.Item(n).Delete(); } catch { }
            // Stored as a string-constant formula, which is the shape KitapOku parses; a null
            // Donem becomes an empty segment.
            wb.Names.Add(AD, @"=""" + s.Firma + "|" + s.Donem + @"""", false);
            wb.Names.Add(AD_ETIKET, @"=""" + Etiket(s) + @"""", false);
        }

        public static string Etiket(Secim s)
        {
            // Gives "001/27", "001/active period" for ETKIN, "001" without a period, or "" for
            // null.
            return s != null ? s.Firma + (s.Donem == null ? "" : "/" + (s.Donem == ETKIN ? L.T("etkin dönem", "active period") : s.Donem)) : "";
        }

        private static Excel.Workbook EtkinKitap()
        {
            // Any exception while reading ActiveWorkbook is treated as no workbook.
            try { return Uygulama?.ActiveWorkbook; } catch { return null; }
        }

        /// <summary>
        /// Kullanılacak firma/dönem: kitaptaki seçim, yoksa son seçim, o da yoksa profilin kaynak.logo değeri.
        /// secimiKullan=false: yalnız profilin kaynak.logo değeri.
        /// </summary>
        public static Secim Gecerli(JObject profil, bool secimiKullan = true)
        {
            // The defaults are parsed before anything else, so malformed kaynak.logo values throw
            // even when the workbook already holds a selection.
            var l = profil?["kaynak"] as JObject; l = l?["logo"] as JObject;
            var cizi = new Secim { Firma = Firma((string)l?["firma"]), Donem = Donem((string)l?["donem"]) };
            if (!secimiKullan)
            {
                if (cizi.Firma != null) return cizi;
                throw Secilmedi();
            }
            var wb = EtkinKitap();
            var k = KitapOku(wb);
            if (k != null) return k;
            // Falls back to the last selection, then to the profile defaults, but only if they
            // name a company.
            k = SonSecim() ?? (cizi.Firma != null ? cizi : null);
            if (k == null) throw Secilmedi();
            // Copies the fallback into the active workbook so the next call finds it there; write
            // errors are ignored.
            if (wb != null) { try { KitapYaz(wb, k); } catch { } }
            return k;
        }

        private static Exception Secilmedi()
        {
            return new Exception(L.T("LOGO firması seçilmemiş: panelin üstündeki firma seçiciden seçin.", "No LOGO company selected: pick one in the company picker at the top of the panel."));
        }

        /// <summary>
        /// Kullanılacak firma+dönem: dönem gerekiyorsa ve seçilmemişse ya da "etkin dönem" ise LOGO'dan çözülür.
        /// </summary>
        public static Secim Coz(JObject profil, bool secimiKullan = true)
        {
            // Requires the profile to have a "kaynak" object; the cast throws otherwise.
            var k = (JObject)profil["kaynak"];
            var s = Gecerli(profil, secimiKullan);
            string donem = null;
            if (DonemGerekir(k))
                donem = s.Donem == null || s.Donem == ETKIN ? EtkinDonem(profil, s.Firma) : s.Donem;
            return new Secim { Firma = s.Firma, Donem = donem };
        }

        /// <summary>Kaynağın sql/ad alanlarında {FIRMA}/{DONEM} yerine seçilen firma/dönem yazılmış kopyası.</summary>
        public static JObject Kaynak(JObject profil, bool secimiKullan = true)
        {
            var kaynak = profil?["kaynak"] as JObject;
            // Without placeholders the original object is returned rather than a copy; a null
            // source also comes back as null.
            if (!Baglamli(kaynak)) return kaynak;
            var s = Coz(profil, secimiKullan);
            // Works on a deep clone so the stored profile is not changed.
            var yeni = (JObject)kaynak.DeepClone();
            foreach (var f in new string[] { "sql", "ad" })
                if (yeni[f] != null) yeni[f] = Yerlestir((string)yeni[f], s);
            yeni.Remove("logo");
            return yeni;
        }

        public static string Yerlestir(string sql, Secim s)
        {
            // For {DONEM}, a null period throws; the company is normalized once more through
            // Firma.
            return YerTutucu.Replace(sql ?? "", m => m.Groups[1].Value == "FIRMA"
                ? Firma(s.Firma)
                : Donem(s.Donem) ?? throw new Exception(L.T("LOGO dönemi seçilmemiş.", "No LOGO period selected.")));
        }

        /// <summary>Somut LG_ tablo adlarını seçilen firma/dönem için {FIRMA}/{DONEM} yer tutucularına çevirir.</summary>
        public static string YerTutucuya(string sql, string firma, string donem)
        {
            // A null period still converts company-only tables. Numbers are compared as strings,
            // so firma must be in the same padded form as the SQL text.
            if (string.IsNullOrEmpty(sql) || firma == null) return sql;
            // Only tables matching both the company and the period change: with 001/27,
            // "LG_001_27_X" becomes "LG_{FIRMA}_{DONEM}_X" and "LG_001_26_X" is left as is.
            sql = Donemli.Replace(sql, m => m.Groups[1].Value == firma && donem != null && m.Groups[2].Value == donem
                ? "LG_{FIRMA}_{DONEM}_" : m.Value);
            // Runs second: period tables already replaced no longer have digits, and unreplaced
            // ones are skipped by the lookahead.
            return Firmali.Replace(sql, m => m.Groups[1].Value == firma ? "LG_{FIRMA}_" : m.Value);
        }

        // Etkin dönem her hesaplamada bir LOGO sorgusu değil: 5 dk önbellek.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<DateTime, string>> _etkin
            = new System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<DateTime, string>>();

        public static string EtkinDonem(JObject profil, string firma)
        {
            var b = (JObject)profil["baglanti"];
            var anahtar = (string)b?["sunucu"] + "|" + (string)b?["veritabani"] + "|" + firma;
            Tuple<DateTime, string> o;
            // Key is server|database|company. Entries younger than five minutes by UTC are reused;
            // older ones are overwritten, never removed.
            if (_etkin.TryGetValue(anahtar, out o) && (DateTime.UtcNow - o.Item1).TotalMinutes < 5) return o.Item2;
            using (var c = new SqlConnection(Conn.SqlClientCs(b, (string)profil["id"], (string)profil["sifre"]))) { c.Open();
                // Takes the row with the highest ACTIVE value, and the highest period number among
                // ties.
                using (var cmd = new SqlCommand("SELECT TOP 1 NR FROM L_CAPIPERIOD WHERE FIRMNR=@f ORDER BY ACTIVE DESC, NR DESC", c))
                { cmd.Parameters.AddWithValue("@f", int.Parse(firma)); var sn = cmd.ExecuteScalar(); if (sn == null || sn is DBNull) throw new Exception(L.T("LOGO'da bu firmanın dönemi yok: ", "LOGO has no period for this company: ") + firma);
                    // Padded to two digits, e.g. 5 gives "05", and cached with the current UTC
                    // time.
                    var d = Convert.ToInt32(sn).ToString("00"); _etkin[anahtar] = Tuple.Create(DateTime.UtcNow, d); return d; } }
        }

        // ---- Durum / komutlar ---------------------------------------------

        public static JObject OrnekVeriSeti()
        {
            // The first stored profile whose source has placeholders; its connection is used to
            // list companies and periods.
            return Store.List("profiller").FirstOrDefault(p => Baglamli(p));
        }

        public static bool VarMi() { return OrnekVeriSeti() != null; }

        public static JArray Firmalar() { var s = Ornek(); return Templates.LogoFirms((JObject)s["baglanti"], null, (string)s["id"]); }
        public static JArray Donemler(int firma) { var s = Ornek(); return Templates.LogoPeriods((JObject)s["baglanti"], null, firma, (string)s["id"]); }

        /// <summary>Firma/dönem listelerinin sorulacağı örnek veri seti.</summary>
        static JObject Ornek()
        {
            return OrnekVeriSeti() ?? throw new Exception(L.T("Firma seçicili veri seti yok.", "There is no company-picker dataset."));
        }


        /// <summary>
        /// Same priority as Gecerli but read-only. Nothing is written to the workbook, and a
        /// failure in the defaults is swallowed. "kaynak" reports where the selection came from:
        /// "kitap", "son" or "varsayilan".
        /// </summary>
        public static JObject Durum()
        {
            var wb = EtkinKitap();
            var k = KitapOku(wb);
            string kaynak = "kitap";
            if (k == null) { k = SonSecim(); kaynak = "son"; }
            if (k == null)
            {
                var ors = OrnekVeriSeti();
                // With secimiKullan false only the defaults of the sample profile count; Gecerli
                // throws when they have no company.
                if (ors != null) { try { k = Gecerli(ors, false); kaynak = "varsayilan"; } catch { k = null; } }
            }
            return new JObject
            {
                ["logoDurum"] = true,
                ["ok"] = true,
                ["var"] = VarMi(),
                ["kitap"] = wb != null,
                ["secim"] = k?.Json(),
                ["kaynak"] = k == null ? null : kaynak,
                ["etiket"] = Etiket(k)
            };
        }

        /// <summary>
        /// The file is written before the workbook, so a failing KitapYaz still leaves the new last
        /// selection saved. The period may be empty.
        /// </summary>
        public static JObject Sec(string firma, string donem)
        {
            var s = Yeni(firma, donem);
            if (s.Firma == null) throw new Exception(L.T("Firma seçin.", "Pick a company."));
            SonSecimYaz(s);
            var wb = EtkinKitap();
            if (wb != null) KitapYaz(wb, s);
            Log.Write("LogoBaglam.Sec " + s.Firma + "/" + (s.Donem ?? "-") + (wb != null ? " kitap=" + wb.Name : ""));
            return Durum();
        }

        /// <summary>Modelin bağlantı açıklaması: LOGO bağlamlıysa profil ve çözülen firma/dönem de yazılır.</summary>
        public static string ModelAciklama(JObject profil)
        {
            // Profiles without placeholders get the bare "VeriCek" description, which
            // ModelleriGuncelle skips.
            if (!Baglamli(profil)) return "VeriCek";
            var s = Coz(profil);
            // Example: "VeriCek|logo|p1|001|27", or "VeriCek|logo|p1|001|" when the source does
            // not need a period. Coz may query the database here.
            return "VeriCek|logo|" + (string)profil["id"] + "|" + s.Firma + "|" + s.Donem;
        }

        /// <summary>Açıklamadaki firma/dönem güncel seçimle uyuşmayan bağlantıların sorgularındaki tablo adlarını günceller.</summary>
        public static int ModelleriGuncelle(Excel.Workbook wb)
        {
            int n = 0;
            foreach (Excel.WorkbookConnection c in wb.Connections)
            {
                try
                {
                    var p = (c.Description ?? "").Split('|');
                    // Anything not in the five-part format or pointing to a deleted profile is
                    // skipped.
                    if (p.Length != 5 || p[0] != "VeriCek" || p[1] != "logo" || !Store.Exists("profiller", p[2])) continue;
                    var s = Coz(Store.Load("profiller", p[2]));
                    var donem = s.Donem ?? "";
                    // Unchanged selections leave the SQL as it is, so only connections that differ
                    // are rewritten.
                    if (s.Firma == p[3] && donem == p[4]) continue;   // seçilen firma/dönem hâlâ aynıysa SQL'e dokunma
                    Excel.OLEDBConnection o = c.OLEDBConnection;
                    string t = (string)o.CommandText;
                    // Period tables are renamed only if the old description had a period, e.g.
                    // 001/27 to 002/28 turns "LG_001_27_" into "LG_002_28_"; then "LG_001_ITEMS"
                    // becomes "LG_002_ITEMS".
                    if (p[4].Length > 0) t = Regex.Replace(t, @"\bLG_" + p[3] + "_" + p[4] + "_", "LG_" + s.Firma + "_" + donem + "_");
                    t = Regex.Replace(t, @"\bLG_" + p[3] + @"_(?!\d{2}_)", "LG_" + s.Firma + "_");
                    // The new description makes later runs skip this connection until the
                    // selection changes. Each failure is logged and the loop continues. n counts
                    // only rewritten connections.
                    o.CommandText = t; c.Description = "VeriCek|logo|" + p[2] + "|" + s.Firma + "|" + donem; n++;
                }
                catch (Exception ex) { Log.Ex("LogoBaglam.ModelleriGuncelle " + c.Name, ex); }
            }
            return n;
        }

        /// <summary>
        /// A1'deki düz metin başlığa VC_LOGO_ETIKET adına bağlı firma etiketini ekler (ad kitapta varsa).
        /// </summary>
        public static void BaslikEtiketi(Excel.Worksheet ws, bool baglamli)
        {
            if (!baglamli) return;
            // Names.Item throws when VC_LOGO_ETIKET is absent, which ends the method before A1 is
            // touched.
            try
            {
                ((Excel.Workbook)ws.Parent).Names.Item(AD_ETIKET);
                var a1 = (Excel.Range)ws.Cells[1, 1];
                string metin = Convert.ToString((object)a1.Formula);
                // Only plain text is changed. An empty cell or an existing formula, including one
                // from an earlier call, is left alone, so labels do not stack.
                if (string.IsNullOrEmpty(metin) || metin.StartsWith("=")) return;
                // Quotes are doubled inside the literal: Sales becomes ="Sales  ·  Company
                // "&VC_LOGO_ETIKET, shown as "Sales  ·  Company 001/27".
                a1.Formula = "=\"" + metin.Replace("\"", "\"\"") + "  ·  " + L.T("Firma ", "Company ") + "\"&VC_LOGO_ETIKET";
            }
            catch { }
        }

        /// <summary>Bir panonun döşemelerinden en az biri LOGO bağlamlı veri setine dayanan rapor mu.</summary>
        public static bool PanoBaglamli(JObject pano)
        {
            // A missing tile list counts as empty, giving false.
            foreach (JToken d in (pano?["dosemeler"] as JArray) ?? new JArray())
            {
                // Tiles whose report or dataset cannot be loaded are skipped; the first tile
                // backed by a placeholder dataset returns true.
                try { var r = Store.Load("raporlar", (string)d["raporId"]); if (Baglamli(Store.Load("profiller", (string)r["veriSetiId"]))) return true; }
                catch { }
            }
            return false;
        }
    }
}
