/*
 * Keeps a compact JSON spec in a hidden far cell of each generated sheet and later rebuilds those
 * sheets from it. All walks every worksheet of the active workbook. It sends "tablo" specs to
 * RefreshTable and "pano" specs to Dashboard.Render, each after Reuse has cleared the sheet, and
 * it collects per-sheet errors instead of stopping. It then clears the formula cache, refreshes
 * the whole workbook when any connection name starts with "VC", and restores screen updating in a
 * finally block.
 */
using System;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    // Yenileme: spec tasiyan sayfalar ayni yazim yoluyla yeniden olusturulur.
    public static class Refresh
    {
        private const int SPEC_ROW = 2, SPEC_COL = 16384;    // XFD2 (gizli) - A1 formuluna dokunulmaz;
                                                             // k: tablo | pano

        public static void WriteSpec(Worksheet ws, JObject spec)
        {
            // Compact formatting keeps the spec short, since it lives in a single cell. A failed
            // write is only logged, so that sheet simply will not be refreshed later.
            try { ws.Cells[SPEC_ROW, SPEC_COL].Value2 = spec.ToString(Formatting.None); }
            catch (Exception e) { Log.Ex("Refresh.WriteSpec", e); }
        }

        public static JObject ReadSpec(Worksheet ws)
        {
            try
            {
                // An empty or numeric cell gives null, and unparsable JSON also returns null.
                // Either way, All skips the sheet.
                var j = ws.Cells[SPEC_ROW, SPEC_COL].Value2 as string;
                return string.IsNullOrEmpty(j) ? null : JObject.Parse(j);
            }
            catch { return null; }
        }

        // YENIDEN KULLANIM ICIN TEMIZLE: tablolar, sekiller ve hucreler silinir.
        public static Worksheet Reuse(Worksheet ws)
        {
            // TERS SIRA - her silme sonraki nesnelerin indekslerini kaydirir.
            try
            {
                // Unlist turns each table into a plain range, and Clear below removes its
                // contents. Each loop has its own try, so a failure stops only that loop.
                for (int i = ws.ListObjects.Count; i >= 1; i--)
                    ws.ListObjects[i].Unlist();
            }
            catch { }
            try
            {
                for (int i = ws.Shapes.Count; i >= 1; i--)
                    ws.Shapes.Item(i).Delete();
            }
            catch { }
            try { ws.Cells.UnMerge(); ws.Cells.Clear(); } catch { }
            // Satir yuksekligi: onceki duzenin acik yuksekligi kalmasin. Standart'a geri don.
            try { ws.Rows.RowHeight = ws.StandardHeight; } catch { }
            // Returning the sheet lets callers pass Reuse(ws) inline as the render target.
            return ws;
        }

        // Calisma kitabi genelinde spec tasiyan sayfalari yeniden yazar,
        // ardindan baglantilari yeniler.
        public static JObject All(Application app)
        {
            Lisans.Gerekli("VERICEK.RAPOR.001");
            var wb = app.ActiveWorkbook ?? throw new Exception(L.T("açık çalışma kitabı yok", "no open workbook"));
            int tbl = 0, pno = 0, fail = 0;
            var hatalar = new JArray();
            // The previous setting is saved so the finally block can restore it even when an
            // exception escapes.
            bool oldSU = app.ScreenUpdating;
            try { app.ScreenUpdating = false; } catch { }
            try
            {
                foreach (Worksheet ws in wb.Worksheets)
                {
                    var spec = ReadSpec(ws);
                    // Sheets without a spec are skipped. A spec whose k is neither value is
                    // neither counted nor reported as failing.
                    if (spec == null) continue;
                    string k = (string)spec["k"];
                    try
                    {
                        if (k == "tablo") { RefreshTable(app, ws, spec); tbl++; }
                        else if (k == "pano") {
                            // Arguments are evaluated left to right, so if Store.Load throws, the
                            // sheet is not cleared.
                            Dashboard.Render(app, Store.Load("panolar", (string)spec["id"]), Reuse(ws));
                            pno++;
                        }
                    }
                    catch (Exception e)
                    {
                        // For example, if two sheets throw, fail becomes 2, ok is false, and
                        // hatalar holds two "SheetName: message" entries.
                        fail++;
                        hatalar.Add(ws.Name + ": " + e.Message);
                        Log.Ex("Refresh." + ws.Name, e);
                    }
                }
                // Formul onbellegi temizlenir ve yeniden hesaplanir.
                if (FormulaEngine.CacheCount > 0)
                {
                    FormulaEngine.ClearCache();
                    try { app.CalculateFull(); } catch { }
                }
                // "VC" ile baslayan model baglantilari varsa tum kitap yenilenir.
                int mdl = 0;
                foreach (WorkbookConnection c in wb.Connections)
                {
                    if (c.Name.StartsWith("VC")) mdl++;
                }
                if (mdl > 0)
                {
                    // Bağlamlı model bağlantılarının sorguları önce seçili firma/döneme çevrilir.
                    LogoBaglam.ModelleriGuncelle(wb);
                    wb.RefreshAll();
                    // RefreshAll can leave queries running in the background. This waits for them
                    // before the full recalculation.
                    try { app.CalculateUntilAsyncQueriesDone(); } catch { }
                    try { app.CalculateFull(); } catch { }
                }
                Log.Write("Refresh.All tablo=" + tbl + " pano=" + pno + " model=" + mdl + " hata=" + fail);
                // The counts let the caller report tables, dashboards, model connections and
                // failures separately.
                return new JObject { ["refreshed"] = true, ["ok"] = fail == 0,
                    ["tablo"] = tbl, ["pano"] = pno, ["model"] = mdl, ["hatalar"] = hatalar };
            }
            finally { try { app.ScreenUpdating = oldSU; } catch { } }
        }

        // Tablonun yazimiyla AYNI yol; parametreler spec'ten.
        private static void RefreshTable(Application app, Worksheet ws, JObject spec)
        {
            // The clone takes the edits below, so the object returned by Store.Load is never
            // modified.
            var p = (JObject)Store.Load("profiller", (string)spec["ds"]).DeepClone();
            var kol = spec["kolonlar"] as JObject;
            if (kol != null) p["kolonlar"] = kol;
            // A missing ozet becomes false.
            p["ozet"] = spec["ozet"] != null && (bool)spec["ozet"];
            // gruplu yalnizca boolean ise tasinir.
            if (spec["gruplu"] != null && spec["gruplu"].Type == JTokenType.Boolean)
                p["gruplu"] = spec["gruplu"];
            // Filtre yoksa bos kosul listesi kullanilir.
            var f = spec["filtre"] as JObject
                ?? new JObject { ["kosullar"] = new JArray() };
            // A missing drill defaults to true, a missing level to 0, and a missing suffix to
            // null. Reuse runs last, after the profile has loaded.
            Render.RenderTable(app, p, f, (string)spec["suffix"],
                spec["drill"] == null || (bool)spec["drill"],
                spec["dims"] as JArray,
                spec["level"] != null ? (int)spec["level"] : 0,
                Reuse(ws));
        }
    }
}
