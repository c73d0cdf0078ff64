/*
 * Handles string actions sent with a JSON message and always returns a JSON string: Handle
 * lowercases the action and routes it to a private handler or to a helper class such as Store,
 * Katalog, Dagitim, Paketler, LogoBaglam or Lisans. Saved definitions live in four Store
 * collections (profiller, raporlar, panolar, abonelikler), and a report reaches its dataset
 * profile through its veriSetiId before SQL is built by Sql and run over SqlClient with a
 * connection string from Conn. Run draws results into Excel through Render or Dashboard, while the
 * other handlers return data to the caller. Errors come back in two ways: many handlers catch
 * their own exceptions and return a flagged object with ok=false, and anything they let through is
 * turned into an error object by Handle. The only state kept between calls is the last imported
 * pack file path, used by PkIce.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    public static class Engine
    {
        /// <summary>Son içe aktarılan paket dosyası; üzerine yazarak yeniden aktarmada kullanılır.</summary>
        static string _pkSonDosya;

        /// <summary>
        /// Entry point for every action; a null or unknown action falls through to the default
        /// branch, and the reply for a known action is whatever its handler serialises.
        /// </summary>
        public static string Handle(Excel.Application app, string action, JObject msg)
        {
            Log.Write("Engine.Handle: " + action);
            // The language value is copied onto L.Lang before dispatch, so it is set even when the
            // action itself later fails.
            if (msg?["lang"] != null) L.Lang = (string)msg["lang"];

            try
            {
                // A null action becomes an empty string here, so it reaches the default branch
                // instead of throwing, and matching ignores case, e.g. "Run" and "RUN" both reach
                // Run.
                switch ((action ?? "").ToLowerInvariant())
                {
                    case "ping":
                        string lang = "tr";
                        if (app != null)
                        {
                            // A UI language ID of 1055 gives "tr" and any other ID gives "en"; any
                            // failure while reading the Excel language settings also gives "tr",
                            // as does having no Excel application at all.
                            try { lang = app.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI) == 1055 ? "tr" : "en"; }
                            catch { lang = "tr"; }
                        }
                        // The excel field only reports whether an application object was passed
                        // in, not whether it still responds.
                        return new JObject { ["pong"] = true, ["excel"] = app != null, ["lang"] = lang }.ToString();

                    case "sqltest":
                        // Uses only the server name with Windows authentication; see SqlTest.
                        return SqlTest((string)msg["server"]);

                    case "surumac":
                        SurumDenetim.Ac("https://vendor.example/Products/vericek");
                        return new JObject { ["surumAcildi"] = true }.ToString();

                    // Read-only actions from here on mostly let their exceptions reach the catch
                    // blocks at the end of Handle, which build the error reply.
                    case "list":   return BuildList();
                    case "meta":   return Meta(msg);
                    case "lookup": return Lookup(msg);
                    case "run":    return Run(app, msg);
                    case "dblist": return DbList(msg);
                    case "contest":return ConTest(msg);

                    case "preview": return Preview(msg);
                    case "load":    return LoadOne(msg);
                    case "save":    return Save(msg);
                    case "savereport": return SaveReport(msg);
                    case "savepano": return SavePano(msg);
                    case "del":     return Del(msg);
                    case "restore": return Restore(msg);
                    case "cols":    return Cols(msg);
                    case "dscols":  return DsCols(msg);
                    case "fxinsert": return FxInsert(app, msg);

                    // katayar changes the catalog root and then returns the freshly listed
                    // catalog, so the caller sees the new folder's contents in one round trip.
                    case "katlist": return Katalog.Liste().ToString();
                    case "katayar": Katalog.SetRoot((string)msg["klasor"]); return Katalog.Liste().ToString();
                    // overwrite counts as true only when it is present and converts to true; KatOp
                    // turns a failure into a katYayin-flagged error instead of a plain one.
                    case "katyayinla": return KatOp(() => Katalog.Yayinla((string)msg["kind"], (string)msg["id"], msg["overwrite"] != null && (bool)msg["overwrite"]), "katYayin");
                    case "katal": return KatOp(() => Katalog.Al((string)msg["kind"], (string)msg["id"], msg["overwrite"] != null && (bool)msg["overwrite"]), "katAl");
                    // Unlike the publish and take actions, removal is not wrapped, so its errors
                    // come back through Handle's generic catch.
                    case "katkaldir": return Katalog.Kaldir((string)msg["kind"], (string)msg["id"]).ToString();

                    case "ablist": return AbList();
                    case "abload": return new JObject { ["abLoaded"] = true, ["data"] = Store.Load("abonelikler", (string)msg["id"]) }.ToString();
                    case "absave": return AbSave(msg);
                    // After deleting, the whole subscription list is rebuilt and returned,
                    // including task and SMTP status.
                    case "abdel":  Store.Delete("abonelikler", (string)msg["id"]); return AbList();
                    // The subscription is run immediately with the current local time as its
                    // reference time.
                    case "abrun":  return new JObject { ["abRan"] = true, ["sonuc"] = Dagitim.RunOne((string)msg["id"], DateTime.Now) }.ToString();
                    case "smtpget": return SmtpGet();
                    // The password is passed separately from the settings object, and the reply is
                    // SmtpGet, which reports only whether a password is stored.
                    case "smtpsave": Dagitim.SmtpSave((JObject)msg["smtp"], (string)msg["sifre"]); return SmtpGet();
                    case "smtptest": return SmtpTest(msg);
                    case "taskinstall": return TaskOp(() => Dagitim.TaskInstall());
                    case "taskremove":  return TaskOp(() => Dagitim.TaskRemove());
                    case "refreshall": return Refresh.All(app).ToString();

                    case "tpllist":    return new JObject { ["tplList"] = true, ["items"] = Templates.List(), ["kurulu"] = Paketler.Kurulu() }.ToString();
                    case "pkkaldir":   return PkOp("paketKaldir", () => Paketler.Kaldir((string)msg["anahtar"]));
                    case "pkgerial":   return PkOp("paketGeriAl", () => Paketler.GeriAl(msg["silinen"] as JArray));
                    case "pkcoz":      return PkOp("paketCoz", () => Paketler.Coz(msg));
                    case "pkkaydet":   return PkOp("paketKaydet", () => Paketler.Kaydet(msg));
                    case "pkice":      return PkIce(msg);
                    case "pkdis":      return PkDis(msg);
                    case "pksil": return PkOp("paketSil", () => Paketler.Sil((string)msg["id"]));
                    case "tplfirms":   return TplFirms(msg);
                    case "tplperiods": return TplPeriods(msg);
                    case "tplinstall": return TplInstall(msg);
                    case "logodurum":     return LogoOp("logoDurum", () => LogoBaglam.Durum());
                    case "logofirmalar":  return LogoOp("logoFirmalar", () => new JObject { ["items"] = LogoBaglam.Firmalar() });
                    // The extra object carries the requested firma, so a failed period lookup
                    // still tells the caller which company it was for.
                    case "logodonemler":  return LogoOp("logoDonemler", () => new JObject { ["firma"] = msg["firma"], ["items"] = LogoBaglam.Donemler((int)msg["firma"]) }, new JObject { ["firma"] = msg["firma"] });
                    case "logosec":       return LogoSec(app, msg);
                    case "pkbaglamla":    return PkOp("paketBaglamla", () => Paketler.Baglamla((string)msg["anahtar"]));

                    // tazele counts as true only when present and true; anything else asks
                    // Lisans.Durum with false.
                    case "lisans":        return LisansYanit(Lisans.Durum(msg["tazele"]?.Value<bool>() == true));
                    case "lisanskayit":   return LisansYanit(Lisans.Istek(new JObject { ["op"] = "kayit" }));
                    case "lisansdosya":   return LisansDosya();
                    case "lisansac":      return LisansAc();

                    // The original action text, not the lowercased one, is appended to the
                    // message; for a null action nothing is appended.
                    default: return Err(L.T("bilinmeyen eylem: ", "unknown action: ") + action);
                }
            }
            catch (LisansException lx)
            {
                // LisansException thrown by Lisans.Gerekli in Run lands here; the reply carries
                // lisans=true so the caller can tell a licence gate from an ordinary failure.
                // TplInstall calls Lisans.Gerekli inside its own try, so its licence failures come
                // back as installed/ok=false without this flag.
                Log.Write("Lisans kapisi: " + lx.Modul + " -> " + lx.Message);
                return new JObject { ["error"] = lx.Message, ["lisans"] = true }.ToString();
            }
            catch (Exception ex) { Log.Ex("Engine." + action, ex); return Err(ex.Message); }
        }

        /// <summary>
        /// Builds three summary lists from Store in one reply; a missing ad falls back to the id, a
        /// missing report tip to "tablo", and a dashboard without a dosemeler array counts 0 tiles.
        /// </summary>
        static string BuildList()
        {
            var items = new JArray();
            foreach (var p in Store.List("profiller"))
                items.Add(new JObject { ["id"] = (string)p["id"], ["ad"] = (string)(p["ad"] ?? p["id"]), ["kategori"] = (string)(p["kategori"] ?? "") });
            var rlist = new JArray();
            foreach (var r in Store.List("raporlar"))
                rlist.Add(new JObject { ["id"] = (string)r["id"], ["ad"] = (string)(r["ad"] ?? r["id"]), ["tip"] = (string)(r["tip"] ?? "tablo") });
            var plist = new JArray();
            foreach (var p in Store.List("panolar"))
                plist.Add(new JObject { ["id"] = (string)p["id"], ["ad"] = (string)(p["ad"] ?? p["id"]), ["adet"] = (p["dosemeler"] as JArray)?.Count ?? 0 });

            return new JObject { ["veriSetleri"] = items, ["raporlar"] = rlist, ["panolar"] = plist }.ToString();
        }

        /// <summary>
        /// Returns what the caller needs to show the filter panel for a dataset or a saved report,
        /// with date-range filters already filled in from the data.
        /// </summary>
        static string Meta(JObject msg)
        {
            // Any kind other than "report" (case-insensitive) is treated as a dataset id,
            // including a missing kind.
            string kind = ((string)msg["kind"] ?? "ds").ToLower();
            string id = (string)msg["id"];
            JObject profil; string mode; string veriSetiId;
            JObject raporFiltre = null; string raporAd = null;

            // For a report, the mode comes from the stored report's tip and the dataset from its
            // veriSetiId; the message's mode is ignored.
            if (kind == "report")
            {
                var rapor = Store.Load("raporlar", id);
                veriSetiId = (string)rapor["veriSetiId"];
                raporAd = (string)(rapor["ad"] ?? id);
                profil = Store.Load("profiller", veriSetiId);
                mode = ((string)rapor["tip"] ?? "tablo").ToLower();
                raporFiltre = rapor["filtre"] as JObject;
            }
            else
            {
                profil = Store.Load("profiller", id);
                mode = ((string)msg["mode"] ?? "tablo").ToLower();
                veriSetiId = id;
            }
            // NormalizeFiltreler produces the array that FillDateDefaults then changes in place,
            // so the defaults it writes go straight into the reply.
            var fdef = NormalizeFiltreler(profil["filtreler"]);
            FillDateDefaults(profil, fdef);
            var o = new JObject
            {
                ["meta"] = true, ["ad"] = (string)profil["ad"],
                ["mode"] = mode, ["veriSetiId"] = veriSetiId,
                ["filtreler"] = fdef
            };
            if (kind == "report")
            {
                o["raporId"] = id;
                o["raporAd"] = raporAd;
                // The report is loaded a second time here to read its gruplu value, which may be
                // absent and then appears as null.
                o["gruplu"] = Store.Load("raporlar", id)["gruplu"];
            }
            // Conditions saved with the report are sent as varsayilan only when the report's
            // filtre holds a kosullar array; dataset requests never get this field.
            var defs = raporFiltre?["kosullar"] as JArray;
            if (defs != null) o["varsayilan"] = defs;
            return o.ToString();
        }

        internal static JArray NormalizeFiltreler(JToken f) => Sql.NormalizeFiltreler(f);

        /// <summary>Tarih aralığı filtresinde t1 yoksa: kaynaktaki en yeni tarihin yılının başı – en yeni tarih;
        /// okunamazsa içinde bulunulan yılın başı – bugün.</summary>
        static void FillDateDefaults(JObject profil, JArray defs)
        {
            // Opens a separate SQL connection for each date-range filter that lacks t1, so a
            // profile with two such filters queries the source twice.
            foreach (var d in defs)
            {
                // Only filters of tip tarihAralik without a t1 are touched; one that already has
                // t1 keeps both t1 and t2, while one with only t2 gets t2 overwritten.
                if ((string)d["tip"] != "tarihAralik" || d["t1"] != null) continue;
                string kol = (string)d["kolon"];
                string dMin = null, dMax = null;
                try {
                    using (var cn = new SqlConnection(Conn.SqlClientCs((JObject)profil["baglanti"], (string)profil["id"])))
                    {
                        cn.Open();
                        // The MAX query is built over the source as resolved by LogoBaglam.Kaynak,
                        // so it reads the same table or query that rendering uses.
                        using (var cmd = new SqlCommand(Sql.MaxDateSql(LogoBaglam.Kaynak(profil, true), kol), cn))
                        {
                            cmd.CommandTimeout = 30;
                            // A null or DBNull result, such as an empty table, leaves dMin unset
                            // so the current-year fallback below applies.
                            object r = cmd.ExecuteScalar();
                            if (r != null && r != DBNull.Value)
                            {
                                var mx = Convert.ToDateTime(r);
                                // Example: if the newest value falls on 15 August of year Y, t1
                                // becomes Y-01-01 and t2 becomes Y-08-15, both in yyyy-MM-dd form.
                                dMin = new DateTime(mx.Year, 1, 1).ToString("yyyy-MM-dd");
                                dMax = mx.ToString("yyyy-MM-dd");
                            }
                        }
                    }
                } catch { /* okunamazsa varsayılan yine doldurulur */ }
                // Used on any connection or query failure and on an empty result: t1 is 1 January
                // of the current year and t2 is today's date.
                if (dMin == null) { dMin = new DateTime(DateTime.Now.Year, 1, 1).ToString("yyyy-MM-dd"); dMax = DateTime.Now.ToString("yyyy-MM-dd"); }
                d["t1"] = dMin; d["t2"] = dMax;
            }
        }

        /// <summary>
        /// Serves value lookups for a filter column: a report id is first resolved to its dataset
        /// profile, then Sql.BuildLookup builds a parameterised query.
        /// </summary>
        static string Lookup(JObject msg)
        {
            string kind = ((string)msg["kind"] ?? "ds").ToLower();
            string id = (string)msg["id"];
            var profil = kind == "report"
                ? Store.Load("profiller", (string)Store.Load("raporlar", id)["veriSetiId"])
                : Store.Load("profiller", id);

            string kolon = (string)msg["kolon"];
            string adKolon = (string)msg["adKolon"];
            string q = (string)msg["q"];
            // set means the caller wants the full value list for a set filter, which raises the
            // row cap from 50 to 500; a missing set counts as false.
            bool set = msg["set"] != null && (bool)msg["set"];
            int limit = set ? 500 : 50;

            var r = Sql.BuildLookup(LogoBaglam.Kaynak(profil, true), kolon, adKolon, q, set, limit);
            var arr = new JArray();
            using (var cn = new SqlConnection(Conn.SqlClientCs((JObject)profil["baglanti"], (string)profil["id"])))
            {
                cn.Open();
                using (var cmd = new SqlCommand(r.Sql, cn))
                {
                    cmd.CommandTimeout = 60;
                    // Null parameter values are sent as DBNull, because SqlClient would otherwise
                    // leave a null-valued parameter without a value.
                    foreach (var kv in r.Pars) cmd.Parameters.AddWithValue(kv.Key, kv.Value ?? DBNull.Value);
                    // When adKolon is given, the query is expected to return a second column
                    // holding the display name, stored as "a" next to the key "k".
                    bool ciftli = !string.IsNullOrEmpty(adKolon);
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                        {
                            // NULL keys are sent as empty strings, so several NULL rows would all
                            // look like the same empty value.
                            var item = new JObject { ["k"] = rd.IsDBNull(0) ? "" : Convert.ToString(rd.GetValue(0)) };
                            if (ciftli) item["a"] = rd.IsDBNull(1) ? "" : Convert.ToString(rd.GetValue(1));
                            arr.Add(item);
                        }
                }
            }
            Log.Write("Lookup " + kolon + " set=" + set + " q=" + q + " -> " + arr.Count + " deger");
            // reqId is echoed unchanged so the caller can match this reply to its request when
            // several lookups are in flight.
            return new JObject { ["lookup"] = true, ["reqId"] = msg["reqId"], ["items"] = arr }.ToString();
        }

        /// <summary>
        /// Draws a dataset, report or dashboard into Excel; the licence check comes first, so an
        /// unlicensed call never reads the Store.
        /// </summary>
        static string Run(Excel.Application app, JObject msg)
        {
            Lisans.Gerekli("VERICEK.RAPOR.001");
            string kind = ((string)msg["kind"] ?? "ds").ToLower();
            string id = (string)msg["id"];
            JObject profil; string mode;
            JObject filter = null;

            if (kind == "pano")
            {
                // Dashboards are handed whole to Dashboard.Render and ignore the message's filter,
                // mode and gruplu values.
                var pano = Store.Load("panolar", id);
                Dashboard.Render(app, pano, null);
                return new JObject { ["ok"] = true }.ToString();
            }
            if (kind == "report")
            {
                var rapor = Store.Load("raporlar", id);
                profil = Store.Load("profiller", (string)rapor["veriSetiId"]);
                mode = ((string)rapor["tip"] ?? "tablo").ToLower();
                filter = BuildFiltre(profil, rapor["filtre"] as JObject, msg);
                // A gruplu in the message takes precedence over the report's, but it is applied
                // only when the chosen value is a JSON boolean; the change affects only the
                // in-memory profile, which Run never saves.
                var gj = msg["gruplu"] ?? rapor["gruplu"];
                if (gj != null && gj.Type == JTokenType.Boolean) profil["gruplu"] = gj;
            }
            else
            {
                profil = Store.Load("profiller", id);
                mode = ((string)msg["mode"] ?? "tablo").ToLower();
                filter = BuildFiltre(profil, null, msg);
                // For a dataset the message's gruplu is cast to bool, so a value that cannot be
                // converted throws and is reported by Handle.
                if (msg["gruplu"] != null) profil["gruplu"] = (bool)msg["gruplu"];
            }

            // Only the mode "pivot" produces a pivot; every other value, including "tablo" and
            // unknown values, draws a table.
            if (mode == "pivot") Render.RenderPivot(app, profil, filter);
            else                 Render.RenderTable(app, profil, filter);

            return new JObject { ["ok"] = true }.ToString();
        }

        /// <summary>Çalıştırmada gelen filtre: mesajdaki koşullar esas; yoksa ya da boşsa
        /// rapor tanımındakiler kullanılır.</summary>
        static JObject BuildFiltre(JObject profil, JObject raporFiltre, JObject msg)
        {
            // Example: a message with an empty kosullar array and a report with two saved
            // conditions yields those two conditions; if neither side has any, the result holds an
            // empty kosullar array rather than null.
            JArray kos = (msg["filter"] as JObject)?["kosullar"] as JArray;
            if (kos == null || kos.Count == 0) kos = raporFiltre?["kosullar"] as JArray;
            return new JObject { ["kosullar"] = kos ?? new JArray() };
        }

        /// <summary>
        /// Lists user databases for a connection being edited, using a master-database connection
        /// string built from the unsaved connection and the typed password.
        /// </summary>
        static string DbList(JObject msg)
        {
            var baglanti = (JObject)msg["baglanti"];
            var sifre = (string)msg["sifre"];
            try
            {
                using (var cn = new SqlConnection(Conn.MasterCs(baglanti, sifre)))
                {
                    cn.Open();
                    var arr = new JArray();
                    // database_id above 4 skips SQL Server's system databases (master, tempdb,
                    // model, msdb); user databases are returned sorted by name.
                    using (var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id>4 ORDER BY name", cn))
                    using (var rd = cmd.ExecuteReader()) while (rd.Read()) arr.Add(rd.GetString(0));
                    return new JObject { ["dblist"] = true, ["ok"] = true, ["databases"] = arr }.ToString();
                }
            }
            catch (Exception ex)
            {
                // Failures are reported inside a dblist-flagged reply so the caller can show them
                // next to the connection form.
                return new JObject { ["dblist"] = true, ["ok"] = false, ["error"] = ex.Message }.ToString();
            }
        }

        static string ConTest(JObject msg)
        {
            var baglanti = (JObject)msg["baglanti"];
            try
            {
                // The "_test" name is passed where saved profiles pass their id, together with the
                // password typed in the form, so the test uses what was typed.
                using (var cn = new SqlConnection(Conn.SqlClientCs(baglanti, "_test", (string)msg["sifre"])))
                {
                    cn.Open();
                    // SELECT 1 proves that login and database access work without touching any
                    // user table.
                    using (var cmd = new SqlCommand("SELECT 1", cn)) cmd.ExecuteScalar();
                }
                return new JObject { ["test"] = true, ["ok"] = true }.ToString();
            }
            catch (Exception ex)
            {
                return new JObject { ["test"] = true, ["ok"] = false, ["error"] = ex.Message }.ToString();
            }
        }

        static string Preview(JObject msg)
        {
            var baglanti = (JObject)msg["baglanti"];
            var kaynak = (JObject)msg["kaynak"];
            try
            {
                // The unsaved connection, source and password are wrapped in a temporary profile
                // so LogoBaglam.Kaynak can resolve the source exactly as it would for a saved one;
                // a missing id becomes "_preview".
                kaynak = LogoBaglam.Kaynak(new JObject { ["id"] = (string)msg["id"] ?? "_preview", ["baglanti"] = baglanti, ["kaynak"] = kaynak, ["sifre"] = msg["sifre"] }, true);
                // 50 is passed as the row count to Sql.PreviewSql.
                string sql = Sql.PreviewSql(kaynak, 50);
                using (var cn = new SqlConnection(Conn.SqlClientCs(baglanti, "_preview", (string)msg["sifre"])))
                {
                    cn.Open();
                    using (var cmd = new SqlCommand(sql, cn))
                    {
                        cmd.CommandTimeout = 60;
                        using (var rd = cmd.ExecuteReader())
                        {
                            int n = rd.FieldCount;
                            var cols = new JArray();
                            for (int i = 0; i < n; i++) cols.Add(rd.GetName(i));
                            var rows = new JArray();
                            while (rd.Read())
                            {
                                var row = new JArray();
                                // Every cell is converted to a string and NULL becomes "", so
                                // column types are not kept in the preview.
                                for (int i = 0; i < n; i++) row.Add(rd.IsDBNull(i) ? "" : Convert.ToString(rd.GetValue(i)));
                                rows.Add(row);
                            }
                            Log.Write("Preview -> " + cols.Count + " kolon, " + rows.Count + " satir");
                            return new JObject { ["preview"] = true, ["kolonlar"] = cols, ["satirlar"] = rows }.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is returned under the preview flag, so the preview pane receives it
                // rather than a generic error reply.
                return new JObject { ["preview"] = true, ["error"] = ex.Message }.ToString();
            }
        }

        static string LoadOne(JObject msg)
        {
            string kind = ((string)msg["kind"] ?? "ds").ToLower();
            // Maps kind to a Store collection: "report" to raporlar, "pano" to panolar, anything
            // else (including missing) to profiller.
            string sub = kind == "report" ? "raporlar" : kind == "pano" ? "panolar" : "profiller";
            var o = Store.Load(sub, (string)msg["id"]);
            return new JObject { ["loaded"] = true, ["data"] = o }.ToString();
        }

        static string Save(JObject msg)
        {
            var profil = (JObject)msg["profil"];
            if (profil == null) return Err(L.T("veri seti yok", "no dataset"));

            // The id is taken from the message, then from the profile, and only then made from the
            // name with Store.Slug; it must be settled before the password is stored because
            // Cred.Write is keyed by it.
            string id = (string)msg["id"];
            if (string.IsNullOrEmpty(id)) id = (string)profil["id"];
            if (string.IsNullOrEmpty(id)) id = Store.Slug("profiller", (string)profil["ad"]);

            var baglanti = profil["baglanti"] as JObject;
            if (baglanti != null)
            {
                // A missing auth value counts as windows authentication, which stores no password.
                string auth = ((string)baglanti["auth"] ?? "windows").ToLower();
                if (auth == "sql")
                {
                    string sifre = (string)msg["sifre"];
                    // An empty password leaves any password already stored for this id untouched,
                    // so the profile can be edited without typing it again.
                    if (!string.IsNullOrEmpty(sifre))
                        Cred.Write(id, (string)baglanti["kullanici"], sifre);
                }
            }
            profil.Remove("sifre"); // Düz dosyaya yazma

            var ksrc = profil["kaynak"] as JObject;
            // Applies only when LogoBaglam.Baglamli reports that the source needs a binding and
            // the source has no logo object yet.
            if (ksrc != null && LogoBaglam.Baglamli(ksrc) && !(ksrc["logo"] is JObject))
            {
                // No binding yet: carry the old one → current session → none.
                var eskiLogo = Store.Exists("profiller", id) ? Store.Load("profiller", id)["kaynak"]?["logo"] as JObject : null;
                var sec = LogoBaglam.SonSecim();
                if (eskiLogo != null) ksrc["logo"] = eskiLogo.DeepClone();
                else if (sec != null) ksrc["logo"] = new JObject { ["firma"] = sec.Firma, ["donem"] = sec.Donem == "*" ? null : sec.Donem };
            }

            // Store.Save receives the profile after the password has been removed and the binding
            // added.
            Store.Save("profiller", id, profil);
            Log.Write("Save -> " + id);
            return new JObject { ["saved"] = true, ["ok"] = true, ["id"] = id }.ToString();
        }

        /// <summary>Rapor tanımı kaydeder; adı ve geçerli bir veri seti gerekir.</summary>
        static string SaveReport(JObject msg)
        {
            var rapor = msg["rapor"] as JObject;
            if (rapor == null) return Err(L.T("rapor yok", "no report"));

            string ad = (string)rapor["ad"];
            // Whitespace-only names count as missing.
            if (string.IsNullOrWhiteSpace(ad)) return Err(L.T("rapor adı gerekli", "report name is required"));

            string vsId = (string)rapor["veriSetiId"];
            // The dataset must already exist in profiller, so a report cannot be saved ahead of
            // its dataset.
            if (string.IsNullOrWhiteSpace(vsId) || !Store.Exists("profiller", vsId))
                return Err(L.T("geçersiz veri seti: ", "invalid dataset: ") + vsId);

            string id = (string)msg["id"];
            if (string.IsNullOrEmpty(id)) id = (string)rapor["id"];
            if (string.IsNullOrEmpty(id)) id = Store.Slug("raporlar", ad);

            string tip = ((string)rapor["tip"] ?? "tablo").ToLower();
            // Any tip other than "pivot" is saved as "tablo"; e.g. "PIVOT" becomes "pivot" and
            // "chart" becomes "tablo".
            rapor["tip"] = tip == "pivot" ? "pivot" : "tablo";
            // Reports always leave here with a filtre object, so Meta and Run can read
            // filtre.kosullar without another null check.
            if (!(rapor["filtre"] is JObject))
                rapor["filtre"] = new JObject { ["kosullar"] = new JArray() };

            Store.Save("raporlar", id, rapor);
            Log.Write("SaveReport -> " + id + " (" + ad + ")");
            return new JObject { ["savedReport"] = true, ["ok"] = true, ["id"] = id, ["ad"] = ad }.ToString();
        }

        /// <summary>Pano tanımı kaydeder — adı ve en az bir döşeme gerekli, her rapor ref'i var mı denetlenir.</summary>
        static string SavePano(JObject msg)
        {
            var pano = msg["pano"] as JObject;
            if (pano == null) return Err(L.T("pano yok", "no dashboard"));

            string ad = (string)pano["ad"];
            if (string.IsNullOrWhiteSpace(ad)) return Err(L.T("pano adı gerekli", "dashboard name is required"));

            var doseme = pano["dosemeler"] as JArray;
            if (doseme == null || doseme.Count == 0) return Err(L.T("en az bir döşeme ekleyin", "add at least one tile"));
            // Stops at the first tile whose raporId is missing, blank or not found in raporlar;
            // nothing is saved in that case.
            foreach (var d in doseme)
            {
                string raporId = (string)d["raporId"];
                if (string.IsNullOrWhiteSpace(raporId) || !Store.Exists("raporlar", raporId))
                    return Err(L.T("döşeme geçersiz rapora bağlı: ", "tile is linked to an invalid report: ") + (raporId ?? L.T("(boş)", "(empty)")));
            }

            // Same id order as the other save handlers: message id, then the stored object's id,
            // then a slug from the name.
            string id = (string)msg["id"];
            if (string.IsNullOrEmpty(id)) id = (string)pano["id"];
            if (string.IsNullOrEmpty(id)) id = Store.Slug("panolar", ad);

            Store.Save("panolar", id, pano);
            Log.Write("SavePano -> " + id + " (" + ad + ", " + doseme.Count + " doseme)");
            return new JObject { ["savedPano"] = true, ["ok"] = true, ["id"] = id, ["ad"] = ad }.ToString();
        }

        static string Del(JObject msg)
        {
            // The collection name is taken from the message as given, defaulting to profiller;
            // deleting does not check whether reports or dashboards still refer to the id.
            string sub = (string)msg["sub"] ?? "profiller";
            string id = (string)msg["id"];
            Store.Delete(sub, id);
            return new JObject { ["ok"] = true, ["deleted"] = id, ["sub"] = sub }.ToString();
        }

        static string Restore(JObject msg)
        {
            // Store.Restore receives the same collection and id as a delete would use, so the pair
            // must match the earlier Del call.
            Store.Restore((string)msg["sub"] ?? "profiller", (string)msg["id"]);
            return new JObject { ["restored"] = true, ["ok"] = true }.ToString();
        }

        /// <summary>
        /// Returns a report's column names and the dataset's measure labels, for example to fill
        /// choices for a dashboard tile.
        /// </summary>
        static string Cols(JObject msg)
        {
            var rapor  = Store.Load("raporlar", (string)msg["raporId"]);
            var profil = Store.Load("profiller", (string)rapor["veriSetiId"]);

            var cols = new JArray();
            try
            {
                using (var cn = new SqlConnection(Conn.SqlClientCs((JObject)profil["baglanti"], (string)profil["id"])))
                {
                    cn.Open();
                    // SchemaOnly makes the reader return column metadata without fetching rows.
                    using (var cmd = new SqlCommand(Sql.PreviewSql(LogoBaglam.Kaynak(profil, true), 1), cn))
                    using (var rd = cmd.ExecuteReader(System.Data.CommandBehavior.SchemaOnly))
                        for (int i = 0; i < rd.FieldCount; i++) cols.Add(rd.GetName(i));
                }
            }
            catch (Exception ex) { Log.Ex("Engine.Cols", ex); }

            var olculer = new JArray();
            var olc = profil["kolonlar"]?["olculer"] as JArray;
            if (olc != null) foreach (var o in olc)
                olculer.Add((string)(o["etiket"] ?? o["kolon"]));
            return new JObject { ["cols"] = true, ["raporId"] = msg["raporId"], ["items"] = cols, ["olculer"] = olculer }.ToString();
        }

        // ---------- Dağıtım: abonelik / SMTP / zamanlanmış görev ----------

        /// <summary>Aboneliklerin özet listesi; zamanlanmış görevin durumu ve SMTP hazır mı.</summary>
        static string AbList()
        {
            var items = new JArray();
            foreach (var a in Store.List("abonelikler"))
            {
                var o = new JObject
                {
                    ["id"] = a["id"], ["ad"] = a["ad"], ["hedef"] = a["hedef"],
                    ["zamanlama"] = a["zamanlama"], ["donem"] = a["donem"],
                    ["alici"] = (a["alicilar"] as JArray)?.Count ?? 0,
                    ["aktif"] = a["aktif"] == null || (bool)a["aktif"],
                    ["sonCalisma"] = a["sonCalisma"], ["sonDurum"] = a["sonDurum"],
                    ["sonSatir"] = a["sonSatir"], ["sonAlici"] = a["sonAlici"],
                    ["sonHata"] = a["sonHata"]
                };
                // If the schedule cannot be evaluated, sonraki is left out instead of failing the
                // whole list.
                try { o["sonraki"] = Dagitim.Sonraki((JObject)a["zamanlama"], DateTime.Now).ToString("yyyy-MM-ddTHH:mm"); } catch { }
                items.Add(o);
            }
            JObject gorev;
            // A task-status failure becomes a gorev object with kurulu=false and the exception
            // text, so the list still loads.
            try { gorev = Dagitim.TaskStatus(); }
            catch (Exception ex) { gorev = new JObject { ["kurulu"] = false, ["detay"] = ex.Message }; }
            var smtp = Dagitim.SmtpLoad();
            return new JObject {
                ["abList"] = true, ["items"] = items, ["gorev"] = gorev,
                ["smtpHazir"] = !string.IsNullOrWhiteSpace((string)smtp["gonderen"]) &&
                                (!string.IsNullOrWhiteSpace((string)smtp["sunucu"]) || smtp["pickupDir"] != null)
            }.ToString();
        }

        /// <summary>Abonelik kaydeder. Hedef varlıkta (rapor/pano) kalmış olmalı; alıcılar geçerli e-posta olmalı.</summary>
        static string AbSave(JObject msg)
        {
            // A missing subscription object throws, and Handle turns the exception into an error
            // reply.
            var abonelik = (msg["abonelik"] as JObject) ?? throw new Exception(L.T("abonelik yok", "no subscription"));
            string ad = ((string)abonelik["ad"] ?? "").Trim();
            if (ad.Length == 0) return Err(L.T("abonelik adı gerekli", "subscription name is required"));

            var hedef = abonelik["hedef"] as JObject;
            string hKind = (string)hedef?["kind"], hId = (string)hedef?["id"];
            // The target must be a report or a dashboard that still exists in its collection; any
            // other kind is rejected.
            if (!(hKind == "report" && Store.Exists("raporlar", hId)) && !(hKind == "pano" && Store.Exists("panolar", hId)))
                return Err(L.T("geçersiz hedef rapor/pano", "invalid target report/dashboard"));

            // New subscriptions without a language take the language set for this request.
            if (abonelik["dil"] == null) abonelik["dil"] = L.Lang;
            var alicilar = ((abonelik["alicilar"] as JArray) ?? new JArray())
                .Select(x => ((string)x ?? "").Trim()).Where(x => x.Length > 0).ToList();
            if (alicilar.Count == 0) return Err(L.T("en az bir alıcı gerekli", "at least one recipient is required"));
            foreach (var mail in alicilar)
            {
                // The MailAddress constructor is used only for its exceptions; the first address
                // it rejects ends the save with that address in the message.
                try { new MailAddress(mail); }
                catch { return Err(L.T("geçersiz e-posta: ", "invalid e-mail: ") + mail); }
            }
            abonelik["alicilar"] = new JArray(alicilar);

            string id = (string)msg["id"];
            if (string.IsNullOrEmpty(id)) id = (string)abonelik["id"];
            // An id that is given but not found in the Store falls to the else branch and is
            // replaced by a slug of the name.
            if (!string.IsNullOrEmpty(id) && Store.Exists("abonelikler", id))
            {
                // Düzenleme: çalışma kayıtları korunur.
                var eski = Store.Load("abonelikler", id);
                // Only fields present on the stored copy are carried over, so fields written by
                // runs are not erased when the edited form omits them.
                foreach (var alan in new[] { "olusturma", "sonCalisma", "sonDurum", "sonSatir", "sonAlici", "sonHata" })
                    if (eski[alan] != null) abonelik[alan] = eski[alan];
            }
            else
            {
                id = Store.Slug("abonelikler", ad);
                // Stored in round-trip "o" format with invariant culture so it can be parsed back
                // regardless of the machine's culture.
                abonelik["olusturma"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
            }
            // Called before Store.Save so that a schedule that makes Sonraki throw stops the save;
            // the result itself is not used.
            Dagitim.Sonraki((JObject)abonelik["zamanlama"], DateTime.Now); // geçersiz zamanlama burada reddedilir
            Store.Save("abonelikler", id, abonelik);
            return new JObject { ["abSaved"] = true, ["ok"] = true, ["id"] = id, ["ad"] = ad }.ToString();
        }

        /// <summary>SMTP ayarları — şifrenin kendisi değil, yalnızca kayıtlı olup olmadığı döner.</summary>
        static string SmtpGet()
        {
            var c = Dagitim.SmtpLoad();
            // Only the presence of a stored password under the "_smtp" key is reported.
            c["sifreVar"] = !string.IsNullOrEmpty(Cred.Read("_smtp")); // asla gönderilmez
            return new JObject { ["smtpCfg"] = true, ["data"] = c }.ToString();
        }

        static string SmtpTest(JObject msg)
        {
            try
            {
                // Uses the saved SMTP settings as they are, so this tests what is stored rather
                // than unsaved form values; the recipient is the single address in to.
                Dagitim.Send(Dagitim.SmtpLoad(), new[] { (string)msg["to"] },
                    L.T("VeriÇek — test e-postası", "VeriÇek — test e-mail"),
                    "<p style=\"font-family:Segoe UI,Arial\">" + L.T("VeriÇek SMTP ayarları çalışıyor ✓", "VeriÇek SMTP settings work ✓") + "</p>", null);
                return new JObject { ["smtpTested"] = true, ["ok"] = true }.ToString();
            }
            catch (Exception ex) { return new JObject { ["smtpTested"] = true, ["ok"] = false, ["error"] = ex.Message }.ToString(); }
        }

        /// <summary>Zamanlanmış görevi kurar/kaldırır.</summary>
        static string TaskOp(Func<JObject> f)
        {
            // The object returned by the task operation gets gorevOp and ok=true added, so a
            // successful reply always carries both flags.
            try { var o = f(); o["gorevOp"] = true; o["ok"] = true; return o.ToString(); }
            catch (Exception ex) { return new JObject { ["gorevOp"] = true, ["ok"] = false, ["error"] = ex.Message }.ToString(); }
        }

        /// <summary>Düzenleyici kolon paneli: veri setinde tanımlı kolonlar (etiket→dataType) + ölçüler (etiket→kolon).</summary>
        static string DsCols(JObject msg)
        {
            var profil = Store.Load("profiller", (string)msg["id"]);
            var kolonlar = new JArray();
            try
            {
                // FormulaEngine.Types supplies the .NET type of each column, which is reduced to
                // three editor types.
                foreach (var kv in FormulaEngine.Types(profil))
                {
                    Type t = kv.Value;
                    // DateTime and DateTimeOffset map to tarih, string to metin, and every other
                    // type, including bool, to sayi.
                    string tip = (t == typeof(DateTime) || t == typeof(DateTimeOffset)) ? "tarih" : (t == typeof(string) ? "metin" : "sayi");
                    kolonlar.Add(new JObject { ["ad"] = kv.Key, ["tip"] = tip });
                }
            }
            catch (Exception ex) { return new JObject { ["dsCols"] = true, ["id"] = msg["id"], ["ok"] = false, ["error"] = ex.Message }.ToString(); }
            var olculer = new JArray();
            foreach (var o in profil["kolonlar"]?["olculer"] as JArray ?? new JArray())
                olculer.Add(new JObject { ["etiket"] = (string)(o["etiket"] ?? o["kolon"]), ["kolon"] = o["kolon"], ["toplama"] = o["toplama"] ?? "SUM" });
            return new JObject { ["dsCols"] = true, ["ok"] = true, ["id"] = msg["id"], ["ad"] = profil["ad"], ["kolonlar"] = kolonlar,
                ["olculer"] = olculer, ["kod"] = profil["kolonlar"]?["kod"], ["adKolon"] = profil["kolonlar"]?["ad"] }.ToString();
        }

        /// <summary>Formül editöründen etkin hücreye Excel formülü yazar; hücre adresi ve görünen değer döner.</summary>
        static string FxInsert(Excel.Application app, JObject msg)
        {
            try
            {
                if (app == null) throw new Exception(L.T("Excel bağlantısı yok", "no Excel connection"));
                var cell = app.ActiveCell ?? throw new Exception(L.T("etkin hücre yok (bir çalışma kitabı açın)", "no active cell (open a workbook)"));
                // Whatever text is given is written as the cell's Formula; Excel rejects an
                // invalid formula by throwing, and that is reported as ok=false.
                cell.Formula = (string)msg["formula"];
                // The address is relative A1 without dollar signs, e.g. "C7", and deger is the
                // cell's displayed text after Excel has calculated it.
                return new JObject { ["fxInserted"] = true, ["ok"] = true, ["adres"] = cell.get_Address(false, false, Excel.XlReferenceStyle.xlA1),
                    ["deger"] = Convert.ToString(cell.Text) }.ToString();
            }
            catch (Exception ex) { return new JObject { ["fxInserted"] = true, ["ok"] = false, ["error"] = ex.Message }.ToString(); }
        }

        /// <summary>Katalog komutu sarmalayıcısı — hata flag'li JSON'a çevrilir.</summary>
        static string KatOp(Func<JObject> f, string flag)
        {
            // A successful result is returned unchanged; only failures get the flag and ok=false.
            try { return f().ToString(); }
            catch (Exception ex) { return new JObject { [flag] = true, ["ok"] = false, ["error"] = ex.Message }.ToString(); }
        }

        // ---- Şablonlar ve firma/dönem bağlamı ----------

        static string TplFirms(JObject msg)
        {
            // "_tpl" is passed where saved profiles pass their id, for a connection that is not
            // saved yet.
            try { return new JObject { ["tplFirms"] = true, ["ok"] = true, ["items"] = Templates.LogoFirms((JObject)msg["baglanti"], (string)msg["sifre"], "_tpl") }.ToString(); }
            catch (Exception ex) { return new JObject { ["tplFirms"] = true, ["ok"] = false, ["error"] = ex.Message }.ToString(); }
        }

        static string TplPeriods(JObject msg)
        {
            try
            {
                // The requested firma is echoed so the caller can tell which company these periods
                // belong to.
                return new JObject { ["tplPeriods"] = true, ["ok"] = true, ["firma"] = msg["firma"],
                    ["items"] = Templates.LogoPeriods((JObject)msg["baglanti"], (string)msg["sifre"], (int)msg["firma"], "_tpl") }.ToString();
            }
            catch (Exception ex) { return new JObject { ["tplPeriods"] = true, ["ok"] = false, ["error"] = ex.Message }.ToString(); }
        }

        static string TplInstall(JObject msg)
        {
            try
            {
                // The licence check sits inside this try, so its exception comes back as
                // installed/ok=false instead of the lisans-flagged reply from Handle.
                Lisans.Gerekli("VERICEK.LOGO.001");
                // The true argument is fixed for every install; only overwrite comes from the
                // message.
                return Templates.Install((string)msg["id"], (JObject)msg["baglanti"], (string)msg["sifre"], msg["degerler"] as JObject, true,
                    msg["overwrite"] != null && (bool)msg["overwrite"]).ToString();
            }
            catch (Exception ex) { return new JObject { ["installed"] = true, ["ok"] = false, ["error"] = ex.Message }.ToString(); }
        }

        /// <summary>Bağlam komutu sarmalayıcısı; hata durumunda ek alanlar korunarak flag'li JSON döner.</summary>
        static string LogoOp(string flag, Func<JObject> f, JObject ek = null)
        {
            try
            {
                var r = f();
                r[flag] = true;
                // ok is added only when the result has none, so a result that already says
                // ok=false keeps it.
                if (r["ok"] == null) r["ok"] = true;
                return r.ToString();
            }
            catch (Exception ex)
            {
                Log.Ex("Engine." + flag, ex);
                // When extra fields are given, that object itself receives the error fields, so
                // values such as firma survive into the error reply.
                var e = ek ?? new JObject();
                e[flag] = true;
                e["ok"] = false;
                e["error"] = ex.Message;
                return e.ToString();
            }
        }

        /// <summary>Firma/dönem seçer; istenirse açık kitaptaki tablolar yenilenir.</summary>
        static string LogoSec(Excel.Application app, JObject msg)
        {
            try
            {
                var r = LogoBaglam.Sec((string)msg["firma"], (string)msg["donem"]);
                r["logoSecildi"] = true;
                // Refreshing happens only when yenile is true and a workbook is open; the result
                // of Refresh.All is attached under yenileme.
                if (msg["yenile"]?.Value<bool>() == true && app?.ActiveWorkbook != null)
                    r["yenileme"] = Refresh.All(app);
                return r.ToString();
            }
            catch (Exception ex)
            {
                Log.Ex("Engine.logosec", ex);
                return new JObject { ["logoSecildi"] = true, ["ok"] = false, ["error"] = ex.Message }.ToString();
            }
        }

        // ---- VeriÇek paketleri ----------

        /// <summary>Paket komutu sarmalayıcısı — sonuca flag ve ok eklenir, hata flag'li JSON'a çevrilir.</summary>
        static string PkOp(string flag, Func<JObject> f)
        {
            try
            {
                var r = f();
                r[flag] = true;
                // As with LogoOp, an ok already set by the operation, such as ok=false on a
                // cancelled dialog, is kept.
                if (r["ok"] == null) r["ok"] = true;
                return r.ToString();
            }
            catch (Exception ex)
            {
                Log.Ex("Engine." + flag, ex);
                return new JObject { [flag] = true, ["ok"] = false, ["error"] = ex.Message }.ToString();
            }
        }

        /// <summary>Paket dosyasını içe aktarır; üzerine yazarak yinelemede son seçilen dosya yeniden kullanılır.</summary>
        static string PkIce(JObject msg)
        {
            // overwrite means the caller is repeating an import after a conflict and agrees to
            // replace existing items.
            bool ustune = msg["overwrite"]?.Value<bool>() == true;
            // A repeated import reuses the file from the previous call, so the user is not asked
            // to pick it again; if no file is remembered, the dialog is shown anyway.
            string dosya = ustune ? _pkSonDosya : null;
            if (string.IsNullOrEmpty(dosya))
            {
                var dlg = new OpenFileDialog { Title = L.T("VeriÇek paketi içe aktar", "Import VeriÇek pack"), Filter = L.T("VeriÇek paketi", "VeriÇek pack") + " (*.json)|*.json" };
                // The chosen path is remembered before the import runs, so even a failed or
                // conflicting import can be retried with overwrite on the same file.
                using (dlg) { if (dlg.ShowDialog() != DialogResult.OK) return new JObject { ["paketIceAktar"] = true, ["ok"] = false, ["iptal"] = true }.ToString(); dosya = _pkSonDosya = dlg.FileName; }
            }
            // IceAktar receives the overwrite flag, so one file can be imported once without it
            // and again with it.
            return PkOp("paketIceAktar", () => Paketler.IceAktar(dosya, ustune));
        }

        /// <summary>Paketi seçilen JSON dosyasına dışa aktarır.</summary>
        static string PkDis(JObject msg)
        {
            string id = (string)msg["id"];
            // The dialog runs inside PkOp, so a cancel returns ok=false with iptal and an
            // exception from the dialog or export is turned into a flagged error.
            return PkOp("paketDisaAktar", () =>
            {
                // The suggested file name is the pack id with a .json extension.
                var dlg = new SaveFileDialog { Title = L.T("Paketi dışa aktar", "Export pack"), Filter = L.T("VeriÇek paketi", "VeriÇek pack") + " (*.json)|*.json", FileName = id + ".json" };
                using (dlg)
                {
                    if (dlg.ShowDialog() != DialogResult.OK) return new JObject { ["ok"] = false, ["iptal"] = true };
                    Paketler.DisaAktar(id, dlg.FileName);
                    return new JObject { ["ok"] = true, ["dosya"] = dlg.FileName };
                }
            });
        }

        static string SqlTest(string server)
        {
            try
            {
                // Uses Windows integrated authentication and encrypts the connection while
                // trusting the server certificate without validating it.
                string cs = "Server=" + server + ";Integrated Security=true;TrustServerCertificate=true;Encrypt=true;";
                using (var cn = new SqlConnection(cs))
                {
                    cn.Open();
                    var dbs = new JArray();
                    // Same filter as DbList: database ids 1 to 4 are skipped and the rest are
                    // sorted by name.
                    using (var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id>4 ORDER BY name", cn))
                    using (var rd = cmd.ExecuteReader()) while (rd.Read()) dbs.Add(rd.GetString(0));
                    return new JObject { ["ok"] = true, ["databases"] = dbs }.ToString();
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message }.ToString();
            }
        }

        // ----- Lisans -----

        static string LisansYanit(JObject d)
        {
            var o = new JObject { ["lisansDurum"] = true, ["d"] = d };
            // neden is added whenever izinli is not exactly true, so a missing or null izinli also
            // yields a reason.
            if (d["izinli"]?.Value<bool?>() != true) o["neden"] = Lisans.Neden(d);
            return o.ToString();
        }

        static string LisansDosya()
        {
            var dlg = new OpenFileDialog { Title = L.T("Çevrimdışı lisans dosyası", "Offline licence file"), Filter = L.T("ERP lisans dosyası", "ERP licence file") + " (*.erplic)|*.erplic" };
            using (dlg)
            {
                // Cancelling returns the current licence status without a refresh, since false is
                // passed to Durum.
                if (dlg.ShowDialog() != DialogResult.OK) return LisansYanit(Lisans.Durum(false));
                var r = Lisans.Istek(new JObject { ["op"] = "iceaktar", ["dosya"] = dlg.FileName });
                // The standard reply is parsed back so the import's own iceAktarma result can be
                // added next to the status.
                var o = JObject.Parse(LisansYanit(r)); o["iceAktarma"] = r["iceAktarma"]; return o.ToString();
            }
        }

        static string LisansAc()
        {
            var bag = (string)Lisans.Son?["eslestirme"]?["baglanti"];
            if (bag == null || !bag.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return Err(L.T("eşleştirme bağlantısı yok", "no pairing link"));
            // UseShellExecute hands the link to the shell, which opens it with the default
            // handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(bag) { UseShellExecute = true });
            return new JObject { ["ok"] = true }.ToString();
        }

        /// <summary>
        /// Used for validation failures and by Handle's catch, and it has no action flag, unlike
        /// the handlers' own flagged error replies.
        /// </summary>
        static string Err(string m) => new JObject { ["error"] = m }.ToString();
    }
}
