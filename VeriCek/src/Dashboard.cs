/*
 * Builds a dashboard worksheet in Excel from a JSON dashboard definition. A live definition is
 * handed to LiveDashboard; otherwise the tiles are stacked top to bottom on one sheet. Each tile
 * is resolved to its report, profile and filter through Store. A Sql helper then builds a query,
 * which runs over SqlClient, and the results are written into cells. KPI tiles are gathered in a
 * first pass and drawn as one card strip. Chart, table and pivot tiles follow in definition order:
 * each draw method takes the current top row and returns a row that Render uses to place the next
 * block below it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    /// <summary>
    /// Pano: birden fazla raporu tek bir sayfaya dizer — üstte KPI'lar, altta
    /// yerleşik Excel grafikleri. Her blok, bir raporu OLDUĞU GİBİ kullanır.
    /// </summary>
    public static class Dashboard
    {
        /// <summary>
        /// Shared colour values for the title bar, the KPI card fill, the muted card labels and the
        /// block title bands; they are passed straight to Excel Color properties.
        /// </summary>
        const int CLR_BRAND = 0xE5464F, CLR_SOFT = 0xFFF1EE, CLR_MUTED = 0x80716A,
                  CLR_BAND = 0xF5EEEC;

        /// <summary>
        /// Panoyu oluşturur. Pano <b>canlı</b>ysa (kaynak + dilimleyici) asıl
        /// işi <see cref="LiveDashboard"/>'a devreder.
        /// Salt-okunur pano ise döşemeleri alta alta dizer.
        /// </summary>
        public static string Render(Excel.Application app, JObject pano,
                                    Excel.Worksheet target = null)
        {
            // A null definition is rejected outright, unlike a missing tile list, which is
            // tolerated below.
            if (pano == null) throw new Exception(L.T("pano yok", "no dashboard"));
            // The live check runs before anything else, so for a live dashboard the target sheet
            // argument is ignored and LiveDashboard produces the sheet.
            if (IsLive(pano)) return LiveDashboard.Render(app, pano);

            // A missing or non-array "dosemeler" becomes an empty list, which yields a sheet with
            // only the title row.
            JArray blocks = pano["dosemeler"] as JArray ?? new JArray();
            string ad = (string)(pano["ad"] ?? "Pano");
            Log.Write("Dashboard.Render: " + ad + " (" + blocks.Count + " doseme)");

            // A caller-supplied sheet is drawn over in place; otherwise a new sheet is added and
            // Clean makes its name acceptable to Excel.
            Excel.Worksheet ws = target ?? NewSheet(app, ad + " - Pano");
            Title(ws, ad + L.T("  —  Pano", "  —  Dashboard"));

            // Row 1 holds the title, row 2 stays empty, and blocks start at row 3.
            int row = 3;
            List<KeyValuePair<string, double?>> cards =
                new List<KeyValuePair<string, double?>>();

            // 1) KPI'lar — üstte başlık, altta büyük değer
            foreach (JToken b in blocks)
            {
                // The first pass handles only KPI tiles, and the second pass has no "kpi" branch,
                // so each tile is drawn in exactly one pass.
                if (((string)b["tip"] ?? "").ToLower() != "kpi") continue;
                // A failing KPI tile is logged and skipped so the remaining tiles can still add
                // their cards.
                try { CollectKpi(b, cards); }
                catch (Exception ex) { Log.Ex("Dashboard.kpi", ex); }
            }
            // The strip is drawn only when at least one card was collected, and the next block
            // starts one row below the row it returns.
            if (cards.Count > 0) row = DrawKpiStrip(ws, cards, row) + 1;

            // 2) Çizelgeler
            int chartIdx = 0;
            // Each drawing method returns a row near the end of its block, and the added 1 or 2
            // leaves a gap before the next block.
            foreach (JToken b in blocks)
            {
                string tip = ((string)b["tip"] ?? "").ToLower();
                try
                {
                    // Types other than grafik, tablo and pivot, including "kpi", draw nothing here
                    // but still advance chartIdx.
                    if (tip == "grafik") row = DrawChart(app, ws, b, row) + 1;
                    else if (tip == "tablo") row = DrawTable(ws, b, row) + 1;
                    else if (tip == "pivot") row = DrawPivot(app, ws, b, row, chartIdx) + 2;
                }
                catch (Exception ex)
                {
                    // A failing tile leaves an error band with the exception message at the
                    // current row, and drawing moves on two rows later.
                    Log.Ex("Dashboard.blok." + tip, ex);
                    BlockTitle(ws, row, (string)(b["baslik"] ?? tip) +
                               L.T("  —  HATA: ", "  —  ERROR: ") + ex.Message);
                    row += 2;
                }
                // The index grows for every tile, not only pivots, so pivot names stay unique per
                // tile position: a pivot at the third position gets "VCDM_2", "VCDP_2" and the
                // prefix "P3 ".
                chartIdx++;
            }

            // These formatting steps are best-effort; column A is widened to 28 after AutoFit, so
            // its fixed width wins.
            try { ws.Columns.AutoFit(); } catch { }
            try { ((Excel.Range)ws.Columns[1]).ColumnWidth = 28; } catch { }
            try { app.ActiveWindow.DisplayGridlines = false; } catch { }
            LogoBaglam.BaslikEtiketi(ws, LogoBaglam.PanoBaglamli(pano));
            // A dashboard with an id gets a spec of kind "pano" carrying that id, written to the
            // sheet through Refresh.WriteSpec.
            if (pano["id"] != null)
                Refresh.WriteSpec(ws, new JObject { ["k"] = "pano", ["id"] = (string)pano["id"] });
            Log.Write("Dashboard OK: " + ws.Name);
            return ws.Name;
        }

        /// <summary>Pano canlı mı? canli:false açıkça verilmediyse, dilimleyici
        /// varlığı esas alınır — eski/salt-okunur panolar olduğu gibi kalır.</summary>
        public static bool IsLive(JObject pano)
        {
            // An explicit boolean "canli" decides, even false with slicers present; a non-boolean
            // value such as the string "true" is ignored and the slicer list decides instead.
            if (pano["canli"] != null && pano["canli"].Type == JTokenType.Boolean)
                return (bool)pano["canli"];
            JArray sl = pano["dilimleyiciler"] as JArray;
            return sl != null && sl.Count > 0;
        }

        // ============================================================ Kaynak çözme
        static void Resolve(JToken doseme, out JObject profil, out JObject filtre)
        {
            // A tile must name a report; the report is loaded from "raporlar", and its veriSetiId
            // selects the profile in "profiller".
            string rid = (string)doseme["raporId"];
            if (string.IsNullOrEmpty(rid)) throw new Exception(L.T("döşemenin raporu boş", "tile has no report"));
            JObject rap = Store.Load("raporlar", rid);
            profil = Store.Load("profiller", (string)rap["veriSetiId"]);
            JObject f = rap["filtre"] as JObject;
            // A report without a filter object gets an empty one with an empty "kosullar" array,
            // so the query builders always receive a filter.
            if (f == null) { f = new JObject(); f["kosullar"] = new JArray(); }
            filtre = f;
        }

        // ============================================================ KPI şeridi
        static void CollectKpi(JToken d, List<KeyValuePair<string, double?>> cards)
        {
            // Runs the aggregate totals query and reads only the first result row, pairing result
            // column i with title i.
            JObject pr, fl; Resolve(d, out pr, out fl);
            JObject k = (JObject)pr["kolonlar"];
            SqlResult sr = Sql.AggTotals(LogoBaglam.Kaynak(pr), fl, k);

            List<string> titles = new List<string>();
            JArray ols = k != null ? k["olculer"] as JArray : null;
            // Titles come from the profile measures (label, else column name); with no measures a
            // single title is used, taken from the tile title or defaulting to a row-count
            // caption.
            if (ols != null && ols.Count > 0)
                foreach (JToken m in ols)
                    titles.Add((string)(m["etiket"] ?? m["kolon"]));
            else
                titles.Add((string)(d["baslik"] ?? L.T("Kayıt sayısı", "Row count")));

            // Each tile opens its own connection, built from the profile's connection settings and
            // id.
            using (SqlConnection cn = new SqlConnection(
                Conn.SqlClientCs((JObject)pr["baglanti"], (string)pr["id"], null)))
            {
                cn.Open();
                using (SqlCommand cmd = new SqlCommand(sr.Sql, cn))
                {
                    cmd.CommandTimeout = 120;
                    // Null parameter values are sent as DBNull, because a parameter whose value is
                    // null counts as not supplied.
                    foreach (KeyValuePair<string, object> pr2 in sr.Pars)
                        cmd.Parameters.AddWithValue(pr2.Key, pr2.Value ?? System.DBNull.Value);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        // Pairing stops at the shorter of the title list and the field count, so
                        // surplus titles or columns are dropped.
                        if (rd.Read())
                            for (int i = 0; i < titles.Count && i < rd.FieldCount; i++)
                            {
                                double? v = null;
                                // A NULL or non-numeric value leaves the card value null, which
                                // the strip shows as a dash.
                                if (!rd.IsDBNull(i))
                                    try
                                    {
                                        v = Convert.ToDouble(rd.GetValue(i),
                                            System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    catch { }
                                cards.Add(new KeyValuePair<string, double?>(titles[i], v));
                            }
                    }
                }
            }
        }

        /// <summary>KPI'ları satır başına 4 kart halinde dizer; her kart 3 sütun
        /// genişliğinde, 2 satır yüksekliğindedir. Dönüş: bir sonraki serbest satır.</summary>
        static int DrawKpiStrip(Excel.Worksheet ws, List<KeyValuePair<string, double?>> cards,
                                int top)
        {
            // Each card covers 3 columns, and the cursor steps 4 columns, leaving one blank column
            // between cards; a new card row starts 3 rows down, leaving one blank row.
            const int perRow = 4, span = 3, step = 4;
            int r0 = top, c0 = 1, c = 0;
            int last = top + 1;
            foreach (KeyValuePair<string, double?> card in cards)
            {
                Excel.Range box = ws.Range[ws.Cells[r0, c0], ws.Cells[r0 + 1, c0 + span - 1]];
                box.Interior.Color = CLR_SOFT;
                box.Borders.Color = 0xEADFDB;
                box.Borders.Weight = Excel.XlBorderWeight.xlThin;
                Excel.Range t = ws.Range[ws.Cells[r0, c0], ws.Cells[r0, c0 + span - 1]];
                t.Merge();
                t.Value2 = card.Key;
                t.Font.Bold = true; t.Font.Size = 9; t.Font.Color = CLR_MUTED;
                t.IndentLevel = 1; t.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;
                Excel.Range v = ws.Range[ws.Cells[r0 + 1, c0], ws.Cells[r0 + 1, c0 + span - 1]];
                v.Merge();
                if (card.Value.HasValue) { v.Value2 = card.Value.Value; v.NumberFormat = "#,##0.##"; }
                else v.Value2 = "—";
                v.Font.Bold = true; v.Font.Size = 18; v.Font.Color = CLR_BRAND;
                v.IndentLevel = 1; v.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;
                ((Excel.Range)ws.Rows[r0 + 1]).RowHeight = 26;
                last = r0 + 1;

                c++; c0 += step;
                if (c % perRow == 0) { r0 += 3; c0 = 1; }
            }
            // With 5 cards from row 3, the fifth card sits in rows 6–7, c is 5, and the result is
            // 7. With exactly 4 cards, r0 has already moved to 6, so the result is 5, one row past
            // the last card.
            return Math.Max(last, c % perRow == 0 ? r0 - 1 : r0 + 1);
        }

        // ============================================================ Grafik
        static int DrawChart(Excel.Application app, Excel.Worksheet ws, JToken d, int top)
        {
            JObject pr, fl; Resolve(d, out pr, out fl);
            JObject k = (JObject)pr["kolonlar"];
            // grup kolonu açıkça Sql.GroupTop'a geçirilir
            string grup = (string)d["grup"];
            // The grouping column is the tile's "grup", else the profile's kod column, else its ad
            // column; an empty result stops the chart below.
            if (grup == null) grup = (string)(k["kod"] ?? k["ad"] ?? "");
            // Without measures the column stays null with SUM and the label "Adet"; otherwise the
            // first measure supplies the column, aggregate and label.
            string mKol = null, toplama = "SUM", mAd = "Adet";
            JArray ols = k["olculer"] as JArray;
            if (ols != null && ols.Count > 0)
            {
                mKol = (string)ols[0]["kolon"];
                toplama = (string)(ols[0]["toplama"] ?? "SUM");
                mAd = (string)(ols[0]["etiket"] ?? mKol);
            }
            string title = (string)(d["baslik"] ?? pr["ad"]);
            // Up to 10 groups unless the tile sets "n".
            int n = d["n"] != null ? (int)d["n"] : 10;

            BlockTitle(ws, top, title);
            int r0 = top + 1;
            if (string.IsNullOrEmpty(grup))
            {
                ((Excel.Range)ws.Cells[r0, 1]).Value2 = L.T("Grafik için kod/ad kolonu tanımlı değil.", "No code/name column is defined for the chart.");
                // With no grouping column only a message row is written, and no query runs.
                return r0;
            }

            ((Excel.Range)ws.Cells[r0, 1]).Value2 = grup;
            ((Excel.Range)ws.Cells[r0, 2]).Value2 = mAd;
            Excel.Range head = ws.Range[ws.Cells[r0, 1], ws.Cells[r0, 2]];
            head.Font.Bold = true; head.Interior.Color = CLR_BAND;

            SqlResult sr = Sql.GroupTop(LogoBaglam.Kaynak(pr), fl, grup, mKol, toplama, n,
                                        (string)d["siralama"]);
            int rows = 0;
            using (SqlConnection cn = new SqlConnection(
                Conn.SqlClientCs((JObject)pr["baglanti"], (string)pr["id"], null)))
            {
                cn.Open();
                using (SqlCommand cmd = new SqlCommand(sr.Sql, cn))
                {
                    cmd.CommandTimeout = 120;
                    foreach (KeyValuePair<string, object> pr2 in sr.Pars)
                        cmd.Parameters.AddWithValue(pr2.Key, pr2.Value ?? System.DBNull.Value);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // The header sits at r0 and data starts at r0+1; a NULL group becomes
                            // an empty string, and a NULL value leaves the B cell empty.
                            int rr = r0 + 1 + rows;
                            ((Excel.Range)ws.Cells[rr, 1]).Value2 =
                                rd.IsDBNull(0) ? "" : Convert.ToString(rd.GetValue(0));
                            if (!rd.IsDBNull(1))
                                ((Excel.Range)ws.Cells[rr, 2]).Value2 =
                                    Convert.ToDouble(rd.GetValue(1),
                                        System.Globalization.CultureInfo.InvariantCulture);
                            rows++;
                        }
                    }
                }
            }
            // No rows gives a "No data." line and no chart.
            if (rows == 0)
            {
                ((Excel.Range)ws.Cells[r0 + 1, 1]).Value2 = L.T("Veri yok.", "No data."); return r0 + 1;
            }
            // The whole value column shows whole numbers with thousands separators.
            ws.Range[ws.Cells[r0 + 1, 2], ws.Cells[r0 + rows, 2]].NumberFormat = "#,##0";

            // Yerleşik Excel grafiği — değer sütunu (B), yalın stil
            try
            {
                // The source range includes the header row, so the header cells become the chart's
                // labels.
                Excel.Range src = ws.Range[ws.Cells[r0, 1], ws.Cells[r0 + rows, 2]];
                // AddChart2 is called dynamically with style -1, and the chart type comes from the
                // tile's "grafikTip" through LiveDashboard.ChartType.
                dynamic shape = ((dynamic)ws.Shapes).AddChart2(-1, LiveDashboard.ChartType((string)d["grafikTip"]));
                shape.Chart.SetSourceData(src, Type.Missing);
                shape.Chart.HasTitle = false;
                LiveDashboard.StyleChart(shape, LiveDashboard.ChartType((string)d["grafikTip"]));
                // The chart is anchored at column D of the header row, beside the two data
                // columns.
                shape.Top = ((Excel.Range)ws.Cells[r0, 4]).Top;
                shape.Left = ((Excel.Range)ws.Cells[r0, 4]).Left;
                shape.Width = 420; shape.Height = 240;
            }
            catch (Exception ex) { Log.Ex("Dashboard.chart.shape", ex); }
            // At least 16 rows are reserved, so short data still leaves room for the 240pt-high
            // chart (16 rows of the default 15pt height) before the next block.
            return r0 + Math.Max(rows, 16);
        }

        // ============================================================ Pivot blok
        /// <summary>
        /// Pano bloğu: raporun model pivotunu doğrudan panoya yerleştirir.
        /// Dönüş: pivotun altındaki ilk satır.
        /// </summary>
        static int DrawPivot(Excel.Application app, Excel.Worksheet ws, JToken d,
                             int top, int idx)
        {
            JObject pr, fl; Resolve(d, out pr, out fl);
            string title = (string)(d["baslik"] ?? pr["ad"]);
            BlockTitle(ws, top, title);
            Excel.Workbook wb = (Excel.Workbook)ws.Parent;
            // The tile index makes the model and pivot names unique on the workbook, and
            // "P"+(idx+1) gives each pivot its own prefix.
            Excel.PivotTable pt = VeriCek.Render.BuildModelPivot(app, wb, ws, pr, fl, top + 1,
                "VCDM_" + idx, "VCDP_" + idx, "P" + (idx + 1) + " ");
            // If the pivot's range cannot be read, the block is assumed to take 14 rows.
            int next = top + 14;
            try { next = pt.TableRange2.Row + pt.TableRange2.Rows.Count; } catch { }
            return next;
        }

        // ============================================================ Tablo özeti
        static int DrawTable(Excel.Worksheet ws, JToken d, int top)
        {
            JObject pr, fl; Resolve(d, out pr, out fl);
            string title = (string)(d["baslik"] ?? pr["ad"]);
            // Up to 20 rows unless the tile sets "n".
            int n = d["n"] != null ? (int)d["n"] : 20;
            BlockTitle(ws, top, title);
            int r0 = top + 1, rows = 0, cols = 0;
            Type[] types = new Type[0]; string[] hdrs = new string[0];
            SqlResult sr = Sql.TopN(LogoBaglam.Kaynak(pr), fl, n);
            using (SqlConnection cn = new SqlConnection(
                Conn.SqlClientCs((JObject)pr["baglanti"], (string)pr["id"], null)))
            {
                cn.Open();
                using (SqlCommand cmd = new SqlCommand(sr.Sql, cn))
                {
                    cmd.CommandTimeout = 120;
                    foreach (KeyValuePair<string, object> pr2 in sr.Pars)
                        cmd.Parameters.AddWithValue(pr2.Key, pr2.Value ?? System.DBNull.Value);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        // Column headers are written from the reader even when no rows come back.
                        cols = rd.FieldCount;
                        types = new Type[cols]; hdrs = new string[cols];
                        for (int i = 0; i < cols; i++) { types[i] = rd.GetFieldType(i); hdrs[i] = rd.GetName(i); }
                        for (int i = 0; i < cols; i++)
                            ((Excel.Range)ws.Cells[r0, i + 1]).Value2 = rd.GetName(i);
                        List<object[]> rset = new List<object[]>();
                        while (rd.Read())
                        {
                            object[] row = new object[cols];
                            for (int i = 0; i < cols; i++)
                                row[i] = rd.IsDBNull(i) ? null : rd.GetValue(i);
                            rset.Add(row); rows++;
                        }
                        // Rows are buffered and written with one Value2 assignment on a 2-D array
                        // rather than cell by cell; NULLs stay null and appear as empty cells.
                        if (rset.Count > 0)
                        {
                            object[,] buf = new object[rset.Count, cols];
                            for (int r = 0; r < rset.Count; r++)
                                for (int c = 0; c < cols; c++) buf[r, c] = rset[r][c];
                            ws.Range[ws.Cells[r0 + 1, 1], ws.Cells[r0 + rset.Count, cols]].Value2 = buf;
                            // ondalık/para/oran sütunları kendi sayı biçimiyle gelsin
                            for (int i = 0; i < cols; i++)
                            {
                                // Columns whose type has no format from ColFormat keep Excel's
                                // default format.
                                string fmt = VeriCek.Render.ColFormat(rd.GetFieldType(i));
                                if (fmt == null) continue;
                                try
                                {
                                    Excel.Range col = ws.Range[ws.Cells[r0 + 1, i + 1], ws.Cells[r0 + rset.Count, i + 1]];
                                    col.NumberFormat = fmt;
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            // FinishTable runs only when the query returned columns, and it gets the field types,
            // headers and profile columns gathered above.
            if (cols > 0) VeriCek.Render.FinishTable(null, ws, r0, rows, cols, types, hdrs,
                                             (JObject)pr["kolonlar"], 0, false, false);
            // With top 10 and 5 rows, the header is row 11, the data rows are 12–16, and the
            // result is 18; with no rows it is 12.
            return r0 + rows + 1 + (rows > 0 ? 1 : 0);
        }

        // ============================================================ Yardımcılar
        static Excel.Worksheet NewSheet(Excel.Application app, string name)
        {
            // Uses the active workbook, or creates one when none is open; Worksheets.Add inserts
            // the new sheet before the active one.
            Excel.Workbook wb = app.ActiveWorkbook ?? app.Workbooks.Add();
            Excel.Worksheet ws = (Excel.Worksheet)wb.Worksheets.Add();
            // If the name is rejected, for example because another sheet already has it, the sheet
            // keeps Excel's default name.
            try { ws.Name = Clean(name); } catch { }
            return ws;
        }
        static void Title(Excel.Worksheet ws, string t)
        {
            // The title band spans columns A to L of row 1.
            Excel.Range r = ws.Range[ws.Cells[1, 1], ws.Cells[1, 12]];
            r.Merge(); r.Value2 = t; r.Font.Size = 15; r.Font.Bold = true;
            r.Font.Color = 0xFFFFFF; r.Interior.Color = CLR_BRAND;
            r.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter; r.IndentLevel = 1;
            ((Excel.Range)ws.Rows[1]).RowHeight = 28;
        }
        static void BlockTitle(Excel.Worksheet ws, int row, string t)
        {
            // Block titles span columns A to J of their row.
            Excel.Range r = ws.Range[ws.Cells[row, 1], ws.Cells[row, 10]];
            r.Merge(); r.Value2 = t; r.Font.Size = 12; r.Font.Bold = true;
            r.Font.Color = CLR_BRAND; r.Interior.Color = CLR_BAND; r.IndentLevel = 1;
            r.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;
            ((Excel.Range)ws.Rows[row]).RowHeight = 22;
        }
        static string Clean(string s)
        {
            // Characters Excel forbids in sheet names become spaces, and the name is cut to
            // Excel's 31-character limit; "Satış: Q1/Q2" becomes "Satış  Q1 Q2".
            foreach (char c in new[] { ':', '\\', '/', '?', '*', '[', ']' }) s = s.Replace(c, ' ');
            s = s.Trim(); if (s.Length > 31) s = s.Substring(0, 31);
            // A name that is empty after cleaning falls back to "Pano".
            return s.Length > 0 ? s : "Pano";
        }
    }
}
