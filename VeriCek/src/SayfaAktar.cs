/*
 * Copies the active worksheet into a new workbook as a standalone .xlsx file, keeping values but
 * not formulas. Calistir asks for a file name, and Xlsx does the export. Xlsx pastes the content
 * range at the same address it had in the source. Tablolar and Grafikler rely on that shared
 * position to rebuild tables and chart pictures at matching coordinates. YazdirmaAyari runs last
 * and measures the finished target sheet, so it sees the chart pictures that were added. The
 * clipboard and ScreenUpdating are changed during the export and restored in a finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Core = Microsoft.Office.Core;

namespace VeriCek
{
    // Etkin calisma sayfasini yeni, bagimsiz bir .xlsx calisma kitabina aktarir:
    // degerler ve bicimler PasteSpecial ile tasinir, ListObject tablolari tablo stiliyle
    // yeniden olusturulur, grafikler PNG resmi olarak gomulur ve yazdirma ayarlari yapilir.
    internal static class SayfaAktar
    {
        // Bundan fazla satirli alanlarda satir yukseklikleri tek tek kopyalanmaz.
        private const int SatirYuksekligiSiniri = 5000;

        /// <summary>
        /// Entry point that reports back only through the status bar; nothing is thrown to the
        /// caller for a missing sheet or a cancelled dialog.
        /// </summary>
        public static void Calistir(Excel.Application app)
        {
            // The cast yields null when the active sheet is not a worksheet, for example a chart
            // sheet.
            var ws = app.ActiveSheet as Excel.Worksheet;
            if (ws == null)
            {
                app.StatusBar = L.T("VeriÇek: dışa aktarmak için bir çalışma sayfası seçin.", "VeriÇek: select a worksheet to export.");
                return;
            }
            // GetSaveAsFilename returns the Boolean False on cancel instead of a string, so the
            // as-cast turns a cancel into null.
            string dosya = app.GetSaveAsFilename(DosyaAdi(ws.Name) + ".xlsx",
                L.T("Excel Çalışma Kitabı (*.xlsx),*.xlsx", "Excel Workbook (*.xlsx),*.xlsx"),
                1, L.T("Sayfayı Dışa Aktar", "Export Sheet")) as string;
            if (dosya == null) return;

            app.StatusBar = L.T("VeriÇek: dışa aktarılıyor…", "VeriÇek: exporting…");
            Xlsx(app, ws, dosya);
            app.StatusBar = L.T("VeriÇek: dışa aktarıldı: ", "VeriÇek: exported: ") + dosya;
        }

        /// <summary>
        /// Builds a default file name from a sheet name; for example "Q1/Q2 " becomes "Q1_Q2".
        /// </summary>
        internal static string DosyaAdi(string sayfa)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) sayfa = sayfa.Replace(c, '_');
            return sayfa.Trim();
        }

        internal static Excel.Workbook Xlsx(Excel.Application app, Excel.Worksheet ws, string dosya)
        {
            // The source window's settings are read now because Workbooks.Add makes the new
            // workbook's window the active one.
            var pencere = app.ActiveWindow;
            bool freeze = pencere.FreezePanes, gridlines = pencere.DisplayGridlines;
            int splitRow = pencere.SplitRow, splitColumn = pencere.SplitColumn;
            bool screenUpdating = app.ScreenUpdating;
            app.ScreenUpdating = false;
            try
            {
                // xlWBATWorksheet creates a workbook holding exactly one worksheet, which is the
                // one used as the target.
                var hedef = app.Workbooks.Add(Excel.XlWBATemplate.xlWBATWorksheet);
                var hedefSayfa = (Excel.Worksheet)hedef.Worksheets[1];
                hedefSayfa.Name = ws.Name;

                var icerik = IcerikAlani(ws);
                // The paste target sits at the source range's own row and column, so table and
                // picture coordinates stay valid on the target sheet.
                var hedefHucre = (Excel.Range)hedefSayfa.Cells[icerik.Row, icerik.Column];
                icerik.Copy();
                // Sutun genislikleri, degerler (sayi bicimleriyle) ve hucre bicimleri ayri ayri
                // yapistirilir; formuller tasinmaz.
                hedefHucre.PasteSpecial(Excel.XlPasteType.xlPasteColumnWidths);
                hedefHucre.PasteSpecial(Excel.XlPasteType.xlPasteValuesAndNumberFormats);
                hedefHucre.PasteSpecial(Excel.XlPasteType.xlPasteFormats);
                app.CutCopyMode = 0;

                // With the limit of 5000, a 6000-row area keeps default heights everywhere and
                // pays no per-row COM calls.
                int satirSayisi = icerik.Rows.Count;
                if (satirSayisi <= SatirYuksekligiSiniri)
                {
                    // Yapistirma satir yuksekliklerini getirmez; standart yukseklikten
                    // farkli olan satirlar tek tek kopyalanir.
                    for (int i = 0; i < satirSayisi; i++)
                    {
                        // Rows is 1-based while i starts at 0; the matching target row is
                        // icerik.Row + i.
                        double yukseklik = Convert.ToDouble(((Excel.Range)icerik.Rows[i + 1]).RowHeight);
                        // A 0.01 tolerance avoids rewriting rows whose height differs from the
                        // standard only by floating-point noise.
                        if (Math.Abs(yukseklik - Convert.ToDouble(ws.StandardHeight)) > 0.01)
                        {
                            ((Excel.Range)hedefSayfa.Rows[icerik.Row + i]).RowHeight = yukseklik;
                        }
                    }
                }
                Tablolar(ws, hedefSayfa);
                Grafikler(ws, hedefSayfa);
                YazdirmaAyari(hedefSayfa);
                // Screen updating is restored before the new sheet is activated and its window is
                // configured.
                app.ScreenUpdating = screenUpdating;
                hedefSayfa.Activate();
                // After Activate this is the new workbook's window, not the source window captured
                // earlier.
                var hedefPencere = app.ActiveWindow;
                try
                {
                    hedefPencere.DisplayGridlines = gridlines;
                    if (freeze)
                    {
                        // The split position has to be set before FreezePanes is turned on, so the
                        // freeze lands where it was in the source.
                        hedefPencere.SplitRow = splitRow;
                        hedefPencere.SplitColumn = splitColumn;
                        hedefPencere.FreezePanes = true;
                    }
                    ((Excel.Range)hedefSayfa.Cells[1, 1]).Select();
                }
                catch (COMException ex) { Log.Write("SayfaAktar pencere: " + ex.Message); }
                // xlOpenXMLWorkbook: makrosuz .xlsx.
                hedef.SaveAs(dosya, Excel.XlFileFormat.xlOpenXMLWorkbook, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange);
                // The saved workbook is returned still open.
                return hedef;
            }
            finally
            {
                // This runs again here so that an exception between Copy and the earlier reset
                // does not leave Excel in copy mode.
                app.CutCopyMode = 0;
                app.ScreenUpdating = screenUpdating;
            }
        }

        // ws'deki ListObject tablolari, hedef sayfada ayni aralikta ayni tablo stiliyle yeniden olusturulur.
        private static void Tablolar(Excel.Worksheet ws, Excel.Worksheet hedefSayfa)
        {
            foreach (Excel.ListObject lo in ws.ListObjects)
            {
                try
                {
                    var hedefBas = lo.HeaderRowRange;
                    // This is the last table row, counting the header. A header at row 3 with 10
                    // data rows gives row 13. A table with only a header has no DataBodyRange and
                    // ends on row 3.
                    int satirSayi = hedefBas.Row + (lo.DataBodyRange?.Rows.Count ?? 0);
                    var aralik = hedefSayfa.Range[hedefSayfa.Cells[hedefBas.Row, hedefBas.Column],
                                                  hedefSayfa.Cells[satirSayi, hedefBas.Column + hedefBas.Columns.Count - 1]];
                    // xlYes marks the first row of the range as the header row.
                    var eklenen = hedefSayfa.ListObjects.Add(Excel.XlListObjectSourceType.xlSrcRange, aralik,
                        Type.Missing, Excel.XlYesNoGuess.xlYes, Type.Missing);
                    // A failure on one table is logged, and the loop goes on with the next.
                    eklenen.TableStyle = lo.TableStyle;
                }
                catch (COMException ex) { Log.Write("SayfaAktar tablo: " + ex.Message); }
            }
        }

        // Her grafik gecici bir PNG dosyasina yazilir ve kaynaktaki konum ve boyutuyla resim olarak eklenir.
        private static void Grafikler(Excel.Worksheet ws, Excel.Worksheet hedefSayfa)
        {
            foreach (Excel.ChartObject kayitli in (Excel.ChartObjects)ws.ChartObjects())
            {
                try
                {
                    // The "N" format gives 32 hex digits without hyphens, so each chart gets a
                    // distinct file name.
                    string hedef = Path.Combine(Path.GetTempPath(), "VeriCek_" + Guid.NewGuid().ToString("N") + ".png");
                    try
                    {
                        // Export reports failure through its return value, which is turned into an
                        // IOException so that the outer handler logs it.
                        if (!kayitli.Chart.Export(hedef, "PNG"))
                            throw new IOException("grafik dosyaya yazilamadi");
                        // The picture is embedded rather than linked (LinkToFile false,
                        // SaveWithDocument true), which is why the temporary file can be deleted
                        // right after.
                        hedefSayfa.Shapes.AddPicture(hedef, Core.MsoTriState.msoFalse, Core.MsoTriState.msoTrue,
                            (float)Convert.ToDouble(kayitli.Left), (float)Convert.ToDouble(kayitli.Top),
                            (float)Convert.ToDouble(kayitli.Width), (float)Convert.ToDouble(kayitli.Height));
                    }
                    finally
                    {
                        // Resim kitaba gomuldu; gecici dosya silinir.
                        try { File.Delete(hedef); } catch (IOException) { }
                    }
                }
                catch (Exception ex) when (ex is COMException || ex is IOException)
                {
                    Log.Write("SayfaAktar grafik: " + ex.Message);
                }
            }
        }

        // A1'den, deger iceren son satir/sutuna ve sekillerin sag alt hucresine kadar olan alan.
        internal static Excel.Range IcerikAlani(Excel.Worksheet ws)
        {
            int ust = 1, sag = 1;
            var usedBas = (Excel.Range)ws.Cells[1, 1];
            var taranan = ws.Range[usedBas, ws.Cells[ws.Rows.Count, ws.Columns.Count - 1]];
            // Searching backwards from A1 wraps around to the sheet's end. The first match is
            // therefore the last non-empty cell by rows, and with the second search the last one
            // by columns.
            var sonSatir = taranan.Find("*", usedBas, Excel.XlFindLookIn.xlValues, Excel.XlLookAt.xlPart,
                Excel.XlSearchOrder.xlByRows, Excel.XlSearchDirection.xlPrevious);
            var sonSutun = taranan.Find("*", usedBas, Excel.XlFindLookIn.xlValues, Excel.XlLookAt.xlPart,
                Excel.XlSearchOrder.xlByColumns, Excel.XlSearchDirection.xlPrevious);
            // On an empty sheet both searches return null and the area stays A1:A1.
            if (sonSatir != null) ust = sonSatir.Row;
            if (sonSutun != null) sag = sonSutun.Column;

            // Shapes can lie beyond the data. With values up to D20 and a chart ending at H30, the
            // area becomes A1:H30.
            foreach (Excel.Shape s in ws.Shapes)
            {
                try
                {
                    var son = s.BottomRightCell;
                    ust = Math.Max(ust, son.Row);
                    sag = Math.Max(sag, son.Column);
                }
                catch (COMException ex) { Log.Write("SayfaAktar sekil: " + ex.Message); }
            }
            return ws.Range[usedBas, ws.Cells[ust, sag]];
        }

        // Sekil yoksa sutunlar biraz genisletilir; yazdirma alani icerik alanina ayarlanir,
        // genis icerik yatay basilir ve sayfa genisligine sigdirilir.
        private static void YazdirmaAyari(Excel.Worksheet sayfa)
        {
            var icerik = IcerikAlani(sayfa);
            // On the target sheet the only shapes are the inserted chart pictures, so widening
            // happens only when no chart was exported; widening would move cells out from under
            // the pictures.
            if (sayfa.Shapes.Count == 0)
            {
                foreach (Excel.Range sutun in icerik.Columns)
                {
                    // A width of 10 becomes 10 × 1.15 + 0.5 = 12. The result is capped at 255,
                    // Excel's largest column width.
                    sutun.ColumnWidth = Math.Min(255.0, Convert.ToDouble(sutun.ColumnWidth) * 1.15 + 0.5);
                }
            }
            try
            {
                var ps = sayfa.PageSetup;
                ps.PrintArea = icerik.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1,
                    Type.Missing, Type.Missing);
                // The width is measured in points, so content wider than 520 points is printed in
                // landscape.
                if (Convert.ToDouble(icerik.Width) > 520.0) ps.Orientation = Excel.XlPageOrientation.xlLandscape;
                // Zoom must be off for the FitToPages settings to take effect.
                ps.Zoom = false;
                ps.FitToPagesWide = 1;
                // False sets no limit on page count vertically, so only the width is forced onto
                // one page.
                ps.FitToPagesTall = false;
            }
            catch (COMException ex) { Log.Write("SayfaAktar sayfa ayari: " + ex.Message); }
        }
    }
}
