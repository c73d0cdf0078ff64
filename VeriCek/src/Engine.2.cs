/*
 * Takes one named action and its JSON message from a panel and routes it to a handler that answers
 * with a JSON object serialised as a string. Saved items are JSON documents kept through Store in
 * four collections: datasets in "profiller", reports in "raporlar", dashboards in "panolar" and
 * subscriptions in "abonelikler". A report points to a dataset through veriSetiId, and a dashboard
 * points to reports through the raporId of each entry in dosemeler, so the save handlers check
 * these links before writing. Live values come from SqlConnection queries built from a dataset's
 * baglanti and kaynak, and rendering or formula insertion works on the Excel application passed
 * in. Many handlers catch their own errors and answer ok:false under their own flag key; anything
 * that escapes reaches Handle, which turns it into a plain error reply.
 */
using System;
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
    /// <summary>
    /// Static and stateless apart from the L.Lang value that Handle sets, so every call depends
    /// only on its arguments and the stored documents.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// Handle always returns JSON text rather than throwing for handler failures. A
        /// LisansException becomes {error, lisans:true}, and any other exception is logged under
        /// "Engine." plus the action name and becomes {error}. The msg argument may be null only
        /// for actions that never read it, such as ping or list; for the others the resulting
        /// NullReferenceException ends in the generic error reply.
        /// </summary>
        public static string Handle(Excel.Application app, string action, JObject msg)
        {
            Log.Write("Engine.Handle: " + action);
            // Applied before dispatch so every handler in this call sees the requested language; a
            // message without lang leaves the earlier value in place.
            if (msg?["lang"] != null) L.Lang = (string)msg["lang"];
            try
            {
                // Matching ignores case because the action is lower-cased, so "PING" and "ping"
                // behave the same; a null action becomes "" and falls to the unknown-action reply.
                switch ((action ?? "").ToLowerInvariant())
                {
                    case "ping":
                        string lng = "tr";
                        // A UI language ID equal to 1055 maps to "tr" and any other ID to "en"; a
                        // failure while reading the language, or a null app, leaves "tr".
                        if (app != null) { try { lng = app.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI) == 1055 ? "tr" : "en"; } catch { lng = "tr"; } }
                        return new JObject { ["pong"] = true, ["excel"] = app != null, ["lang"] = lng }.ToString();
                    // The server value is passed as is, even when null; SqlTest itself turns null
                    // into an empty data source.
                    case "sqltest": return SqlTest((string)msg["server"]);
                    case "list": return BuildList();
                    case "meta": return Meta(msg);
                    case "lookup": return Lookup(msg);
                    case "run": return Run(app, msg);
                    case "dblist": return DbList(msg);
                    case "contest": return ConTest(msg);
                    case "preview": return Preview(msg);
                    case "load": return LoadOne(msg);
                    case "save": return Save(msg);
                    case "savereport": return SaveReport(msg);
                    case "savepano": return SavePano(msg);
                    case "del": return Del(msg);
                    case "restore": return Restore(msg);
                    case "cols": return Cols(msg);
                    case "dscols": return DsCols(msg);
                    case "fxinsert": return FxInsert(app, msg);
                    // Listing is not wrapped in KatOp, so a failure here goes to Handle's generic
                    // error reply.
                    case "katlist": return Katalog.Liste().ToString();
                    case "katayar":
                        // The new root folder is set first, and the list is then read from it, so
                        // the reply reflects the changed root.
                        Katalog.SetRoot((string)msg["klasor"]);
                        return Katalog.Liste().ToString();
                    case "katyayinla":
                        // overwrite is true only when the key is present and holds true; a missing
                        // key gives false, and a non-boolean value throws inside KatOp, so it
                        // comes back under the katYayin flag.
                        return KatOp(() => Katalog.Yayinla((string)msg["kind"], (string)msg["id"], msg["overwrite"] != null && (bool)msg["overwrite"]), "katYayin");
                    case "katal":
                        return KatOp(() => Katalog.Al((string)msg["kind"], (string)msg["id"], msg["overwrite"] != null && (bool)msg["overwrite"]), "katAl");
                    case "katkaldir":
                        // Unlike publish and fetch, removal has no KatOp wrapper, so its errors
                        // arrive as a plain {error} reply.
                        return Katalog.Kaldir((string)msg["kind"], (string)msg["id"]).ToString();
                    case "ablist": return AbList();
                    case "abload": return new JObject { ["abLoaded"] = true, ["data"] = Store.Load("abonelikler", (string)msg["id"]) }.ToString();
                    case "absave": return AbSave(msg);
                    // After the delete the handler answers with the refreshed subscription list
                    // instead of a bare acknowledgement.
                    case "abdel": Store.Delete("abonelikler", (string)msg["id"]); return AbList();
                    // The subscription runs immediately, using the current local time as its
                    // reference moment.
                    case "abrun": return new JObject { ["abRan"] = true, ["sonuc"] = Dagitim.RunOne((string)msg["id"], DateTime.Now) }.ToString();
                    case "smtpget": return SmtpGet();
                    case "smtpsave":
                        // Settings and password are stored first; the reply is then rebuilt by
                        // SmtpGet, which reports only whether a password exists.
                        Dagitim.SmtpSave((JObject)msg["smtp"], (string)msg["sifre"]);
                        return SmtpGet();
                    case "smtptest": return SmtpTest(msg);
                    case "taskinstall": return TaskOp(() => Dagitim.TaskInstall());
                    case "taskremove": return TaskOp(() => Dagitim.TaskRemove());
                    case "refreshall":
                        return Refresh.All(app).ToString();
                    case "tpllist":
                        return new JObject { ["tplList"] = true, ["items"] = Templates.List() }.ToString();
                    case "tplfirms": return TplFirms(msg);
                    case "tplperiods": return TplPeriods(msg);
                    case "tplinstall": return TplInstall(msg);
                    case "lisans":
                        // A missing or false tazele yields false; only an explicit true asks for a
                        // refreshed status.
                        return LisansYanit(Lisans.Durum((bool?)msg["tazele"] == true));
                    case "lisanskayit":
                        return LisansYanit(Lisans.Istek(new JObject { ["op"] = "kayit" }));
                    case "lisansdosya":
                        return LisansDosya();
                    case "lisansac":
                        return LisansAc();
                    // The raw action, not the lower-cased one, is echoed in the message.
                    default: return Err(L.T("bilinmeyen eylem: ", "unknown action: ") + action);
                }
            }
            catch (LisansException le)
            {
                // This catch must stay before the general Exception catch, because it is the more
                // specific type and would never be reached otherwise.
                Log.Write("Lisans kapisi: " + le.Modul + " -> " + le.Message);
                // The lisans:true marker is what separates a licence-gate reply from the generic
                // {error} shape.
                return new JObject { ["error"] = le.Message, ["lisans"] = true }.ToString();
            }
            catch (Exception e) { Log.Ex("Engine." + action, e); return Err(e.Message); }
        }

        /// <summary>
        /// Builds the three navigation lists, with a shallow summary for each stored item rather
        /// than the full documents.
        /// </summary>
        static string BuildList()
        {
            var ds = new JArray();
            // The name falls back to the id when ad is missing, and kategori becomes an empty
            // string.
            foreach (JObject p in Store.List("profiller"))
                ds.Add(new JObject { ["id"] = (string)p["id"], ["ad"] = (string)(p["ad"] ?? p["id"]), ["kategori"] = (string)(p["kategori"] ?? "") });
            var rp = new JArray();
            foreach (JObject r in Store.List("raporlar"))
                rp.Add(new JObject { ["id"] = (string)r["id"], ["ad"] = (string)(r["ad"] ?? r["id"]), ["tip"] = (string)(r["tip"] ?? "tablo") });
            var pano = new JArray();
            foreach (JObject d in Store.List("panolar"))
                pano.Add(new JObject { ["id"] = (string)d["id"], ["ad"] = (string)(d["ad"] ?? d["id"]), ["adet"] = ((d["dosemeler"] as JArray)?.Count ?? 0) });
            return new JObject { ["veriSetleri"] = ds, ["raporlar"] = rp, ["panolar"] = pano }.ToString();
        }

        static string Meta(JObject msg)
        {
            // Any kind other than "report" is treated as a dataset, including a missing kind,
            // which defaults to "ds".
            var kind = ((string)msg["kind"] ?? "ds").ToLower();
            var id = (string)msg["id"];
            JObject profil; string mode; string dsId; string raporAd = null; JObject filtPrefill = null;
            if (kind == "report")
            {
                // For a report the dataset is found through veriSetiId and the mode comes from the
                // report's own tip, not from the request.
                var r = Store.Load("raporlar", id);
                dsId = (string)r["veriSetiId"]; raporAd = (string)(r["ad"] ?? id);
                profil = Store.Load("profiller", dsId);
                mode = ((string)r["tip"] ?? "tablo").ToLower();
                // The saved filter is kept so that its condition lists can be sent back below as
                // defaults.
                filtPrefill = r["filtre"] as JObject;   // raporun kaydedilmis (varsayilan) filtresi
            }
            else
            {
                profil = Store.Load("profiller", id);
                // For a dataset the caller chooses the mode; it defaults to "tablo" and is
                // lower-cased.
                mode = ((string)msg["mode"] ?? "tablo").ToLower();
                dsId = id;
            }
            // Normalising first gives FillDateDefaults a uniform array, which it then changes in
            // place before it is placed in the reply.
            var defs = NormalizeFiltreler(profil["filtreler"]);
            // This can open one database connection for each date-range filter that lacks t1, so
            // Meta may wait on the database.
            FillDateDefaults(profil, defs);
            var meta = new JObject
            {
                ["meta"] = true,
                ["ad"] = (string)profil["ad"],
                ["mode"] = mode,
                ["veriSetiId"] = dsId,
                ["filtreler"] = defs
            };
            if (kind == "report")
            {
                meta["raporId"] = id;
                meta["raporAd"] = raporAd;
                // The stored gruplu value is copied as it is and may be null when the report never
                // set it.
                meta["gruplu"] = Store.Load("raporlar", id)["gruplu"];
            }
            // Rapordaki kaydedilmis filtre deger listelerini geri yukle — rapora yeniden girildiginde secimler kaybolmasin
            var kos = filtPrefill?["kosullar"] as JArray;
            // varsayilan is added only when the saved filter has a kosullar array; otherwise the
            // key is absent.
            if (kos != null) meta["varsayilan"] = kos;
            return meta.ToString();
        }

        // Filtre tanimlari Sql tarafinda tek tipe getirilir.
        internal static JArray NormalizeFiltreler(JToken f) => Sql.NormalizeFiltreler(f);

        // Tarih araligi filtrelerinde t1/t2 yoksa kolonun en buyuk tarihinden yil basi ve o tarih atanir;
        // sorgu sonuc vermezse bu yilin basi ve bugun kullanilir.
        static void FillDateDefaults(JObject profil, JArray defs)
        {
            // Filters of any other type, and date-range filters that already carry t1, are left
            // untouched.
            foreach (JToken d in defs)
            {
                if ((((string)d["tip"]) ?? "") != "tarihAralik") continue;
                if (d["t1"] != null) continue;
                string kolon = (string)d["kolon"];
                string t1 = null, t2 = null;
                try
                {
                    // The connection uses the dataset's stored connection settings, identified by
                    // its id, with no password passed in.
                    using (var cn = new SqlConnection(Conn.SqlClientCs((JObject)profil["baglanti"], (string)profil["id"], null)))
                    {
                        cn.Open();
                        using (var cmd = new SqlCommand(Sql.MaxDateSql((JObject)profil["kaynak"], kolon), cn))
                        {
                            // A 30-second limit keeps a slow max-date query from holding up the
                            // whole meta reply.
                            cmd.CommandTimeout = 30;
                            object scalar = cmd.ExecuteScalar();
                            // A NULL maximum, meaning the column has no values, is treated like a
                            // failure and falls through to the current-year defaults.
                            if (scalar != null && scalar != DBNull.Value)
                            {
                                DateTime mx = Convert.ToDateTime(scalar);
                                // For example, a maximum in March of some year gives t1 as 1
                                // January of that year and t2 as that March date, both in
                                // yyyy-MM-dd form.
                                t1 = new DateTime(mx.Year, 1, 1).ToString("yyyy-MM-dd");
                                t2 = mx.ToString("yyyy-MM-dd");
                            }
                        }
                    }
                }
                catch { }
                if (t1 == null) { t1 = new DateTime(DateTime.Now.Year, 1, 1).ToString("yyyy-MM-dd"); t2 = DateTime.Now.ToString("yyyy-MM-dd"); }
                // t1 and t2 are always written together, so a filter never ends up with only one
                // bound.
                d["t1"] = t1; d["t2"] = t2;
            }
        }

        // Filtre panelindeki Ara kutusu: veri setinin kaynagindan canli deger arama
        static string Lookup(JObject msg)
        {
            // For a report the dataset is resolved through its veriSetiId; any other kind is taken
            // as a dataset id.
            var kind = ((string)msg["kind"] ?? "ds").ToLower();
            var id = (string)msg["id"];
            JObject profil = kind == "report"
                ? Store.Load("profiller", (string)Store.Load("raporlar", id)["veriSetiId"])
                : Store.Load("profiller", id);
            string kolon = (string)msg["kolon"], adKolon = (string)msg["adKolon"], q = (string)msg["q"];
            bool set = msg["set"] != null && (bool)msg["set"];
            // Loading a full value set returns up to 500 rows, while a typed search returns up to
            // 50; a missing set flag means a search.
            int top = set ? 500 : 50;
            var sr = Sql.BuildLookup((JObject)profil["kaynak"], kolon, adKolon, q, set, top);
            var items = new JArray();
            using (var cn = new SqlConnection(Conn.SqlClientCs((JObject)profil["baglanti"], (string)profil["id"], null)))
            {
                cn.Open();
                using (var cmd = new SqlCommand(sr.Sql, cn))
                {
                    cmd.CommandTimeout = 60;
                    // Null parameter values are sent as DBNull, because the SQL client does not
                    // accept a CLR null as a parameter value.
                    foreach (var pp in sr.Pars) cmd.Parameters.AddWithValue(pp.Key, pp.Value ?? DBNull.Value);
                    // A name column is read only when adKolon was given, so the query is expected
                    // to return a second column only in that case.
                    bool sab = !string.IsNullOrEmpty(adKolon);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            // Column 0 is always the key and becomes k; a NULL key becomes an
                            // empty string rather than being skipped.
                            var it = new JObject { ["k"] = r.IsDBNull(0) ? "" : Convert.ToString(r.GetValue(0)) };
                            if (sab) it["a"] = r.IsDBNull(1) ? "" : Convert.ToString(r.GetValue(1));
                            items.Add(it);
                        }
                }
            }
            Log.Write("Lookup " + kolon + " set=" + set + " q=" + q + " -> " + items.Count + " deger");
            // reqId is echoed back unchanged (null when absent), so the panel can pair this reply
            // with the request that caused it.
            return new JObject { ["lookup"] = true, ["reqId"] = msg["reqId"], ["items"] = items }.ToString();
        }

        static string Run(Excel.Application app, JObject msg)
        {
            // The licence check comes before any loading; when it fails, the LisansException
            // reaches Handle and gives the lisans:true reply.
            Lisans.Gerekli("VERICEK.RAPOR.001");
            var kind = ((string)msg["kind"] ?? "ds").ToLower();
            var id = (string)msg["id"];
            if (kind == "pano")
            {
                // A dashboard is drawn as a whole from its stored document, and the request's
                // filter and mode are not read on this path.
                var pano = Store.Load("panolar", id);
                Dashboard.Render(app, pano, null);
                return new JObject { ["ok"] = true }.ToString();
            }
            JObject profil; string mode; JObject filtre;
            if (kind == "report")
            {
                var r = Store.Load("raporlar", id);
                profil = Store.Load("profiller", (string)r["veriSetiId"]);
                mode = ((string)r["tip"] ?? "tablo").ToLower();
                // The report's saved filter is only a fallback; conditions sent with the request
                // take priority inside BuildFiltre.
                filtre = BuildFiltre(profil, r["filtre"] as JObject, msg);
                // istekteki ya da rapordaki gruplu degeri veri setininkini ezer
                var rg = msg["gruplu"] ?? r["gruplu"];
                // Only a real boolean overrides the dataset's gruplu value, so a null or a string
                // in the request or report is ignored.
                if (rg != null && rg.Type == JTokenType.Boolean) profil["gruplu"] = rg;
            }
            else
            {
                profil = Store.Load("profiller", id);
                mode = ((string)msg["mode"] ?? "tablo").ToLower();
                filtre = BuildFiltre(profil, null, msg);
                // Here the value is cast directly, so a non-boolean gruplu throws and ends in
                // Handle's generic error.
                if (msg["gruplu"] != null) profil["gruplu"] = (bool)msg["gruplu"];
            }
            // Only "pivot" selects the pivot renderer; any other mode, including unknown values,
            // renders a table.
            if (mode == "pivot") Render.RenderPivot(app, profil, filtre);
            else Render.RenderTable(app, profil, filtre, null, true, null, 0, null);
            return new JObject { ["ok"] = true }.ToString();
        }

        // Filtre önceliği: istekteki koşullar varsa onlar, yoksa raporda kaydedilmiş koşullar
        static JObject BuildFiltre(JObject profil, JObject raporFiltre, JObject msg)
        {
            // An empty condition array in the request counts as absent, so a request with []
            // against a report with two saved conditions uses those two.
            var kos = (msg["filter"] as JObject)?["kosullar"] as JArray;
            if (kos == null || kos.Count == 0) kos = raporFiltre?["kosullar"] as JArray;
            // The result always has a kosullar array and is never null, so renderers get an empty
            // list when neither source has conditions.
            return new JObject { ["kosullar"] = kos ?? new JArray() };
        }

        // Bağlantı paneli: sunucudaki kullanıcı veritabanlarını listele
        static string DbList(JObject msg)
        {
            // The connection comes from the panel's unsaved settings and password, not from a
            // stored dataset.
            var baglanti = (JObject)msg["baglanti"];
            string sifre = (string)msg["sifre"];
            try
            {
                var list = new JArray();
                using (var cn = new SqlConnection(Conn.MasterCs(baglanti, sifre)))
                {
                    cn.Open();
                    // Only databases with database_id above 4 are listed, sorted by name.
                    using (var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id>4 ORDER BY name", cn))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) list.Add(r.GetString(0));
                }
                return new JObject { ["dblist"] = true, ["ok"] = true, ["databases"] = list }.ToString();
            }
            catch (Exception e) { return new JObject { ["dblist"] = true, ["ok"] = false, ["error"] = e.Message }.ToString(); }
        }

        static string ConTest(JObject msg)
        {
            var baglanti = (JObject)msg["baglanti"];
            try
            {
                // The password from the message is used directly, so settings can be checked
                // before the dataset is saved.
                using (var cn = new SqlConnection(Conn.SqlClientCs(baglanti, "_test", (string)msg["sifre"])))
                {
                    cn.Open();
                    // A trivial query confirms that the login and database are usable as well as
                    // that the socket opens.
                    using (var cmd = new SqlCommand("SELECT 1", cn)) cmd.ExecuteScalar();
                }
                return new JObject { ["test"] = true, ["ok"] = true }.ToString();
            }
            catch (Exception e)
            {
                return new JObject { ["test"] = true, ["ok"] = false, ["error"] = e.Message }.ToString();
            }
        }

        static string Preview(JObject msg)
        {
            var baglanti = (JObject)msg["baglanti"];
            var kaynak = (JObject)msg["kaynak"];
            try
            {
                // The preview is capped by the 50 given to PreviewSql, and its SQL is built from
                // the unsaved kaynak in the message.
                string sql = Sql.PreviewSql(kaynak, 50);
                using (var cn = new SqlConnection(Conn.SqlClientCs(baglanti, "_preview", (string)msg["sifre"])))
                {
                    cn.Open();
                    using (var cmd = new SqlCommand(sql, cn))
                    {
                        cmd.CommandTimeout = 60;
                        using (var r = cmd.ExecuteReader())
                        {
                            // Column names are read from the reader before any row, so they are
                            // present even when the query returns no rows.
                            int n = r.FieldCount;
                            var cols = new JArray();
                            for (int i = 0; i < n; i++) cols.Add(r.GetName(i));
                            var rows = new JArray();
                            while (r.Read())
                            {
                                var row = new JArray();
                                // Every value is sent as text, and NULL becomes an empty string,
                                // so the panel receives strings only.
                                for (int i = 0; i < n; i++) row.Add(r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i)));
                                rows.Add(row);
                            }
                            Log.Write("Preview -> " + cols.Count + " kolon, " + rows.Count + " satir");
                            // The return sits inside the using blocks, so the reader and
                            // connection are disposed after the JSON has been built.
                            return new JObject { ["preview"] = true, ["kolonlar"] = cols, ["satirlar"] = rows }.ToString();
                        }
                    }
                }
            }
            catch (Exception e) { return new JObject { ["preview"] = true, ["error"] = e.Message }.ToString(); }
        }

        static string LoadOne(JObject msg)
        {
            var k = ((string)msg["kind"] ?? "ds").ToLower();
            // "report" maps to raporlar, "pano" to panolar, and any other kind, missing included,
            // to profiller.
            var p = Store.Load(k == "report" ? "raporlar" : (k == "pano" ? "panolar" : "profiller"), (string)msg["id"]);
            return new JObject { ["loaded"] = true, ["data"] = p }.ToString();
        }

        static string Save(JObject msg)
        {
            var profil = (JObject)msg["profil"];
            // A message without a profil object is rejected before anything is written.
            if (profil == null) return Err(L.T("veri seti yok", "no dataset"));
            string id = (string)msg["id"];
            if (string.IsNullOrEmpty(id)) id = (string)profil["id"];
            // The id is taken from the message, then from the profile, and only when both are
            // empty is a new slug made from the name.
            if (string.IsNullOrEmpty(id)) id = Store.Slug("profiller", (string)profil["ad"]);
            // sql-auth şifresi kimlik deposuna yazılır (profilde kalmaz)
            var bag = profil["baglanti"] as JObject;
            // A connection without auth counts as Windows authentication, so a credential is
            // stored only when auth is "sql".
            if (bag != null && ((string)bag["auth"] ?? "windows").ToLower() == "sql")
            {
                string sif = (string)msg["sifre"];
                // An empty password leaves Cred untouched here, and nothing is written for it.
                if (!string.IsNullOrEmpty(sif)) Cred.Write(id, (string)bag["kullanici"], sif);
            }
            // Any password field is stripped from the document itself before it is saved.
            profil.Remove("sifre");
            Store.Save("profiller", id, profil);
            Log.Write("Save -> " + id);
            return new JObject { ["saved"] = true, ["ok"] = true, ["id"] = id }.ToString();
        }

        static string SaveReport(JObject msg)
        {
            var rapor = msg["rapor"] as JObject;
            if (rapor == null) return Err(L.T("rapor yok", "no report"));
            string ad = (string)rapor["ad"];
            // Checks run in order (report object, name, dataset), and the first failure returns an
            // error without saving.
            if (string.IsNullOrWhiteSpace(ad)) return Err(L.T("rapor adı gerekli", "report name is required"));
            string ds = (string)rapor["veriSetiId"];
            // The linked dataset must already exist, so a report can never be saved pointing at a
            // missing veriSetiId.
            if (string.IsNullOrWhiteSpace(ds) || !Store.Exists("profiller", ds))
                return Err(L.T("geçersiz veri seti: ", "invalid dataset: ") + ds);
            string id = (string)msg["id"];
            if (string.IsNullOrEmpty(id)) id = (string)rapor["id"];
            if (string.IsNullOrEmpty(id)) id = Store.Slug("raporlar", ad);
            string tip = ((string)rapor["tip"] ?? "tablo").ToLower();
            // tip is normalised to exactly two values: "Pivot" becomes "pivot", and any other
            // value, or none, becomes "tablo".
            rapor["tip"] = tip == "pivot" ? "pivot" : "tablo";
            // An empty filter with a kosullar array is always stored, so later readers can expect
            // filtre.kosullar to exist.
            if (!(rapor["filtre"] is JObject)) rapor["filtre"] = new JObject { ["kosullar"] = new JArray() };
            Store.Save("raporlar", id, rapor);
            Log.Write("SaveReport -> " + id + " (" + ad + ")");
            return new JObject { ["savedReport"] = true, ["ok"] = true, ["id"] = id, ["ad"] = ad }.ToString();
        }

        static string SavePano(JObject msg)
        {
            var pano = msg["pano"] as JObject;
            if (pano == null) return Err(L.T("pano yok", "no dashboard"));
            string ad = (string)pano["ad"];
            if (string.IsNullOrWhiteSpace(ad)) return Err(L.T("pano adı gerekli", "dashboard name is required"));
            var tiles = pano["dosemeler"] as JArray;
            // A dashboard must have at least one tile; a missing or empty dosemeler is refused.
            if (tiles == null || tiles.Count == 0) return Err(L.T("en az bir döşeme ekleyin", "add at least one tile"));
            foreach (JToken t in tiles)
            {
                string rp = (string)t["raporId"];
                // Every tile must name an existing report; the first bad tile stops the save, so
                // nothing is written.
                if (string.IsNullOrWhiteSpace(rp) || !Store.Exists("raporlar", rp))
                    return Err(L.T("döşeme geçersiz rapora bağlı: ", "tile is linked to an invalid report: ") + (rp ?? L.T("(boş)", "(empty)")));
            }
            string id = (string)msg["id"];
            if (string.IsNullOrEmpty(id)) id = (string)pano["id"];
            // Same id order as Save: message, then document, then a new slug from the name.
            if (string.IsNullOrEmpty(id)) id = Store.Slug("panolar", ad);
            Store.Save("panolar", id, pano);
            Log.Write("SavePano -> " + id + " (" + ad + ", " + tiles.Count + " doseme)");
            return new JObject { ["savedPano"] = true, ["ok"] = true, ["id"] = id, ["ad"] = ad }.ToString();
        }

        static string Del(JObject msg)
        {
            // The collection defaults to profiller, and any other sub value is passed to Store
            // unchecked.
            string sub = (string)msg["sub"] ?? "profiller", id = (string)msg["id"];
            Store.Delete(sub, id);
            // The reply echoes the id and collection so the panel can tell which item was removed.
            return new JObject { ["ok"] = true, ["deleted"] = id, ["sub"] = sub }.ToString();
        }

        static string Restore(JObject msg)
        {
            // Uses the same collection default as Del, and the reply carries no id.
            Store.Restore((string)msg["sub"] ?? "profiller", (string)msg["id"]);
            return new JObject { ["restored"] = true, ["ok"] = true }.ToString();
        }

        static string Cols(JObject msg)
        {
            // The report and dataset loads sit outside the try, so a missing report or dataset
            // ends in Handle's generic error.
            var r = Store.Load("raporlar", (string)msg["raporId"]);
            var p = Store.Load("profiller", (string)r["veriSetiId"]);
            var cols = new JArray();
            try
            {
                using (var cn = new SqlConnection(Conn.SqlClientCs((JObject)p["baglanti"], (string)p["id"], null)))
                {
                    cn.Open();
                    // SchemaOnly reads just the column metadata, so no rows are fetched for the
                    // one-row preview query.
                    using (var cmd = new SqlCommand(Sql.PreviewSql((JObject)p["kaynak"], 1), cn))
                    using (var rd = cmd.ExecuteReader(System.Data.CommandBehavior.SchemaOnly))
                        for (int i = 0; i < rd.FieldCount; i++) cols.Add(rd.GetName(i));
                }
            }
            catch (Exception e) { Log.Ex("Engine.Cols", e); }
            var olculer = new JArray();
            var om = p["kolonlar"]?["olculer"] as JArray;
            // Each measure is labelled by etiket, falling back to its kolon name.
            if (om != null) foreach (var o in om) olculer.Add((string)(o["etiket"] ?? o["kolon"]));
            return new JObject { ["cols"] = true, ["raporId"] = msg["raporId"], ["items"] = cols, ["olculer"] = olculer }.ToString();
        }

        static string AbList()
        {
            var items = new JArray();
            foreach (JObject a in Store.List("abonelikler"))
            {
                var o = new JObject
                {
                    ["id"] = a["id"], ["ad"] = a["ad"], ["hedef"] = a["hedef"], ["zamanlama"] = a["zamanlama"],
                    ["donem"] = a["donem"], ["alici"] = (a["alicilar"] as JArray)?.Count ?? 0,
                    ["aktif"] = a["aktif"] == null || (bool)a["aktif"],
                    ["sonCalisma"] = a["sonCalisma"], ["sonDurum"] = a["sonDurum"], ["sonSatir"] = a["sonSatir"], ["sonAlici"] = a["sonAlici"], ["sonHata"] = a["sonHata"]
                };
                // The next run time is added only when the schedule can be evaluated; a failure
                // just leaves sonraki out.
                try { o["sonraki"] = Dagitim.Sonraki((JObject)a["zamanlama"], DateTime.Now).ToString("yyyy-MM-ddTHH:mm"); } catch { }
                items.Add(o);
            }
            JObject task;
            try { task = Dagitim.TaskStatus(); }
            catch (Exception e) { task = new JObject { ["kurulu"] = false, ["detay"] = e.Message }; }
            var smtp = Dagitim.SmtpLoad();
            return new JObject
            {
                ["abList"] = true, ["items"] = items, ["gorev"] = task,
                ["smtpHazir"] = !string.IsNullOrWhiteSpace((string)smtp["gonderen"]) && (!string.IsNullOrWhiteSpace((string)smtp["sunucu"]) || smtp["pickupDir"] != null)
            }.ToString();
        }

        static string AbSave(JObject msg)
        {
            // A missing subscription object throws rather than returning, so it ends in Handle's
            // generic error reply.
            var a = msg["abonelik"] as JObject ?? throw new Exception(L.T("abonelik yok", "no subscription"));
            string ad = ((string)a["ad"] ?? "").Trim();
            if (ad.Length == 0) return Err(L.T("abonelik adı gerekli", "subscription name is required"));
            var hedef = a["hedef"] as JObject;
            string hk = (string)hedef?["kind"], hid = (string)hedef?["id"];
            // The target must be a report or dashboard that exists; any other kind, or a missing
            // id, is refused.
            if (!((hk == "report" && Store.Exists("raporlar", hid)) || (hk == "pano" && Store.Exists("panolar", hid))))
                return Err(L.T("geçersiz hedef rapor/pano", "invalid target report/dashboard"));
            // A subscription saved without a language takes the current L.Lang value.
            if (a["dil"] == null) a["dil"] = L.Lang;
            var alicilar = ((a["alicilar"] as JArray) ?? new JArray())
                .Select(x => ((string)x ?? "").Trim()).Where(x => x.Length > 0).ToList();
            if (alicilar.Count == 0) return Err(L.T("en az bir alıcı gerekli", "at least one recipient is required"));
            foreach (string em in alicilar)
            {
                // Each address must parse as a MailAddress; the first one that fails stops the
                // save and is named in the error.
                try { new MailAddress(em); } catch { return Err(L.T("geçersiz e-posta: ", "invalid e-mail: ") + em); }
            }
            a["alicilar"] = new JArray(alicilar);
            string id = (string)msg["id"];
            if (string.IsNullOrEmpty(id)) id = (string)a["id"];
            // For an existing subscription the stored run-history fields are copied onto the
            // incoming document, so an edit does not reset them.
            if (!string.IsNullOrEmpty(id) && Store.Exists("abonelikler", id))
            {
                var eski = Store.Load("abonelikler", id);
                foreach (string z in new[] { "olusturma", "sonCalisma", "sonDurum", "sonSatir", "sonAlici", "sonHata" })
                    if (eski[z] != null) a[z] = eski[z];
            }
            else
            {
                // An unknown id, including one sent but not found, is replaced by a new slug from
                // the name.
                id = Store.Slug("abonelikler", ad);
                // The creation time uses the round-trip "o" format under the invariant culture.
                a["olusturma"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
            }
            // A schedule error throws here, before Store.Save, so the subscription is not saved
            // and Handle returns the message.
            Dagitim.Sonraki((JObject)a["zamanlama"], DateTime.Now);   // sozdizimi hatasini kayitta yakala
            Store.Save("abonelikler", id, a);
            return new JObject { ["abSaved"] = true, ["ok"] = true, ["id"] = id, ["ad"] = ad }.ToString();
        }

        static string SmtpGet()
        {
            var c = Dagitim.SmtpLoad();
            // Only whether a password is stored is reported; the password itself is never put into
            // the reply.
            c["sifreVar"] = !string.IsNullOrEmpty(Cred.Read("_smtp"));
            return new JObject { ["smtpCfg"] = true, ["data"] = c }.ToString();
        }

        static string SmtpTest(JObject msg)
        {
            try
            {
                // The test mail goes to the single "to" address using the saved settings, so
                // unsaved edits are not tested.
                Dagitim.Send(Dagitim.SmtpLoad(), new[] { (string)msg["to"] }, L.T("VeriÇek — test e-postası", "VeriÇek — test e-mail"),
                    "<p style=\"font-family:Segoe UI,Arial\">" + L.T("VeriÇek SMTP ayarları çalışıyor ✓", "VeriÇek SMTP settings work ✓") + "</p>", null);
                return new JObject { ["smtpTested"] = true, ["ok"] = true }.ToString();
            }
            catch (Exception e) { return new JObject { ["smtpTested"] = true, ["ok"] = false, ["error"] = e.Message }.ToString(); }
        }

        static string DsCols(JObject msg)
        {
            // The dataset load is outside the try, so an unknown id ends in Handle's generic
            // error.
            var p = Store.Load("profiller", (string)msg["id"]);
            var cols = new JArray();
            try
            {
                foreach (var kv in FormulaEngine.Types(p))
                {
                    // DateTime and DateTimeOffset map to "tarih", string to "metin", and every
                    // other type, such as bool or decimal, to "sayi".
                    var t = kv.Value; string tip = (t == typeof(DateTime) || t == typeof(DateTimeOffset)) ? "tarih" : (t == typeof(string) ? "metin" : "sayi");
                    cols.Add(new JObject { ["ad"] = kv.Key, ["tip"] = tip });
                }
            }
            catch (Exception e)
            {
                // When the types cannot be read, the reply stops here without the measures list.
                return new JObject { ["dsCols"] = true, ["id"] = msg["id"], ["ok"] = false, ["error"] = e.Message }.ToString();
            }
            var olc = new JArray();
            foreach (var o in p["kolonlar"]?["olculer"] as JArray ?? new JArray())
                olc.Add(new JObject { ["etiket"] = (string)(o["etiket"] ?? o["kolon"]), ["kolon"] = o["kolon"], ["toplama"] = o["toplama"] ?? "SUM" });
            return new JObject
            {
                ["dsCols"] = true, ["ok"] = true, ["id"] = msg["id"], ["ad"] = p["ad"], ["kolonlar"] = cols,
                ["olculer"] = olc, ["kod"] = p["kolonlar"]?["kod"], ["adKolon"] = p["kolonlar"]?["ad"]
            }.ToString();
        }

        // Paneldeki formülü Excel'in etkin hücresine yazar.
        static string FxInsert(Excel.Application app, JObject msg)
        {
            try
            {
                // A missing Excel link or active cell throws inside the try, so both are reported
                // as ok:false.
                if (app == null) throw new Exception(L.T("Excel bağlantısı yok", "no Excel connection"));
                var cell = app.ActiveCell ?? throw new Exception(L.T("etkin hücre yok (bir çalışma kitabı açın)", "no active cell (open a workbook)"));
                // The text is assigned as a formula, so Excel evaluates it in the active cell.
                cell.Formula = (string)msg["formula"];
                // The address has no $ signs because both absolute flags are false, and deger is
                // the cell's displayed text after evaluation.
                return new JObject { ["fxInserted"] = true, ["ok"] = true, ["adres"] = cell.get_Address(false, false, Excel.XlReferenceStyle.xlA1), ["deger"] = Convert.ToString(cell.Text) }.ToString();
            }
            catch (Exception e) { return new JObject { ["fxInserted"] = true, ["ok"] = false, ["error"] = e.Message }.ToString(); }
        }

        // Katalog islemleri: hata, verilen bayrakla birlikte yanit olarak doner
        static string KatOp(Func<JObject> f, string flag)
        {
            // On success the catalog result is returned unchanged; for example, a failure with
            // flag "katYayin" gives {katYayin:true, ok:false, error}.
            try { return f().ToString(); }
            catch (Exception e) { return new JObject { [flag] = true, ["ok"] = false, ["error"] = e.Message }.ToString(); }
        }

        // Zamanlanmis gorev islemleri: sonuca gorevOp ve ok bayraklari eklenir
        static string TaskOp(Func<JObject> f)
        {
            try
            {
                // The flags are added to the object the operation returned, so its own fields stay
                // in the reply.
                var o = f(); o["gorevOp"] = true; o["ok"] = true;
                return o.ToString();
            }
            catch (Exception e) { return new JObject { ["gorevOp"] = true, ["ok"] = false, ["error"] = e.Message }.ToString(); }
        }

        // Logo sablon kurulumu: firma ve donem listeleri, kurulum
        static string TplFirms(JObject msg)
        {
            // Errors, including a bad connection or password, come back under the tplFirms flag.
            try { return new JObject { ["tplFirms"] = true, ["ok"] = true, ["items"] = Templates.LogoFirms((JObject)msg["baglanti"], (string)msg["sifre"]) }.ToString(); }
            catch (Exception e) { return new JObject { ["tplFirms"] = true, ["ok"] = false, ["error"] = e.Message }.ToString(); }
        }
        static string TplPeriods(JObject msg)
        {
            // firma is cast to int inside the try, so a missing or non-numeric value becomes an
            // ok:false reply, and firma is echoed back.
            try { return new JObject { ["tplPeriods"] = true, ["ok"] = true, ["firma"] = msg["firma"], ["items"] = Templates.LogoPeriods((JObject)msg["baglanti"], (string)msg["sifre"], (int)msg["firma"]) }.ToString(); }
            catch (Exception e) { return new JObject { ["tplPeriods"] = true, ["ok"] = false, ["error"] = e.Message }.ToString(); }
        }
        static string TplInstall(JObject msg)
        {
            try
            {
                // The licence check is inside this try, so a refusal comes back as installed
                // ok:false and not as Handle's lisans reply.
                Lisans.Gerekli("VERICEK.LOGO.001");
                return Templates.Install((string)msg["id"], (JObject)msg["baglanti"], (string)msg["sifre"],
                    msg["degerler"] as JObject, true, msg["overwrite"] != null && (bool)msg["overwrite"]).ToString();
            }
            catch (Exception e) { return new JObject { ["installed"] = true, ["ok"] = false, ["error"] = e.Message }.ToString(); }
        }

        // Sunucuya Windows kimligiyle baglanip kullanici veritabanlarini listeler
        static string SqlTest(string server)
        {
            try
            {
                // This uses Windows authentication with encryption on. A null server becomes the
                // empty string, and the connection then fails inside the try.
                var csb = new SqlConnectionStringBuilder { DataSource = server ?? "", IntegratedSecurity = true, TrustServerCertificate = true, Encrypt = true };
                // Nothing stored is used here, only the server name and the current Windows
                // identity.
                using (var cn = new SqlConnection(csb.ConnectionString))
                {
                    cn.Open();
                    var dbs = new JArray();
                    using (var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id>4 ORDER BY name", cn))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) dbs.Add(r.GetString(0));
                    // The reply has no flag key, only ok and the database names.
                    return new JObject { ["ok"] = true, ["databases"] = dbs }.ToString();
                }
            }
            catch (Exception e) { return new JObject { ["ok"] = false, ["error"] = e.Message }.ToString(); }
        }

        // ---------------- Lisans ----------------
        // Lisans durumunu panele dondurur; izin yoksa nedeni eklenir.
        static string LisansYanit(JObject d)
        {
            // The status object is sent whole under d.
            var o = new JObject { ["lisansDurum"] = true, ["d"] = d };
            // A missing or null izinli counts as not allowed, so a reason is added in that case
            // too.
            if (!(((bool?)d["izinli"]) ?? false)) o["neden"] = Lisans.Neden(d, null);
            return o.ToString();
        }
        // Cevrimdisi lisans: secilen .erplic dosyasi iceri aktarilir
        static string LisansDosya()
        {
            // The dialog is a modal WinForms window, so this call waits until the user closes it.
            using (var o = new OpenFileDialog())
            {
                o.Title = L.T("Çevrimdışı lisans dosyası", "Offline licence file");
                o.Filter = L.T("ERP lisans dosyası", "ERP licence file") + " (*.erplic)|*.erplic";
                // Cancelling returns the current status without asking for a refresh.
                if (o.ShowDialog() != DialogResult.OK) return LisansYanit(Lisans.Durum(false));
                var d = Lisans.Istek(new JObject { ["op"] = "iceaktar", ["dosya"] = o.FileName });
                // The reply is built by LisansYanit and parsed again so that the import result can
                // be added beside it.
                var r = JObject.Parse(LisansYanit(d));
                r["iceAktarma"] = d["iceAktarma"];
                return r.ToString();
            }
        }
        // Son lisans yanitindaki eslestirme baglantisi (yalniz https) varsayilan tarayicida acilir
        static string LisansAc()
        {
            // A null last response, or one missing the pairing link, gives a null url and the
            // error below.
            string url = (string)Lisans.Son?["eslestirme"]?["baglanti"];
            if (url == null || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return Err(L.T("eşleştirme bağlantısı yok", "no pairing link"));
            // Shell execute hands the URL to the system's default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return new JObject { ["ok"] = true }.ToString();
        }

        /// <summary>
        /// The minimal error shape with no routing flag, the same shape as Handle's generic catch.
        /// </summary>
        static string Err(string m) { return new JObject { ["error"] = m }.ToString(); }
    }
}
