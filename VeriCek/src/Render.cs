/*
 * Builds Excel report sheets from a profile JSON and a filter. RenderTable runs the SQL from
 * Sql.BuildTable over SqlClient and writes headers on row 3 and data below them in blocks.
 * FinishTable then formats the columns, adds totals (a list table, or sorted subtotals) and
 * freezes panes. RenderPivot goes through BuildModelPivot, which calls LoadModel: the SQL is first
 * checked schema-only, then added as a Data Model connection, and the new model table and its DAX
 * measures feed a pivot. Sheet and pivot names are made unique by scanning existing names and
 * adding counters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    public static class Render
    {
        /// <summary>
        /// Excel's Color takes a BGR integer; this value fills the title band and the grouped-table
        /// header row.
        /// </summary>
        const int CLR_BRAND = 15025743;          // marka rengi (BGR)

        // "HTML rapor" yerine: her zaman yeni bir sayfa = o anki görünüm.
        public static Excel.Worksheet NewSheet(Excel.Application app, string name)
        {
            // Without an active workbook a new one is created, so a sheet can always be added.
            Excel.Workbook wb = app.ActiveWorkbook ?? app.Workbooks.Add();
            var ws = (Excel.Worksheet)wb.Worksheets.Add();
            // Naming errors are swallowed, and the sheet then keeps the default name Excel gave
            // it.
            try { ws.Name = UniqueSheetName(wb, Clean(name)); } catch { }
            return ws;
        }

        // Aynı adlı sayfa varsa güvenli biçimde sonuna sayaç ekler (Güncelle→Sihirbaz→Güncelle
        // gibi akışlarda "Excel'de aynı ad ile birden fazla nesne var" hatasını önler).
        static string UniqueSheetName(Excel.Workbook wb, string baseName)
        {
            // Case-insensitive because Excel treats sheet names that differ only in case as equal.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try { foreach (Excel.Worksheet s in wb.Worksheets) taken.Add(s.Name); } catch { }
            if (!taken.Contains(baseName)) return baseName;
            for (int i = 2; ; i++)
            {
                string suf = " (" + i + ")";
                // Keeps the result within Excel's 31-character limit: a 30-character base with "
                // (2)" (4 chars) is cut to 27 characters plus the suffix, giving 31. The loop ends
                // at the first free name.
                string b = baseName.Length + suf.Length > 31 ? baseName.Substring(0, 31 - suf.Length) : baseName;
                b = b + suf;
                if (!taken.Contains(b)) return b;
            }
        }

        // ---- TABLO: düz satır/sütun; en-boy varsa otomatik toplam satırı ----
        public static int RenderTable(Excel.Application app, JObject profil, JObject filtre,
            string titleSuffix = null, bool drillMeta = true,
            JArray drillDims = null, int drillLevel = 0, Excel.Worksheet target = null)
        {
            var baglanti = (JObject)profil["baglanti"];
            var kolonlar = (JObject)profil["kolonlar"];
            // A missing "ozet" counts as false.
            bool ozet = profil["ozet"] != null && (bool)profil["ozet"];
            // BuildTable returns both the SQL text and its parameters (sq.Sql, sq.Pars).
            var sq = Sql.BuildTable(LogoBaglam.Kaynak(profil), filtre, kolonlar, ozet);
            Log.Write("RenderTable: " + (string)profil["ad"] + "  sql=" + (sq.Sql.Length > 90 ? sq.Sql.Substring(0, 90) + "..." : sq.Sql));

            string baslik = (string)profil["ad"];
            // The sheet-name suffix turns em dashes into hyphens and trims spaces and hyphens, so
            // "— X" becomes " - X". Clean later keeps this last " - " part when it shortens long
            // names.
            string suffix = titleSuffix != null ? " - " + titleSuffix.Replace("—", "-").Trim(' ', '-') : L.T(" - Tablo", " - Table");
            // When target is given, output goes onto that sheet instead of a new one.
            var ws = target ?? NewSheet(app, baslik + suffix);
            Title(ws, baslik + (titleSuffix ?? L.T("  —  Tablo", "  —  Table")));
            LogoBaglam.BaslikEtiketi(ws, LogoBaglam.Baglamli(profil));

            // kolonlar may be null, and kodCol is then null, so no code column is detected.
            string kodCol = (string)kolonlar?["kod"];
            // Satır 3'te sütun başlıkları.
            int headerRow = 3;
            int written = 0;
            int kodIdx = 0;         // 1-tabanlı sütun indeksi
            using (var cn = new SqlConnection(Conn.SqlClientCs(baglanti, (string)profil["id"])))
            {
                cn.Open();
                using (var cmd = new SqlCommand(sq.Sql, cn))
                {
                    cmd.CommandTimeout = 120;
                    // A null value is sent as DBNull so the parameter is still supplied to the
                    // query.
                    foreach (var kv in sq.Pars) cmd.Parameters.AddWithValue(kv.Key, kv.Value ?? DBNull.Value);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        // Başlıklar
                        int colCount = rdr.FieldCount;
                        for (int c = 0; c < colCount; c++)
                        {
                            ws.Cells[headerRow, c + 1].Value2 = rdr.GetName(c);
                            // The match ignores case. If several result columns match, the last
                            // one wins.
                            if (!string.IsNullOrEmpty(kodCol) && string.Equals(rdr.GetName(c), kodCol, StringComparison.OrdinalIgnoreCase))
                                kodIdx = c + 1;
                        }
                        // The code column gets text format before any data is written, so a value
                        // such as "0012" keeps its leading zeros. This must come before Flush.
                        if (kodIdx > 0) { try { ws.Columns[kodIdx].NumberFormat = "@"; } catch { } }

                        // Veri — blok halinde yaz (parça parça 2D dizi).
                        const int BLOCK = 5000;
                        var buf = new List<object[]>();
                        while (rdr.Read())
                        {
                            var row = new object[colCount];
                            // DBNull becomes null so the cell stays empty.
                            for (int c = 0; c < colCount; c++) row[c] = rdr.IsDBNull(c) ? null : rdr.GetValue(c);
                            buf.Add(row);
                            written++;
                            // Start row of the block = first data row + rows written before it.
                            // After the first 5000 rows it is 3+1+5000-5000 = 4; after the second
                            // it is 5004.
                            if (buf.Count >= BLOCK) { Flush(ws, buf, headerRow + 1 + written - buf.Count, colCount); buf.Clear(); }
                        }
                        // Writes the remainder. With zero rows nothing is written below the
                        // header.
                        if (buf.Count > 0) Flush(ws, buf, headerRow + 1 + written - buf.Count, colCount);

                        // Tutar sütunlarını binlik ayıraçla biçimle (ne görünüyorsa Excel'deki de o).
                        if (written > 0)
                        {
                            for (int c = 0; c < colCount; c++)
                            {
                                if (c + 1 == kodIdx) continue; // kod sütunu metin kalsın (sıfır baştakiler dahil)
                                var dataRange = ws.Range[ws.Cells[headerRow + 1, c + 1], ws.Cells[headerRow + written, c + 1]];
                                // The reader is still open after the Read loop, so field types
                                // stay available.
                                string fmt = ColFormat(rdr.GetFieldType(c));
                                if (fmt != null) { try { dataRange.NumberFormat = fmt; } catch { } }
                            }
                        }

                        // Types and names are copied out so FinishTable does not depend on the
                        // reader.
                        var types = new Type[rdr.FieldCount]; var names = new string[rdr.FieldCount];
                        for (int c = 0; c < rdr.FieldCount; c++) { types[c] = rdr.GetFieldType(c); names[c] = rdr.GetName(c); }
                        // Only a JSON boolean true turns grouping on; a string "true" is ignored.
                        bool gruplu = profil["gruplu"] != null && profil["gruplu"].Type == JTokenType.Boolean && (bool)profil["gruplu"];
                        FinishTable(app, ws, headerRow, written, rdr.FieldCount, types, names, kolonlar, kodIdx, gruplu, true);
                    }
                }
            }

            // AutoFit runs after the number formats so the widths match the formatted text.
            try { ws.Columns.AutoFit(); } catch { }
            Gridless(app);
            // Drill: babadaki mevcut bağlam varsa onu yaz, yoksa burada kur.
            if (drillMeta && kodIdx > 0)
            {
                JArray dims = drillDims;
                int lvl = drillLevel;
                // A top-level call builds its own dimension list (the code column, then boyutlar)
                // at level 0. Drill calls pass in their own dimensions and level.
                if (dims == null)
                {
                    dims = new JArray();
                    if (!string.IsNullOrEmpty(kodCol)) dims.Add(kodCol);
                    var bd = kolonlar?["boyutlar"] as JArray;
                    if (bd != null) foreach (var t in bd) dims.Add((string)t);
                    lvl = 0;
                }
                // Data rows start at headerRow + 1, which is row 4.
                Drill.WriteContext(ws, (string)profil["id"], kodCol, kodIdx, headerRow + 1, filtre, dims, lvl);
            }
            // Stores the inputs needed to rebuild this sheet. kolonlar is kept only for drill
            // calls (drillDims set) and is null otherwise.
            Refresh.WriteSpec(ws, new JObject {
                ["k"] = "tablo", ["ds"] = (string)profil["id"], ["ozet"] = ozet,
                ["gruplu"] = profil["gruplu"], ["kolonlar"] = drillDims != null ? (JToken)kolonlar : null,
                ["filtre"] = filtre, ["suffix"] = titleSuffix, ["drill"] = drillMeta,
                ["dims"] = drillDims, ["level"] = drillLevel
            });
            Log.Write("RenderTable OK: " + written + " satir" + (kodIdx > 0 ? " (drill kol " + kodIdx + ")" : ""));
            // Returns the number of data rows, not counting the header or total rows.
            return written;
        }

        // Ortak düzen: başlıkları biçimle, en/boy toplama satırı + toplam (ListObject ya da gruplu
        // AraToplam), filtre satırı, dondur. RenderTable, drill tablosu ve gruplu tablo kullanır.
        internal static void FinishTable(Excel.Application app, Excel.Worksheet ws, int hdrRow, int rows,
            int cols, Type[] types, string[] names, JObject kolonlar, int kodCol, bool gruplu, bool freeze)
        {
            // With no columns there is nothing to lay out.
            if (cols <= 0) return;
            // Sütun biçimleri (ne görünüyorsa Excel'deki de o).
            var sumSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var bg = kolonlar?["olculer"] as JArray;
            // Sums are limited to the "kolon" names in olculer. If olculer is absent or empty,
            // every numeric column except the code column is summed.
            if (bg != null) foreach (var t in bg) sumSet.Add((string)t["kolon"]);

            var sumCols = new List<int>();       // 1-tabanlı: parasal VE toplanmış sütunlar
            for (int c = 0; c < cols; c++)
            {
                // A column is numeric when ColFormat formats it and it is not a date type.
                bool numeric = ColFormat(types[c]) != null
                               && types[c] != typeof(DateTime) && types[c] != typeof(DateTimeOffset);
                // Non-integer numbers get two decimals with red negatives, which overrides the
                // "#,##0.00" set by RenderTable.
                if (numeric && types[c] != typeof(int) && types[c] != typeof(long)
                            && types[c] != typeof(short) && rows > 0)
                {
                    try { ws.Range[ws.Cells[hdrRow + 1, c + 1], ws.Cells[hdrRow + rows, c + 1]].NumberFormat = "#,##0.00;[Red]-#,##0.00"; } catch { }
                }
                // Example: for columns Kod, Adet (int), Tutar (decimal) with kodCol 1, sumCols is
                // {2,3} without olculer and {3} if olculer lists only Tutar.
                if (numeric && c + 1 != kodCol)
                    if (sumSet.Count == 0 || sumSet.Contains(names[c])) sumCols.Add(c + 1);
            }
            int last = hdrRow + rows;
            // The range covers the header and all data rows. With zero rows it is just the header
            // row.
            var tableRange = (Excel.Range)ws.Range[ws.Cells[hdrRow, 1], ws.Cells[Math.Max(last, hdrRow), cols]];
            // The grouped layout needs a code column, data and at least one summed column;
            // otherwise a list table is used.
            if (gruplu && kodCol > 0 && rows > 0 && sumCols.Count > 0)
            {
                // Kod sütununa göre sırala, her grubun altına ARATOPLAM, en sona TOPLAM satırı.
                try
                {
                    // Sorts on the code column with the header excluded (xlYes), because Subtotal
                    // only groups adjacent rows with equal keys.
                    tableRange.Sort(ws.Cells[hdrRow + 1, kodCol], Excel.XlSortOrder.xlAscending, Type.Missing, Type.Missing, Excel.XlSortOrder.xlAscending, Type.Missing, Excel.XlSortOrder.xlAscending, Excel.XlYesNoGuess.xlYes);
                    // Groups on the code column and sums sumCols, replacing earlier subtotals,
                    // with no page breaks and summary rows below each group. A grand total row is
                    // added at the end.
                    tableRange.Subtotal(kodCol, Excel.XlConsolidationFunction.xlSum, sumCols.ToArray(), true, false, Excel.XlSummaryRow.xlSummaryBelow);
                    // Başlık satırını marka rengine boya; formül içeren (ara/genel toplam) satırları kalın yap.
                    var hdr = ws.Range[ws.Cells[hdrRow, 1], ws.Cells[hdrRow, cols]];
                    hdr.Font.Bold = true; hdr.Font.Color = 0xFFFFFF; hdr.Interior.Color = CLR_BRAND;
                    try
                    {
                        // From the first data row to the end of the used range, the formula cells
                        // are the subtotal rows. SpecialCells throws when none are found, hence
                        // the inner catch.
                        var last2 = ((Excel.Range)ws.Range[ws.Cells[hdrRow + 1, 1], ws.Cells[ws.UsedRange.Row + ws.UsedRange.Rows.Count, cols]]).SpecialCells(Excel.XlCellType.xlCellTypeFormulas);
                        last2.EntireRow.Font.Bold = true;
                    }
                    catch { }
                }
                catch (Exception ex) { Log.Ex("FinishTable.gruplu", ex); }
            }
            else
            {
                // Liste nesnesi -> otomatik stil + filtre satırı + toplam (toplanan sütunlarda).
                try
                {
                    // A list table with a header row gives the style, filter buttons and totals
                    // row.
                    var lo = ws.ListObjects.Add(Excel.XlListObjectSourceType.xlSrcRange, tableRange, Type.Missing, Excel.XlYesNoGuess.xlYes, Type.Missing);
                    lo.TableStyle = "TableStyleMedium2";
                    if (rows > 0 && sumCols.Count > 0)
                    {
                        lo.ShowTotals = true;
                        // Each column gets a sum in the totals row if it is in sumCols and no
                        // calculation otherwise.
                        for (int i = 1; i <= cols; i++)
                            lo.ListColumns[i].TotalsCalculation = sumCols.Contains(i) ? Excel.XlTotalsCalculation.xlTotalsCalculationSum : Excel.XlTotalsCalculation.xlTotalsCalculationNone;
                        // When the first column is not summed, its totals cell holds the label
                        // "Total".
                        if (!sumCols.Contains(1)) ((Excel.Range)lo.TotalsRowRange.Cells[1, 1]).Value2 = L.T("Toplam", "Total");
                    }
                }
                catch (Exception ex) { Log.Ex("FinishTable.liste", ex); }
            }
            if (freeze)
            {
                try
                {
                    // FreezePanes acts on the active window, so the sheet is activated first.
                    // Unfreezing first lets the split move to hdrRow, freezing rows 1–3.
                    ws.Activate();
                    var win = app.ActiveWindow;
                    win.FreezePanes = false; win.SplitColumn = 0; win.SplitRow = hdrRow; win.FreezePanes = true;
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the display format for a .NET column type, or null for types left unformatted
        /// (text, bool, byte and others). FinishTable also treats null as non-numeric.
        /// </summary>
        internal static string ColFormat(Type t)
        {
            if (t == typeof(DateTime) || t == typeof(DateTimeOffset)) return "dd.mm.yyyy";
            if (t == typeof(double) || t == typeof(decimal) || t == typeof(float)) return "#,##0.00";
            if (t == typeof(int) || t == typeof(long) || t == typeof(short)) return "#,##0";
            return null;
        }

        /// <summary>
        /// Copies the buffered rows into a 2D array and assigns it in one COM call starting at
        /// atRow, instead of writing cell by cell.
        /// </summary>
        static void Flush(Excel.Worksheet ws, List<object[]> buf, int atRow, int cols)
        {
            var arr = new object[buf.Count, cols];
            for (int r = 0; r < buf.Count; r++)
                for (int c = 0; c < cols; c++)
                    arr[r, c] = buf[r][c];
            var rng = (Excel.Range)ws.Range[ws.Cells[atRow, 1], ws.Cells[atRow + buf.Count - 1, cols]];
            rng.Value2 = arr;
        }

        // ---- PİVOT: Veri Modeli (OLAP) — listelerin ~1 M satır sınırı yok ----
        public static void RenderPivot(Excel.Application app, JObject profil, JObject filtre)
        {
            var wb = app.ActiveWorkbook ?? app.Workbooks.Add();
            var kolonlar = (JObject)profil["kolonlar"];
            // The profile id becomes the connection name VCM_<id> and the pivot base VCP_<id>.
            // Rerunning the same profile reuses the connection name, so LoadModel first deletes
            // the old connection.
            string key = SafeId((string)profil["id"]);
            Log.Write("RenderPivot: " + (string)profil["ad"]);

            var ws = NewSheet(app, (string)profil["ad"] + " - Pivot");
            Title(ws, (string)profil["ad"] + "  —  Pivot");

            // The pivot is anchored at row 3, below the title band, with no prefix on the measure
            // names.
            BuildModelPivot(app, wb, ws, profil, filtre, 3, "VCM_" + key, "VCP_" + key, "");
            LogoBaglam.BaslikEtiketi(ws, LogoBaglam.Baglamli(profil));
            try { ws.Columns.AutoFit(); } catch { }
            Gridless(app);
            // Drill bağlamını kaydet (pivot çıktısında yineleme için ilk boyut).
            if (!string.IsNullOrEmpty((string)kolonlar["kod"]))
            {
                var dims = new JArray { (string)kolonlar["kod"] };
                var bd = kolonlar["boyutlar"] as JArray;
                if (bd != null) foreach (var t in bd) dims.Add((string)t);
                // Uses column 1 and row 4, one row below the pivot anchor, with the code field as
                // the first row field.
                Drill.WriteContext(ws, (string)profil["id"], (string)kolonlar["kod"], 1, 4, filtre, dims, 0);
            }
            Log.Write("RenderPivot OK");
        }

        /// <summary>
        /// Measures and Labels are parallel lists in olculer order: the model measure name and the
        /// label it came from.
        /// </summary>
        internal class ModelTableInfo
        {
            public string Table;
            public List<string> Measures = new List<string>();
            public List<string> Labels = new List<string>();
        }

        // Veri Modeli tablosu + PivotTable üretir; pivotu geri döndürür.
        internal static Excel.PivotTable BuildModelPivot(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws,
            JObject profil, JObject filtre, int anchorRow, string connName, string pivotBase, string measPrefix)
        {
            var kolonlar = (JObject)profil["kolonlar"];
            // Measure names become "∑ " + prefix + label.
            var mt = LoadModel(wb, profil, filtre, connName, m => "∑ " + measPrefix + m);
            string tableName = mt.Table;
            var measNames = mt.Measures;
            // The pivot cache is built on the workbook's Data Model connection rather than
            // connName, so it sees the model table and its measures.
            var conn = wb.Connections["ThisWorkbookDataModel"];
            var cache = wb.PivotCaches().Create(Excel.XlPivotTableSourceType.xlExternal, conn);
            // The pivot name must be unique across all sheets of the workbook.
            Excel.PivotTable pt = cache.CreatePivotTable(ws.Cells[anchorRow, 1], UniquePivotName(wb, pivotBase));
            try
            {
                // Cube field names take the form [table].[column]. The code column is required
                // here: a null kod gives a name Excel cannot find, and the exception goes to the
                // caller, which shows it.
                pt.CubeFields["[" + tableName + "].[" + (string)kolonlar["kod"] + "]"].Orientation = Excel.XlPivotFieldOrientation.xlRowField;
                // The name column is optional and becomes a second row field.
                if (kolonlar["ad"] != null && !string.IsNullOrEmpty((string)kolonlar["ad"]))
                    pt.CubeFields["[" + tableName + "].[" + (string)kolonlar["ad"] + "]"].Orientation = Excel.XlPivotFieldOrientation.xlRowField;
                var bd = kolonlar["boyutlar"] as JArray;
                if (bd != null) foreach (var t in bd)
                    pt.CubeFields["[" + tableName + "].[" + (string)t + "]"].Orientation = Excel.XlPivotFieldOrientation.xlRowField;
                // Measures are added as data fields in olculer order.
                foreach (var mn in measNames)
                    pt.AddDataField(pt.CubeFields["[Measures].[" + mn + "]"]);
                pt.TableStyle2 = "PivotStyleMedium2";
            }
            catch (Exception e)
            {
                Log.Ex("BuildModelPivot", e);
                // After logging, the error goes back to the caller.
                throw;
            }
            // Hesaplama bitene (bağlantı indiriliyor olabilir) kadar bekle.
            try { app.CalculateUntilAsyncQueriesDone(); } catch { }
            Log.Write("BuildModelPivot OK, tn=" + tableName + ", meas=" + measNames.Count);
            return pt;
        }

        internal static ModelTableInfo LoadModel(Excel.Workbook wb, JObject profil, JObject filtre,
            string connName, Func<string, string> measName)
        {
            var baglanti = (JObject)profil["baglanti"];
            var kolonlar = (JObject)profil["kolonlar"];
            bool ozet = profil["ozet"] != null && (bool)profil["ozet"];

            // Aynı isimli eski bağlantı varsa temizle (Güncelle için).
            for (int i = wb.Connections.Count; i >= 1; i--)
            {
                try { if (wb.Connections[i].Name == connName) wb.Connections[i].Delete(); } catch { }
            }

            // Excel gets an OLE DB connection string, while ValidateQuery uses SqlClient.
            string cn = Conn.OledbCs(baglanti, (string)profil["id"]);
            string sql = Sql.BuildModel(LogoBaglam.Kaynak(profil), filtre, kolonlar, ozet);
            // SQL'i Excel'den ÖNCE doğrula: Excel'in MashupException'ı FML içerir, okunamaz.
            ValidateQuery(baglanti, (string)profil["id"], sql);

            // Snapshot of the existing model table names, so the table added by Add2 can be found
            // by difference.
            var pre = ModelTableNames(wb);
            Excel.ModelTable mt;
            try
            {
                // Add2 arguments: name, description, connection string, SQL, command type, create
                // a Data Model connection (true), and do not import relationships (false).
                wb.Connections.Add2(connName, LogoBaglam.ModelAciklama(profil), cn, sql, Excel.XlCmdType.xlCmdSql, true, false);
                mt = NewModelTable(wb, pre);
                if (mt == null) throw new Exception(L.T("Model tablosu oluşturulamadı.", "The model table could not be created."));
            }
            catch (Exception e)
            {
                // On failure the partly created connection is removed, and the message is wrapped
                // in a localized one.
                for (int i = wb.Connections.Count; i >= 1; i--)
                    try { if (wb.Connections[i].Name == connName) wb.Connections[i].Delete(); } catch { }
                Log.Ex("BuildModelPivot.Add2", e);
                throw new Exception(L.T("Pivot oluşturulamadı (Veri Modeli). ", "The pivot could not be created (Data Model). ") + e.Message);
            }

            var info = new ModelTableInfo { Table = mt.Name };
            // Dynamic access is used for ModelMeasures.Add and ModelFormatGeneral.
            dynamic model = wb.Model;
            var meas = kolonlar["olculer"] as JArray;
            if (meas != null)
            {
                foreach (var o in meas)
                {
                    // The label is "etiket" when present, otherwise the column name.
                    string label = (string)(o["etiket"] ?? o["kolon"]);
                    string mname = measName(label);
                    // Example: toplama "ort" and kolon Tutar on model table T give
                    // AVERAGE('T'[Tutar]).
                    string dax = AggDax((string)o["toplama"]) + "('" + info.Table + "'[" + (string)o["kolon"] + "])";
                    // Errors adding a measure are ignored, but the name and label are still
                    // appended, so the lists stay aligned with olculer.
                    try { model.ModelMeasures.@Add(mname, mt, dax, model.ModelFormatGeneral); } catch { }
                    info.Measures.Add(mname);
                    info.Labels.Add(label);
                }
            }
            return info;
        }

        /// <summary>
        /// Exposes UniquePivotName to other classes.
        /// </summary>
        internal static string UniquePivot(Excel.Workbook wb, string baseName)
        {
            return UniquePivotName(wb, baseName);
        }

        // SQL'i Excel'e vermeden çalıştırıp doğrula — Excel'in MashupException'ı okunamaz,
        // burada gerçek SQL Server hatası temiz gelir.
        static void ValidateQuery(JObject baglanti, string id, string sql)
        {
            // SchemaOnly returns column metadata without reading rows. Only SqlException is
            // wrapped; other errors pass up unchanged.
            try
            {
                using (var cn = new SqlConnection(Conn.SqlClientCs(baglanti, id)))
                {
                    cn.Open();
                    using (var cmd = new SqlCommand(sql, cn))
                    {
                        cmd.CommandTimeout = 60;
                        using (cmd.ExecuteReader(System.Data.CommandBehavior.SchemaOnly)) { }
                    }
                }
            }
            catch (SqlException e)
            {
                Log.Write("ValidateQuery FAIL: " + e.Message);
                throw new Exception(L.T("Kaynak sorgu çalışmadı: ", "The source query failed: ") + e.Message);
            }
        }

        /// <summary>
        /// Any failure while reading the model gives an empty list.
        /// </summary>
        static List<string> ModelTableNames(Excel.Workbook wb)
        {
            var l = new List<string>();
            try { foreach (Excel.ModelTable t in wb.Model.ModelTables) l.Add(t.Name); } catch { }
            return l;
        }

        /// <summary>
        /// Returns the first model table whose name was not in the snapshot, or null if none is
        /// new.
        /// </summary>
        static Excel.ModelTable NewModelTable(Excel.Workbook wb, List<string> pre)
        {
            foreach (Excel.ModelTable t in wb.Model.ModelTables)
                if (!pre.Contains(t.Name)) return t;
            return null;
        }

        /// <summary>
        /// Maps the aggregation keyword to a DAX function, ignoring case. Null and unknown values
        /// give SUM; for example "adet" gives COUNT.
        /// </summary>
        static string AggDax(string t)
        {
            switch ((t ?? "SUM").ToUpperInvariant())
            {
                case "AVERAGE": case "AVG": case "ORT": return "AVERAGE";
                case "MIN": return "MIN";
                case "MAX": return "MAX";
                case "COUNT": case "ADET": return "COUNT";
                default: return "SUM";
            }
        }

        // ---- biçimlendirme (az, güvenli) ----
        static void Title(Excel.Worksheet ws, string t)
        {
            // Marka bandı: 8 genişliğe yayılır, beyaz yazı, marka rengi arka plan.
            var r = ws.Range[ws.Cells[1, 1], ws.Cells[1, 8]];
            r.Merge(Type.Missing);         // ilk 8 hücreyi tek bantta birleştir
            r.Value2 = t;
            r.Font.Size = 15; r.Font.Bold = true; r.Font.Color = 0xFFFFFF;
            r.Interior.Color = CLR_BRAND;
            r.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;
            r.IndentLevel = 1;
            ((Excel.Range)ws.Rows[1, Type.Missing]).RowHeight = 28;
        }

        /// <summary>
        /// Hides gridlines in the active window, which is the sheet just rendered.
        /// </summary>
        static void Gridless(Excel.Application app)
        {
            try { app.ActiveWindow.DisplayGridlines = false; } catch { }
        }

        /// <summary>
        /// Produces an Excel sheet name: the characters Excel forbids become spaces, the result is
        /// trimmed, and the length is capped at 31.
        /// </summary>
        static string Clean(string s)
        {
            foreach (var ch in new[] { ':', '\\', '/', '?', '*', '[', ']' }) s = s.Replace(ch, ' ');
            s = s.Trim();
            if (s.Length > 31)
            {
                // Uzun rapor başlıkları (parametreli + arama terimli) — ekin sonu anlamlı
                // olduğundan onu sona sabitle, başlığı kırp.
                int dash = s.LastIndexOf(" - ", StringComparison.Ordinal);
                // Example: a 32-character title plus " - Table" (40 characters) gives cut = 31-8 =
                // 23, so 23 title characters plus the suffix make 31. If the suffix alone is
                // longer than 28, cut stays at 3 and the final cut at 31 applies.
                if (dash > 0)
                {
                    var suffix = s.Substring(dash);
                    int cut = Math.Max(3, 31 - suffix.Length);
                    s = s.Substring(0, Math.Min(cut, s.Length)).Trim() + suffix;
                }
                if (s.Length > 31) s = s.Substring(0, 31);
            }
            // A name that is empty after cleaning becomes "VeriCek".
            return s.Length == 0 ? "VeriCek" : s;
        }

        // Workbook'un TÜM çalışma sayfalarındaki pivot adlarını tarar; çakışmayanı üretir.
        static string UniquePivotName(Excel.Workbook wb, string baseName)
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var sh in wb.Worksheets)
                    foreach (Excel.PivotTable p in (Excel.PivotTables)((Excel.Worksheet)sh).PivotTables(Type.Missing))
                        taken.Add(p.Name);
            }
            catch { }
            // Free names get "_2", "_3" and so on, checked case-insensitively against pivots on
            // every sheet.
            if (!taken.Contains(baseName)) return baseName;
            for (int i = 2; ; i++)
            {
                string cand = baseName + "_" + i;
                if (!taken.Contains(cand)) return cand;
            }
        }

        /// <summary>
        /// Replaces every character other than a letter, digit or underscore with "_", so "stok-1"
        /// becomes "stok_1". An empty result becomes "VC".
        /// </summary>
        static string SafeId(string s)
        {
            var sb = "";
            foreach (var ch in s) sb += Char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_';
            return sb.Length == 0 ? "VC" : sb;
        }
    }
}
