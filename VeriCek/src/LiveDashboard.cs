/*
 * Builds a live dashboard sheet and a hidden data sheet in the active workbook from a JSON
 * dashboard description. The description's tiles are KPI cards, charts and pivot tables. Each
 * tile's report is loaded, and reports with the same dataset id and serialized filter share one
 * data-model source, which has its own tag and connection name. Layout runs top-down: first a band
 * is reserved for slicers, then rows for KPI cards, then a two-column grid of pivot charts fed by
 * pivots on the hidden sheet, then native PivotTables. Slicers are created after every pivot
 * exists so they can connect to all of a source's pivots, and KPI formulas are written last so
 * they can name those slicers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    /// <summary>
    /// Kütüphane panosunu çalışma kitabının içinde canlı bir Power Pivot
    /// panosu olarak kurar: dilimleyiciler, KPI kartları (CUBEVALUE), pivot
    /// grafikler ve PivotTable'lar. Hepsi aynı veri modelini paylaşır ve
    /// dilimleyiciler hepsini birlikte filtreler.
    /// </summary>
    public static class LiveDashboard
    {
        /// <summary>
        /// Colour values passed straight to Excel Color/RGB properties. SLICER_H is the slicer
        /// height in points and also sizes the empty band reserved for slicers at the top of the
        /// sheet.
        /// </summary>
        const int CLR_BRAND = 0xE5464F;
        const int CLR_SOFT = 0xFFF1EE;
        const int CLR_MUTED = 0x80716A;
        const int CLR_BAND = 0xF5EEEC;
        const double SLICER_H = 112;

        public static string Render(Excel.Application app, JObject pano)
        {
            // A missing "dosemeler" gives an empty array, so only the title, the note and the
            // context label are written.
            var dosemeler = pano["dosemeler"] as JArray ?? new JArray();
            string paAd = (string)(pano["ad"] ?? "Pano");
            Log.Write("LiveDashboard.Render: " + paAd + " (" + dosemeler.Count + " doseme)");

            Excel.Workbook wb = app.ActiveWorkbook ?? app.Workbooks.Add();
            bool prevScr = app.ScreenUpdating;
            // Screen updating is switched off while the sheets are built, and the finally block
            // restores the saved value.
            try { app.ScreenUpdating = false; } catch { }
            try
            {
                Excel.Worksheet ps = VeriCek.Render.NewSheet(app, paAd + " - Pano");
                Excel.Worksheet ds = VeriCek.Render.NewSheet(app, paAd + " - Veri");
                // Columns A:R get a fixed width because KPI cards span columns 1–15 and the title
                // bars span columns 1–16.
                try { ((Excel.Range)ps.Columns["A:R", Type.Missing]).ColumnWidth = 10.5; } catch { }

                Title(ps, paAd + L.T("  —  Canlı Pano", "  —  Live Dashboard"));
                Note(ps, 2, L.T("Dilimleyicilerle filtreleyin · Veri › Tümünü Yenile ile güncellenir · Kaynak: VeriÇek",
                                "Filter with the slicers · update with Data › Refresh All · Source: VeriÇek"));

                // --- kaynak kütüphaneleri içeri aktar (önbellek anahtarına göre) ---
                var sources = new Dictionary<string, Src>();
                // items runs parallel to dosemeler: items[i] is the source of tile i, and the
                // split loop below depends on that index match.
                var items = new List<Src>();
                foreach (JToken d in dosemeler)
                {
                    JObject rapor = Store.Load("raporlar", (string)d["raporId"]);
                    string vsId = (string)rapor["veriSetiId"];
                    JObject prof = Store.Load("profiller", vsId);
                    JObject filtre = rapor["filtre"] as JObject ?? new JObject();
                    // Normalizing the filter makes a missing filter and a filter of {} both
                    // serialize as {"kosullar":[]}, so they produce the same cache key.
                    if (!(filtre["kosullar"] is JArray)) filtre["kosullar"] = new JArray();
                    // The key joins the dataset id with the compact filter JSON. Conditions listed
                    // in a different order serialize differently, so they give separate sources.
                    string key = vsId + "|" + filtre.ToString(Newtonsoft.Json.Formatting.None);
                    Src src;
                    if (!sources.TryGetValue(key, out src))
                    {
                        // The tag is the smallest number n for which "VCL_n" is not already a
                        // connection name, for example "3" when VCL_1 and VCL_2 exist.
                        string tag = UniqueTag(wb);
                        src = new Src { Key = key, Conn = "VCL_" + tag, Tag = tag, Profil = prof };
                        // The label function appends the tag, so measures built from different
                        // sources get distinct names.
                        src.Info = VeriCek.Render.LoadModel(wb, prof, filtre, src.Conn, lbl => "∑ " + lbl + " · " + tag);
                        // Every source keeps at least one measure, because ChartPivot and
                        // HelperPivot index Measures[0].
                        if (src.Info.Measures.Count == 0) AddCountMeasure(wb, src);
                        sources[key] = src;
                    }
                    items.Add(src);
                }

                // --- dilimleyiciler için en üstte yer ayır ---
                List<string> slicerCols = ((pano["dilimleyiciler"] as JArray) ?? new JArray())
                    .Select(x => (string)x).Where(x => !string.IsNullOrEmpty(x)).ToList();
                // Rows 1 and 2 hold the title and the note, and content starts at row 4.
                int dashRow = 4;
                int slicerRow = dashRow;
                if (slicerCols.Count > 0)
                {
                    // Move dashRow down until its top is SLICER_H+12 points below row 4. If every
                    // row were 15 points tall, the target of 124 points would push dashRow from 4
                    // to 13.
                    double lim = D(((Excel.Range)ps.Cells[dashRow, 1]).Top) + SLICER_H + 12;
                    while (D(((Excel.Range)ps.Cells[dashRow, 1]).Top) < lim) dashRow++;
                }

                // --- döşemeleri türüne göre ayır ---
                var kpiler = new List<Tuple<JToken, Src>>();
                var grafikler = new List<Tuple<JToken, Src>>();
                var gosterim = new List<Tuple<JToken, Src>>();
                for (int i = 0; i < dosemeler.Count; i++)
                {
                    // The type is compared in lowercase. A tile of any other type fits none of the
                    // lists and is not drawn, though its source was still loaded above.
                    string bl = ((string)dosemeler[i]["tip"] ?? "").ToLower();
                    var pack = Tuple.Create(dosemeler[i], items[i]);
                    if (bl == "kpi") kpiler.Add(pack);
                    else if (bl == "grafik") grafikler.Add(pack);
                    else if (bl == "pivot" || bl == "tablo") gosterim.Add(pack); // ikisi de Excel PivotTable
                }

                // --- KPI kartları için yer ayır (satırda 4 kart, kart 3 satır) ---
                int kpiRow = dashRow;
                // Space is counted in cards, not tiles: a KPI tile without "olcu" yields one card
                // per measure.
                int kpiCount = kpiler.Sum(k => KpiMeasures(k.Item1, k.Item2).Count);
                // Each card row is 3 sheet rows, plus one spacer row. With 5 cards that is
                // ceil(1.25)=2 card rows, so 7 rows are reserved.
                if (kpiCount > 0) dashRow += 3 * (int)Math.Ceiling(kpiCount / 4.0) + 1;

                // --- 1) özet grafikler: YARIM sayfa genişliğinde (2 sütun x N satır) ---
                int r = dashRow;
                // twoCol is the next free column on the hidden data sheet. Each chart pivot takes
                // 4 columns and each helper pivot 3. inRow counts the charts that were placed.
                int twoCol = 1, inRow = 0;
                // Chart width, height and gap in points.
                const double CH_W = 430, CH_H = 250, COL_GAP = 14;
                {
                    double g0T = D(((Excel.Range)ps.Cells[r, 1]).Top), g0L = D(((Excel.Range)ps.Cells[r, 1]).Left);
                    foreach (var gt in grafikler)
                    {
                        try
                        {
                            Excel.PivotTable gpt = ChartPivot(wb, ds, twoCol, gt.Item1, gt.Item2);
                            gt.Item2.Pivots.Add(gpt);
                            twoCol += 4;
                            // The row pitch of 286 points is CH_H + COL_GAP + 22, which covers the
                            // 20-point offset AddPivotChart adds. The third chart (inRow 2) lands
                            // at g0T+286 in the left column.
                            double gTop = g0T + (inRow / 2) * (CH_H + COL_GAP + 22);
                            double gLeft = g0L + (inRow % 2) * (CH_W + COL_GAP);
                            AddPivotChart(ps, gpt, gt.Item1, gTop, gLeft, CH_W, CH_H);
                            inRow++;
                        }
                        catch (Exception ex) { Log.Ex("LiveDashboard.grafik", ex); }
                    }
                    if (inRow > 0)
                    {
                        while (D(((Excel.Range)ps.Cells[r, 1]).Top) < g0T + ((inRow + 1) / 2) * (CH_H + COL_GAP + 22)) r++;
                        r++;
                    }
                }

                // --- 2) gösterim: Excel'in yerel PivotTable'ı ---
                foreach (var gt in gosterim)
                {
                    try
                    {
                        // The block title is the tile's "baslik", or else the source profile's
                        // "ad".
                        BlockTitle(ps, r, (string)(gt.Item1["baslik"] ?? gt.Item2.Profil["ad"]));
                        Excel.PivotTable tpt = TilePivot(wb, ps, r + 1, gt.Item1, gt.Item2);
                        gt.Item2.Pivots.Add(tpt);
                        // Waits for data-model queries so that TableRange2 has its final size
                        // before the columns are fitted and measured.
                        try { app.CalculateUntilAsyncQueriesDone(); } catch { }
                        // Sütunları içeriğe göre genişlet, biraz pay bırak.
                        try
                        {
                            // Turning off HasAutoFormat stops a pivot refresh from resetting the
                            // widths set below.
                            tpt.HasAutoFormat = false;
                            tpt.TableRange2.Columns.AutoFit();
                            foreach (Excel.Range kolon in tpt.TableRange2.Columns)
                                kolon.ColumnWidth = Convert.ToDouble(kolon.ColumnWidth) + 1.5;
                        }
                        catch { }
                        // If the table range cannot be read, the block is taken to end 14 rows
                        // below the title.
                        int end = r + 14;
                        try { end = tpt.TableRange2.Row + tpt.TableRange2.Rows.Count; } catch { }
                        // The optional chart sits 24 points to the right of the table, at the
                        // table's first row.
                        if (gt.Item1["grafik"] != null && (bool)gt.Item1["grafik"])
                        {
                            double gTop = D(((Excel.Range)ps.Cells[r + 1, 1]).Top);
                            double gLeft = 24 + D(tpt.TableRange2.Left) + D(tpt.TableRange2.Width);
                            AddPivotChart(ps, tpt, gt.Item1, gTop, gLeft, CH_W, CH_H);
                            // The block ends under the chart (20 points down, CH_H tall) even when
                            // the table is shorter.
                            while (D(((Excel.Range)ps.Cells[end, 1]).Top) < gTop + 20 + CH_H) end++;
                        }
                        // Leaves two empty rows after the table (or the chart) before the next
                        // block.
                        r = end + 2;
                    }
                    catch (Exception ex)
                    {
                        Log.Ex("LiveDashboard.pivot", ex);
                        // A failed block leaves an error title row, and layout continues two rows
                        // lower.
                        BlockTitle(ps, r, "HATA: " + ex.Message);
                        r += 2;
                    }
                }

                // --- 3) dilimleyiciler: bağlı bloklarla aynı Power Pivot önbelleği ---
                if (slicerCols.Count > 0)
                {
                    // Slicers float over the band reserved from row 4.
                    double sTop = D(((Excel.Range)ps.Cells[slicerRow, 1]).Top);
                    double sLeft = D(((Excel.Range)ps.Cells[slicerRow, 1]).Left);
                    int sIdx = 0;
                    foreach (string col in slicerCols)
                    {
                        // Each column gets one slicer for each source whose model table has that
                        // column, so a column shared by two sources gives two slicers.
                        foreach (Src s in sources.Values)
                        {
                            if (!HasColumn(wb, s, col)) continue;
                            // A source with no pivot yet, for example one used only by KPI tiles,
                            // gets a helper pivot so its slicer cache has a pivot to attach to.
                            if (s.Pivots.Count == 0) s.Pivots.Add(HelperPivot(wb, ds, ref twoCol, s));
                            try
                            {
                                // The cache is created on the first pivot, and the loop below
                                // connects the source's other pivots so one slicer filters them
                                // all.
                                Excel.SlicerCache sc = wb.SlicerCaches.Add2(
                                    s.Pivots[0], "[" + s.Info.Table + "].[" + col + "]", Type.Missing, Type.Missing);
                                for (int i = 1; i < s.Pivots.Count; i++)
                                {
                                    try { sc.PivotTables.AddPivotTable(s.Pivots[i]); }
                                    catch (Exception ex) { Log.Ex("slicer.connect", ex); }
                                }
                                // When there is more than one source, the caption adds the profile
                                // name to tell apart slicers for the same column.
                                string ad = sources.Count > 1 ? col + " · " + s.Profil["ad"] : col;
                                Excel.Slicer sl = sc.Slicers.Add(ps, Type.Missing, Type.Missing, ad,
                                    sTop, sLeft + sIdx * 190, 180, SLICER_H);
                                try { sl.Shape.Placement = Excel.XlPlacement.xlFreeFloating; } catch { }
                                // Slicer cache names are recorded so CubeFormula can pass them to
                                // CUBEVALUE.
                                s.SlicerNames.Add(sc.Name);
                                sIdx++;
                            }
                            catch (Exception ex) { Log.Ex("LiveDashboard.slicer " + col, ex); }
                        }
                    }
                }

                // --- 4) KPI kartları: dilimleyicilerden sonra, formüller onlara bağlansın ---
                if (kpiCount > 0)
                {
                    // Cards fill the rows reserved earlier, at columns 1, 5, 9 and 13: three cells
                    // wide with a one-column gap.
                    int kr = kpiRow, kc = 1, kn = 0;
                    foreach (var kt in kpiler)
                    {
                        foreach (var m in KpiMeasures(kt.Item1, kt.Item2))
                        {
                            DrawKpiCard(ps, kr, kc, m.Item2, CubeFormula(m.Item1, kt.Item2), kt.Item1["hedef"]);
                            kn++;
                            kc += 4;
                            // After every fourth card the next one starts 3 rows lower at column
                            // 1. The fifth card goes to kpiRow+3, column 1.
                            if (kn % 4 == 0) { kr += 3; kc = 1; }
                        }
                    }
                }

                // Cube formulas are asynchronous, so the code waits for the queries and then
                // recalculates so the cards show values.
                try { app.CalculateUntilAsyncQueriesDone(); } catch { }
                try { app.Calculate(); } catch { }
                // The data sheet is hidden only after every pivot on it has been built.
                try { ds.Visible = Excel.XlSheetVisibility.xlSheetHidden; } catch { }
                LogoBaglam.BaslikEtiketi(ps, LogoBaglam.PanoBaglamli(pano));
                try
                {
                    ps.Activate();
                    app.ActiveWindow.DisplayGridlines = false;
                }
                catch { }
                Log.Write("LiveDashboard OK: " + ps.Name + " kaynak=" + sources.Count + " grafik=" + inRow
                    + " slicer=" + sources.Values.Sum(s => s.SlicerNames.Count));
                // Returns the name of the dashboard sheet.
                return ps.Name;
            }
            finally
            {
                try { app.ScreenUpdating = prevScr; } catch { }
            }
        }

        // ----------------------------------------------------------- yardımcılar

        // Bir KPI döşemesinin kartları: boş "olcu" = tüm ölçüler; "baslik"
        // verilirse kart etiketi "<baslik> · <etiket>" olur.
        static List<Tuple<string, string>> KpiMeasures(JToken d, Src s)
        {
            // Each entry is a measure name paired with a card label. An "olcu" that matches no
            // label and no source column gives no card.
            var list = new List<Tuple<string, string>>();
            string isim = (string)d["olcu"];
            for (int i = 0; i < s.Info.Measures.Count; i++)
            {
                string lbl = s.Info.Labels[i];
                if (!string.IsNullOrEmpty(isim)
                    && !string.Equals(isim, lbl, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(isim, OlcuKolon(s, i), StringComparison.OrdinalIgnoreCase))
                    continue;
                string baslik = (string)d["baslik"];
                list.Add(Tuple.Create(s.Info.Measures[i],
                    string.IsNullOrEmpty(baslik) ? lbl : (baslik + " · " + lbl)));
            }
            return list;
        }

        // Ölçünün profildeki kaynak kolon adı (ölçü sırasıyla eşleşir); ölçü
        // bu adla da seçilebilir.
        static string OlcuKolon(Src s, int i)
        {
            // Returns null when the profile lacks kolonlar.olculer or has fewer entries than i.
            // The row-count measure from AddCountMeasure has no entry, so only its label can
            // select it.
            var olculer = (s.Profil["kolonlar"] as JObject)?["olculer"] as JArray;
            if (olculer == null || i >= olculer.Count) return null;
            return (string)olculer[i]["kolon"];
        }

        // KPI hücresi: veri modelindeki ölçünün CUBEVALUE'su; kaynağın
        // dilimleyicileri formüle eklenir, kart onlarla filtrelenir.
        static string CubeFormula(string measure, Src s)
        {
            // "]" is doubled to escape the bracketed MDX name, so a measure A]B becomes
            // [Measures].[A]]B]. Slicer cache names are appended as bare arguments so the value
            // follows the slicer selection.
            string f = "=CUBEVALUE(\"ThisWorkbookDataModel\",\"[Measures].[" + measure.Replace("]", "]]") + "]\"";
            foreach (string sn in s.SlicerNames) f += "," + sn;
            return f + ")";
        }

        static void DrawKpiCard(Excel.Worksheet ws, int r, int c, string label, string formula, JToken hedef)
        {
            // A 3×3 cell card: merged title row, merged value row and merged footer row, with a
            // thick left border.
            Excel.Range card = ws.Range[ws.Cells[r, c], ws.Cells[r + 2, c + 2]];
            card.Interior.Color = CLR_SOFT;
            card.Borders[Excel.XlBordersIndex.xlEdgeLeft].Color = CLR_BRAND;
            card.Borders[Excel.XlBordersIndex.xlEdgeLeft].Weight = Excel.XlBorderWeight.xlThick;

            ws.Range[ws.Cells[r, c], ws.Cells[r, c + 2]].Merge();
            Excel.Range title = ws.Range[ws.Cells[r, c], ws.Cells[r, c + 2]];
            title.Value2 = label; title.Font.Bold = true; title.Font.Size = 9;
            title.Font.Color = CLR_MUTED; title.IndentLevel = 1;

            ws.Range[ws.Cells[r + 1, c], ws.Cells[r + 1, c + 2]].Merge();
            Excel.Range val = ws.Range[ws.Cells[r + 1, c], ws.Cells[r + 1, c + 2]];
            // Three-section format: positive, negative, and a dash for zero.
            val.Formula = formula; val.NumberFormat = "#,##0;-#,##0;—";
            val.Font.Bold = true; val.Font.Size = 18; val.Font.Color = CLR_BRAND;
            val.IndentLevel = 1; val.HorizontalAlignment = Excel.XlHAlign.xlHAlignLeft;
            ((Excel.Range)ws.Rows[r + 1]).RowHeight = 27;

            ws.Range[ws.Cells[r + 2, c], ws.Cells[r + 2, c + 2]].Merge();
            Excel.Range foot = ws.Range[ws.Cells[r + 2, c], ws.Cells[r + 2, c + 2]];
            foot.Font.Size = 9; foot.Font.Color = CLR_MUTED; foot.IndentLevel = 1;

            double hedefDeger;
            // A footer is written only for a numeric, non-zero target. The number is parsed with
            // the invariant culture, so a target given as "200" qualifies.
            if (hedef != null && hedef.Type != JTokenType.Null &&
                double.TryParse(hedef.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out hedefDeger)
                && hedefDeger != 0)
            {
                // Relative A1 address of the value cell. The footer then reads value/target as a
                // percentage: a value of 150 against a target of 200 shows "Hedef: 200  ·  %75".
                string valRef = ((Excel.Range)ws.Cells[r + 1, c]).get_Address(false, false,
                    Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                string h = hedefDeger.ToString(CultureInfo.InvariantCulture);
                foot.Formula = "=\"Hedef: \"&FIXED(" + h + ",0)&\"  ·  %\"&FIXED(IFERROR(" + valRef + "/" + h + ",0)*100,0)";
            }
        }

        // Grafik kaynağı: gizli veri sayfasında grup kolonu x tek ölçü pivotu,
        // "grup" sıralaması istenmedikçe en büyük n değer.
        static Excel.PivotTable ChartPivot(Excel.Workbook wb, Excel.Worksheet data, int col, JToken d, Src s)
        {
            JObject kol = (JObject)s.Profil["kolonlar"];
            // Grouping column: the tile's "grup", else the profile's "ad" column, else its "kod"
            // column. If none is set the method throws, and Render logs the failure and skips the
            // chart.
            string grupKolon = (string)d["grup"] ?? (string)kol["ad"] ?? (string)kol["kod"];
            if (string.IsNullOrEmpty(grupKolon)) throw new Exception(L.T("grafik için grup kolonu yok", "no grouping column for the chart"));
            int mi = MeasureIndex(d, s);

            Excel.PivotCache cache = wb.PivotCaches().Create(
                Excel.XlPivotTableSourceType.xlExternal, wb.Connections["ThisWorkbookDataModel"], Type.Missing);
            // The pivot starts at row 3 of the given column, and row 1 of that column gets a title
            // (see below).
            Excel.PivotTable pt = (Excel.PivotTable)cache.CreatePivotTable(data.Cells[3, col], VeriCek.Render.UniquePivot(wb, "VCLG_" + s.Tag), Type.Missing, Type.Missing);
            pt.CubeFields["[" + s.Info.Table + "].[" + grupKolon + "]"].Orientation = Excel.XlPivotFieldOrientation.xlRowField;
            Excel.PivotField df = pt.AddDataField(pt.CubeFields["[Measures].[" + s.Info.Measures[mi] + "]"], Type.Missing, Type.Missing);
            try { df.Caption = s.Info.Labels[mi]; } catch { }
            try { df.NumberFormat = "#,##0"; } catch { }
            try { pt.RowGrand = false; pt.ColumnGrand = false; } catch { }
            // Top-N count defaults to 10.
            int n = d["n"] != null ? (int)d["n"] : 10;
            bool grupSirala = string.Equals((string)d["siralama"], "grup", StringComparison.OrdinalIgnoreCase);
            try
            {
                Excel.PivotField rowField = (Excel.PivotField)pt.PivotFields(
                    "[" + s.Info.Table + "].[" + grupKolon + "].[" + grupKolon + "]");
                if (!grupSirala)
                {
                    // 2 is Excel's descending sort constant: groups are sorted by the measure,
                    // largest first, and then filtered to the top n. With siralama "grup", neither
                    // step runs. A failure here is logged and the unsorted pivot is still
                    // returned.
                    rowField.AutoSort(2, df.Name);
                    rowField.PivotFilters.Add2(Excel.XlPivotFilterType.xlTopCount, df, n, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
            }
            catch (Exception ex) { Log.Ex("ChartPivot.topN", ex); }
            ((Excel.Range)data.Cells[1, col]).Value2 = (string)(d["baslik"] ?? grupKolon);
            return pt;
        }

        static int MeasureIndex(JToken d, Src s)
        {
            // Selects the first measure whose label or source column matches "olcu", ignoring
            // case. It falls back to measure 0 when "olcu" is empty or nothing matches.
            string m = (string)d["olcu"];
            if (!string.IsNullOrEmpty(m))
                for (int i = 0; i < s.Info.Labels.Count; i++)
                    if (string.Equals(m, s.Info.Labels[i], StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(m, OlcuKolon(s, i), StringComparison.OrdinalIgnoreCase)) return i;
            return 0;
        }

        static void AddPivotChart(Excel.Worksheet ws, Excel.PivotTable pt, JToken d,
                                  double top, double left, double w, double h)
        {
            Excel.XlChartType type = ChartType((string)d["grafikTip"]);
            dynamic sh = ((dynamic)ws).Shapes;
            // AddChart2 with style -1 uses the default style. The extra 20 points keep the chart
            // below the row top used as the anchor.
            dynamic ch = sh.AddChart2(-1, type, left, top + 20, w, h);
            // Using the pivot's TableRange1 as the source makes this a pivot chart that follows
            // the pivot's filters.
            ch.Chart.SetSourceData(pt.TableRange1);
            try
            {
                ch.Chart.HasTitle = true;
                ch.Chart.ChartTitle.Text = (string)(d["baslik"] ?? "");
                ch.Chart.ChartTitle.Format.TextFrame2.TextRange.Font.Size = 12;
            }
            catch { }
            try { ch.Chart.ShowAllFieldButtons = false; } catch { }
            StyleChart(ch, type);
        }

        internal static void StyleChart(dynamic sh, Excel.XlChartType type)
        {
            // Each setting is in its own try block, so a property a chart type lacks does not stop
            // the others.
            try { sh.Placement = Excel.XlPlacement.xlFreeFloating; } catch { }

            // Lejant: çok serili grafiklerde ve pasta/halkada, altta
            try
            {
                int seri = (int)sh.Chart.SeriesCollection().Count;
                // A legend is shown only with several series or for pie and doughnut charts. A
                // single-series column chart gets none.
                sh.Chart.HasLegend = seri > 1 || type == Excel.XlChartType.xlPie || type == Excel.XlChartType.xlDoughnut;
                if (seri > 1) sh.Chart.Legend.Position = Excel.XlLegendPosition.xlLegendPositionBottom;
            }
            catch { }

            try { sh.Chart.ChartGroups(1).GapWidth = 60; } catch { }

            // İlk seri marka renginde
            try { sh.Chart.FullSeriesCollection(1).Format.Fill.ForeColor.RGB = CLR_BRAND; } catch { }

            // Çizgi: çizgi de marka renginde
            try
            {
                if (type == Excel.XlChartType.xlLineMarkers)
                    sh.Chart.FullSeriesCollection(1).Format.Line.ForeColor.RGB = CLR_BRAND;
            }
            catch { }

            // Pie and doughnut charts have no axes, so the axis styling below is skipped for them.
            if (type == Excel.XlChartType.xlPie || type == Excel.XlChartType.xlDoughnut) return;

            // Değer ekseni: kaynak biçimi, açık ızgara çizgileri
            try { sh.Chart.Axes(Excel.XlAxisType.xlValue).TickLabels.NumberFormatLinked = true; } catch { }
            try { sh.Chart.Axes(Excel.XlAxisType.xlValue).MajorGridlines.Format.Line.ForeColor.RGB = 0xEEEAE7; } catch { }

            // Yatay çubuk: en büyük üstte, değer ekseni altta
            try
            {
                if (type == Excel.XlChartType.xlBarClustered)
                {
                    // Reversing the category order puts the first pivot row, the largest after the
                    // descending sort, at the top. Crossing at the maximum keeps the value axis at
                    // the bottom.
                    sh.Chart.Axes(Excel.XlAxisType.xlCategory).ReversePlotOrder = true;
                    sh.Chart.Axes(Excel.XlAxisType.xlCategory).Crosses = Excel.XlAxisCrosses.xlAxisCrossesMaximum;
                }
            }
            catch { }
        }

        internal static Excel.XlChartType ChartType(string t)
        {
            // A null type counts as "sutun", and any unknown value also becomes clustered columns.
            switch ((t ?? "sutun").ToLowerInvariant())
            {
                case "cubuk": return Excel.XlChartType.xlBarClustered;
                case "cizgi": return Excel.XlChartType.xlLineMarkers;
                case "pasta": return Excel.XlChartType.xlPie;
                case "halka": return Excel.XlChartType.xlDoughnut;
                case "alan": return Excel.XlChartType.xlArea;
                default: return Excel.XlChartType.xlColumnClustered;
            }
        }

        // Veri gösterimi: satırlara kod/ad kolonları (ya da "satirlar"),
        // isteğe bağlı bir sütun kolonu, değerlere tüm ölçüler.
        static Excel.PivotTable TilePivot(Excel.Workbook wb, Excel.Worksheet ws, int row, JToken d, Src s)
        {
            JObject kol = (JObject)s.Profil["kolonlar"];
            Excel.PivotTable pt = (Excel.PivotTable)wb.PivotCaches()
                .Create(Excel.XlPivotTableSourceType.xlExternal,
                        wb.Connections["ThisWorkbookDataModel"], Type.Missing)
                .CreatePivotTable(ws.Cells[row, 1], VeriCek.Render.UniquePivot(wb, "VCLP_" + s.Tag), Type.Missing, Type.Missing);
            var satirlar = new List<string>();
            var paJ = d["satirlar"] as JArray;
            // An explicit "satirlar" array replaces the default kod/ad row fields. An empty array
            // gives no row fields.
            if (paJ != null) satirlar.AddRange(paJ.Select(x => (string)x));
            else
            {
                if (!string.IsNullOrEmpty((string)kol["kod"])) satirlar.Add((string)kol["kod"]);
                if (!string.IsNullOrEmpty((string)kol["ad"])) satirlar.Add((string)kol["ad"]);
            }
            foreach (string col in satirlar)
                pt.CubeFields["[" + s.Info.Table + "].[" + col + "]"].Orientation = Excel.XlPivotFieldOrientation.xlRowField;
            // The optional "sutun" becomes a single column field.
            if (d["sutun"] != null)
                pt.CubeFields["[" + s.Info.Table + "].[" + (string)d["sutun"] + "]"]
                    .Orientation = Excel.XlPivotFieldOrientation.xlColumnField;
            // Every measure of the source becomes a data field with two decimals.
            for (int i = 0; i < s.Info.Measures.Count; i++)
            {
                Excel.PivotField df = pt.AddDataField(pt.CubeFields["[Measures].[" + s.Info.Measures[i] + "]"], Type.Missing, Type.Missing);
                try { df.Caption = s.Info.Labels[i] + " "; } catch { }
                try { df.NumberFormat = "#,##0.00"; } catch { }
            }
            // Tabular layout with repeated labels keeps each row readable on its own.
            try { pt.RowAxisLayout(Excel.XlLayoutRowType.xlTabularRow); pt.RepeatAllLabels(Excel.XlPivotFieldRepeatLabels.xlRepeatLabels); } catch { }
            try { pt.TableStyle2 = "PivotStyleMedium2"; } catch { }
            return pt;
        }

        static Excel.PivotTable HelperPivot(Excel.Workbook wb, Excel.Worksheet data, ref int col, Src s)
        {
            Excel.PivotCache cache = wb.PivotCaches().Create(
                Excel.XlPivotTableSourceType.xlExternal, wb.Connections["ThisWorkbookDataModel"], Type.Missing);
            // A minimal pivot holding only the first measure. It exists so slicers have something
            // to attach to.
            Excel.PivotTable h = (Excel.PivotTable)cache.CreatePivotTable(data.Cells[3, col], VeriCek.Render.UniquePivot(wb, "VCLH_" + s.Tag), Type.Missing, Type.Missing);
            h.AddDataField(h.CubeFields["[Measures].[" + s.Info.Measures[0] + "]"], Type.Missing, Type.Missing);
            // Advances the caller's column through ref, so later hidden pivots do not overlap this
            // one.
            col += 3;
            return h;
        }

        static void AddCountMeasure(Excel.Workbook wb, Src s)
        {
            dynamic model = wb.Model;
            // The name follows the same "∑ label · tag" pattern as the loaded measures.
            string name = "∑ " + L.T("Kayıt sayısı", "Row count") + " · " + s.Tag;
            dynamic table = model.ModelTables[s.Info.Table];
            try
            {
                // If adding the measure throws, the error is swallowed, but the name and label are
                // still recorded below.
                model.ModelMeasures.Add(name, table, "COUNTROWS('" + s.Info.Table + "')", model.ModelFormatWholeNumber);
            }
            catch { }
            s.Info.Measures.Add(name);
            s.Info.Labels.Add(L.T("Kayıt sayısı", "Row count"));
        }

        static bool HasColumn(Excel.Workbook wb, Src s, string col)
        {
            try
            {
                // Column names are compared without case. Any COM error counts as false, so that
                // source gets no slicer for the column.
                foreach (Excel.ModelTable t in wb.Model.ModelTables)
                {
                    if (t.Name != s.Info.Table) continue;
                    foreach (object c in t.ModelTableColumns)
                        if (string.Equals(((Excel.ModelTableColumn)c).Name, col, StringComparison.OrdinalIgnoreCase))
                            return true;
                }
            }
            catch { }
            return false;
        }

        static string UniqueTag(Excel.Workbook wb)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try { foreach (Excel.WorkbookConnection c in wb.Connections) used.Add(c.Name); } catch { }
            // Counts up from 1, so the first gap is reused: with VCL_1 and VCL_3 present, the
            // result is "2".
            for (int i = 1; ; i++) if (!used.Contains("VCL_" + i)) return i.ToString();
        }

        /// <summary>
        /// COM returns Top, Left and Width as object, so they are converted with the invariant
        /// culture.
        /// </summary>
        static double D(object o) { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }

        static void Title(Excel.Worksheet ws, string t)
        {
            // A brand-coloured title bar merged over A1:P1, 32 points tall.
            Excel.Range r = ws.Range[ws.Cells[1, 1], ws.Cells[1, 16]];
            r.Merge(); r.Value2 = t; r.Font.Size = 16; r.Font.Bold = true;
            r.Font.Color = 0xFFFFFF; r.Interior.Color = CLR_BRAND;
            r.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;
            r.IndentLevel = 1;
            ((Excel.Range)ws.Rows[1]).RowHeight = 32;
        }

        static void Note(Excel.Worksheet ws, int row, string t)
        {
            Excel.Range c = (Excel.Range)ws.Cells[row, 1];
            c.Value2 = t; c.Font.Size = 9; c.Font.Italic = true; c.Font.Color = CLR_MUTED;
            c.IndentLevel = 1;
        }

        static void BlockTitle(Excel.Worksheet ws, int row, string t)
        {
            // Block header merged over columns 1–16 of the given row, 22 points tall.
            Excel.Range r = ws.Range[ws.Cells[row, 1], ws.Cells[row, 16]];
            r.Merge(); r.Value2 = t; r.Font.Size = 12; r.Font.Bold = true;
            r.Font.Color = CLR_BRAND; r.Interior.Color = CLR_BAND; r.IndentLevel = 1;
            r.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;
            ((Excel.Range)ws.Rows[row]).RowHeight = 22;
        }

        /// <summary>
        /// State for one distinct source (dataset plus filter). Pivots[0] anchors the slicer
        /// caches, and SlicerNames feeds the KPI cube formulas.
        /// </summary>
        class Src
        {
            public string Key;
            public string Conn;
            public string Tag;
            public JObject Profil;
            public Render.ModelTableInfo Info;
            public List<Excel.PivotTable> Pivots = new List<Excel.PivotTable>();
            public List<string> SlicerNames = new List<string>();
        }
    }
}
