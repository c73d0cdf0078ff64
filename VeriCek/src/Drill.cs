using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using WF = System.Windows.Forms;
using DrawingColor = System.Drawing.Color;
using Microsoft.Web.WebView2.Core;
using SDoc = DocumentFormat.OpenXml.Wordprocessing;
using SSheet = DocumentFormat.OpenXml.Spreadsheet;
using Missing = System.Reflection.Missing;
using SLine = DocumentFormat.OpenXml.Drawing;
using SC = DocumentFormat.OpenXml.Drawing.Charts;

namespace VeriCek
{
    // Özet → drill-down (hücreden aşağı inceleme)
    //
    // Özet satırının KOD hücresine çift tıklanınca zincirdeki sonraki boyut
    // (hücredeki değerle filtrelenmiş) yeni sayfada açılır; zincirin sonunda
    // düz detay listesi basılır.
    public static class Drill
    {
        // Gizli kolon (A1): bağlamı hücreye yazarız → drill ayrı bir bellek
        // durumu tutmadan çalışır.
        private const int CTX_COL = 16384; // XFD·son kolon

        /// <summary>Özet sayfası üretildi — bağlamı sayfaya iliştir.</summary>
        public static void WriteContext(Excel.Worksheet ws, string dsId, string kodName, int kodCol, int dataRow, JObject filtre, JArray dims, int level)
        {
            try
            {
                // When dims is missing the chain is just the code column, so the first drill goes
                // straight to detail rows.
                var ctx = new JObject
                {
                    ["ds"] = dsId,
                    ["kod"] = kodName,
                    ["kodcol"] = kodCol,
                    ["dr"] = dataRow,
                    ["dims"] = dims ?? new JArray(kodName),
                    ["level"] = level,
                    ["filter"] = filtre ?? new JObject { ["kosullar"] = new JArray() }
                };
                ((Excel.Range)ws.Cells[1, CTX_COL]).Value2 = ctx.ToString(Formatting.None);
            }
            catch (Exception ex) { Log.Ex("Drill.WriteContext", ex); }
        }

        private static JObject ReadContext(Excel.Worksheet ws)
        {
            try
            {
                var s = ((Excel.Range)ws.Cells[1, CTX_COL]).Value2 as string;
                // An empty cell or unparsable JSON means this sheet was not produced by the
                // report, so the double-click is left to other handlers.
                if (string.IsNullOrEmpty(s)) return null;
                return JObject.Parse(s);
            }
            catch { return null; }
        }

        /// <summary>
        /// VeriÇek sayfasında KOD hücresine çift tık ⇒ bir sonraki boyutla
        /// drill (özet→detay).
        /// true: bizim sayfa + hedef KOD hücresi; false: başkasına devret.
        /// </summary>
        public static bool TryHandle(Excel.Application app, object shObj, object targetObj)
        {
            if (!(shObj is Excel.Worksheet ws) || !(targetObj is Excel.Range cell)) return false;
            var ctx = ReadContext(ws);
            if (ctx == null) return false;

            int kodCol = (int?)ctx["kodcol"] ?? 0;
            int dataRow = (int?)ctx["dr"] ?? 0;
            if (kodCol <= 0 || dataRow <= 0) return false;
            // Only cells in the code column at or below the first data row count; headers above
            // dataRow fall through.
            if (cell.Column != kodCol || cell.Row < dataRow) return false;
            // A row holding any formula, or mixed content where HasFormula is not a bool, is never
            // drilled; if reading HasFormula throws, the check is skipped and the drill continues.
            try { if (!(cell.EntireRow.HasFormula is bool hasFormula) || hasFormula) return false; } catch { } // formül içeren satırda drill YOK

            string val = null;
            try
            {
                // Text DEĞİL Value2: ZAMAN hücreleri Excel'de seri sayıdır,
                // biçimli metin filtrede kayda çözülmez.
                var v = cell.Value2;
                if (v != null) val = System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { }
            if (string.IsNullOrWhiteSpace(val)) return false;
            var dsId = (string)ctx["ds"];
            // Boyut zinciri: ["KOD","KNK1"…] · level: tıklanan hücrenin
            // tablosunun seviyesi.
            var dims = ctx["dims"] as JArray ?? new JArray((string)ctx["kod"]);
            int level = (int?)ctx["level"] ?? 0;
            // level must index dims; a stale or hand-edited context outside that range is passed
            // to other handlers.
            if (string.IsNullOrEmpty(dsId) || level < 0 || level >= dims.Count) return false;
            try { Lisans.Gerekli("VERICEK.RAPOR.001"); }
            catch (LisansException ex)
            {
                // Lisans yoksa durum çubuğuna yaz, drill yapma.
                try { app.StatusBar = "VeriÇek: " + ex.Message; } catch { }
                // Returning true even without a licence keeps Excel from treating the double-click
                // as its own, such as entering cell edit mode.
                return true;
            }
            Log.Write("Drill: ds=" + dsId + " dim[" + level + "]=" + dims[level] + "=" + val);
            RenderNext(app, dsId, dims, level, val, ctx["filter"] as JObject);
            return true;
        }

        private static void RenderNext(Excel.Application app, string dsId, JArray dims, int level, string val, JObject baseFilter)
        {
            // Conditions are copied from the parent filter and one more is appended, so each level
            // narrows the previous one; a missing filter starts from an empty list.
            var kosullar = new JArray();
            var parent = baseFilter?["kosullar"] as JArray;
            if (parent != null)
                foreach (var k in parent) kosullar.Add(k.DeepClone());
            // Önceki boyut = hücredeki değer
            kosullar.Add(new JObject { ["kolon"] = (string)dims[level], ["tip"] = "in",
                                        ["degerler"] = new JArray(val) });
            var f = new JObject { ["kosullar"] = kosullar };

            int next = level + 1;
            // The profile is deep-cloned so that switching ozet and rewriting kolonlar here never
            // alters the stored profile other sheets read.
            var pr = (JObject)Store.Load("profiller", dsId).DeepClone();
            if (next < dims.Count)
            {
                // Gelecek boyut = zincirdeki SONRAKİ boyut (KOD→SEMT→KNK1→KNK2)
                var dim = (string)dims[next];
                // Past the clicked level there is another dimension, so the next sheet is again a
                // summary grouped by it, with its name and sub-dimensions cleared and the same
                // chain passed on at level next.
                pr["ozet"] = true;
                var kl = (JObject)pr["kolonlar"];
                kl["kod"] = dim; kl["ad"] = "";
                kl["boyutlar"] = new JArray();
                Render.RenderTable(app, pr, f, "  —  " + dim + " (" + val + ")", true, dims, next, null);
            }
            else
            {
                // At the last level of the chain the sheet becomes a plain detail list, and no
                // chain is passed on, so those rows cannot be drilled again.
                pr["ozet"] = false;
                Render.RenderTable(app, pr, f, L.T("  —  Detay (", "  —  Detail (") + val + ")", false, null, 0, null);
            }
        }
    }
}
