/*
 * Writes a list of sheet descriptions to a new .xlsx workbook through the Open XML SDK. Write
 * creates the package and its stylesheet, then for each sheet calls WriteSheet to fill a worksheet
 * part and registers it under a unique name from SafeName. WriteSheet lays out an optional title
 * row, the header row and the data rows, growing column widths as it goes. It then assembles the
 * frozen pane, column widths, cell data and autofilter. The style indexes that cells use must
 * match the position of each CellFormat in BuildStyles, and Ref turns a zero-based column and a
 * one-based row into an A1 reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace VeriCek
{
    /// <summary>
    /// Çok satırlı raporları .xlsx dosyasına yazar.
    /// Sayılar sayı, tarihler tarih olarak yazılır; başlık filtre + dondurmaya hazır.
    /// </summary>
    public static class XlsxWriter
    {
        // stilIdx: 0 düz, 1 başlık, 2 tarih, 3 ondalık, 4 tam sayı, 5 büyük başlık
        private const uint S_DEFAULT = 0, S_HEADER = 1, S_DATE = 2, S_DEC = 3, S_INT = 4, S_TITLE = 5;

        /// <summary>sheets: (Ad, Başlık, Kolonlar, Satırlar)</summary>
        public static void Write(string path, IList<XlsxSheet> sheets)
        {
            if (File.Exists(path)) File.Delete(path);
            using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var wb = doc.AddWorkbookPart();
                wb.Workbook = new Workbook();
                var sp = wb.AddNewPart<WorkbookStylesPart>();
                sp.Stylesheet = BuildStyles();
                var sheetsEl = wb.Workbook.AppendChild(new Sheets());

                // Sheet ids start at 1 and rise by one per sheet. The used set is shared by all
                // sheets so SafeName can catch names that differ only in case, which Excel treats
                // as the same name.
                uint sheetId = 1;
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in sheets)
                {
                    var part = wb.AddNewPart<WorksheetPart>();
                    WriteSheet(part, s);
                    // The Sheet entry points to the part just written through its relationship id,
                    // so tabs appear in input order.
                    sheetsEl.Append(new Sheet
                    {
                        Id = wb.GetIdOfPart(part),
                        SheetId = sheetId++,
                        Name = SafeName(s.Name, used),
                    });
                }
                wb.Workbook.Save();
            }
        }

        private static void WriteSheet(WorksheetPart wsPart, XlsxSheet s)
        {
            var colCount = s.Columns.Count;
            // With a title, row 1 holds the title, row 2 stays empty and the header goes to row 3;
            // without a title the header is row 1.
            int headerRow = string.IsNullOrEmpty(s.Title) ? 1 : 3;
            // Starting widths come from the header text plus 2, at least 8; for example, a
            // 5-character header gives 8 and a 10-character one gives 12.
            var widths = s.Columns.Select(c => Math.Max(8, (c ?? "").Length + 2)).ToArray();

            var sheetData = new SheetData();
            if (!string.IsNullOrEmpty(s.Title))
            {
                var tr = new Row { RowIndex = 1, Height = 24, CustomHeight = true };
                tr.Append(TextCell(Ref(0, 1), s.Title, S_TITLE));
                sheetData.Append(tr);
            }
            var hr = new Row { RowIndex = (uint)headerRow };
            for (int c = 0; c < colCount; c++)
                hr.Append(TextCell(Ref(c, headerRow), s.Columns[c], S_HEADER));
            sheetData.Append(hr);

            int lastRow = headerRow;
            foreach (var row in s.Rows)
            {
                lastRow++;
                var r = new Row { RowIndex = (uint)lastRow };
                // Short rows leave their trailing columns empty, and values beyond the column
                // count are ignored. Null and DBNull values write no cell at all.
                for (int c = 0; c < colCount && c < row.Length; c++)
                {
                    var v = row[c];
                    if (v == null || v is DBNull) continue;
                    Cell cell = ValueCell(Ref(c, lastRow), v, out int len);
                    r.Append(cell);
                    // A value wider than the current width sets the width to its length plus 2,
                    // capped at 60. For example, a value of length 70 gives 60.
                    if (len + 2 > widths[c]) widths[c] = Math.Min(60, len + 2);
                }
                sheetData.Append(r);
            }

            var ws = new Worksheet();
            // The pane freezes every row through the header so it stays visible while scrolling;
            // the first scrollable cell is column A of the first data row.
            var sv = new SheetView { WorkbookViewId = 0, ShowGridLines = false };
            sv.Append(new Pane
            {
                VerticalSplit = headerRow,
                TopLeftCell = Ref(0, headerRow + 1),
                ActivePane = PaneValues.BottomLeft,
                State = PaneStateValues.Frozen,
            });
            ws.Append(new SheetViews(sv));
            // Worksheet children must follow the schema order: sheetViews, cols, sheetData,
            // autoFilter. The cols element is left out when there are no columns, because it may
            // not be empty.
            var cols = new Columns();
            for (int c = 0; c < colCount; c++)
                cols.Append(new Column { Min = (uint)(c + 1), Max = (uint)(c + 1), Width = widths[c], CustomWidth = true });
            if (colCount > 0) ws.Append(cols);
            ws.Append(sheetData);
            if (colCount > 0)
                ws.Append(new AutoFilter { Reference = Ref(0, headerRow) + ":" + Ref(colCount - 1, Math.Max(lastRow, headerRow)) });
            wsPart.Worksheet = ws;
        }

        /// <summary>
        /// Inline strings avoid the need for a shared string table; a null text becomes an empty
        /// cell string.
        /// </summary>
        private static Cell TextCell(string reference, string text, uint style) =>
            new Cell
            {
                CellReference = reference,
                DataType = CellValues.InlineString,
                StyleIndex = style,
                InlineString = new InlineString(new Text(text ?? "")),
            };

        /// <summary>
        /// The out value len estimates the displayed width, which WriteSheet uses to size the
        /// column.
        /// </summary>
        private static Cell ValueCell(string reference, object v, out int len)
        {
            // Dates are stored as OLE Automation serial numbers shown through the date format, so
            // 2024-01-01 is stored as 45292. For a DateTimeOffset, only its DateTime part is kept.
            if (v is DateTime || v is DateTimeOffset)
            {
                var d = v is DateTime dt ? dt : ((DateTimeOffset)v).DateTime;
                len = 10;
                return new Cell
                {
                    CellReference = reference,
                    StyleIndex = S_DATE,
                    CellValue = new CellValue(d.ToOADate().ToString(CultureInfo.InvariantCulture)),
                };
            }
            if (v is int || v is long || v is short || v is byte)
            {
                var n = Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture);
                // One separator is added per three digits, so 1234567 gives 7 + 2 = 9, matching
                // "1,234,567".
                len = n.Length + n.Length / 3;
                return new Cell { CellReference = reference, StyleIndex = S_INT, CellValue = new CellValue(n) };
            }
            if (v is double || v is float || v is decimal)
            {
                var n = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // The round-trip "R" format keeps full precision, and invariant culture keeps '.'
                // as the decimal point on any machine. The width is estimated from N2 plus one for
                // a sign: 1234.5 gives "1,234.50", so 8 + 1 = 9.
                string inv = n.ToString("R", CultureInfo.InvariantCulture);
                len = Math.Abs(n).ToString("N2", CultureInfo.InvariantCulture).Length + 1;
                return new Cell { CellReference = reference, StyleIndex = S_DEC, CellValue = new CellValue(inv) };
            }
            if (v is bool b)
            {
                len = 5;
                // Boolean cells carry no style and store 1 or 0, which Excel shows as TRUE or
                // FALSE.
                return new Cell { CellReference = reference, DataType = CellValues.Boolean, CellValue = new CellValue(b ? "1" : "0") };
            }
            // Any other type becomes plain text through invariant conversion.
            var s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
            len = s.Length;
            return TextCell(reference, s, S_DEFAULT);
        }

        /// <summary>
        /// Positions matter here. Each CellFormat's place must equal its S_ constant, and FontId
        /// and FillId point into the fonts and fills lists. Fills 0 and 1 are the None and Gray125
        /// entries Excel reserves, and custom number formats start at 164 because lower ids are
        /// built in.
        /// </summary>
        private static Stylesheet BuildStyles()
        {
            var fonts = new Fonts(
                new Font(new FontSize { Val = 10 }, new FontName { Val = "Calibri" }),
                new Font(new Bold(), new FontSize { Val = 10 }, new Color { Rgb = "FFFFFFFF" }, new FontName { Val = "Calibri" }),
                new Font(new Bold(), new FontSize { Val = 15 }, new Color { Rgb = "FF4F46E5" }, new FontName { Val = "Calibri" }));
            var fills = new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                new Fill(new PatternFill(new ForegroundColor { Rgb = "FF4F46E5" }) { PatternType = PatternValues.Solid }));
            var borders = new Borders(new Border());
            var numfmts = new NumberingFormats(
                new NumberingFormat { NumberFormatId = 164, FormatCode = "dd.mm.yyyy" },
                new NumberingFormat { NumberFormatId = 165, FormatCode = "#,##0.00" },
                new NumberingFormat { NumberFormatId = 166, FormatCode = "#,##0" });
            var cellFormats = new CellFormats(
                new CellFormat(),  // 0: default
                new CellFormat { FontId = 1, FillId = 2, ApplyFont = true, ApplyFill = true }, // 1: header
                new CellFormat { NumberFormatId = 164, ApplyNumberFormat = true },             // 2: date
                new CellFormat { NumberFormatId = 165, ApplyNumberFormat = true },             // 3: decimal
                new CellFormat { NumberFormatId = 166, ApplyNumberFormat = true },             // 4: int thousands
                new CellFormat { FontId = 2, ApplyFont = true });                              // 5: title
            // The stylesheet children are passed in schema order: numFmts, fonts, fills, borders,
            // cellXfs.
            return new Stylesheet(numfmts, fonts, fills, borders, cellFormats);
        }

        internal static string Ref(int col0, int row)
        {
            string col = "";
            // This is base 26 with no zero digit. For col0 27, i is 28, giving rem 1 ('B'); then i
            // becomes 1, giving rem 0 ('A'). The result is "AB".
            for (int i = col0 + 1; i > 0; i = (i - 1) / 26)
            {
                int rem = (i - 1) % 26;
                col = ((char)('A' + rem)) + col;
            }
            return col + row;
        }

        private static string SafeName(string name, HashSet<string> used)
        {
            var n = (name ?? "Sayfa");
            // Characters that Excel forbids in sheet names become spaces. An empty result falls
            // back to "Sayfa", and names are cut to Excel's 31-character limit.
            foreach (var ch in new[] { ':', '\\', '/', '?', '*', '[', ']' }) n = n.Replace(ch, ' ');
            n = n.Trim();
            if (n.Length == 0) n = "Sayfa";
            if (n.Length > 31) n = n.Substring(0, 31);
            var baseName = n;
            int i = 2;
            // Duplicates get " (2)", " (3)" and so on, with the base shortened to keep 31
            // characters. For example, a 31-character duplicate becomes its first 27 characters
            // plus " (2)".
            while (!used.Add(n))
            {
                var suffix = " (" + (i++) + ")";
                n = (baseName.Length + suffix.Length > 31 ? baseName.Substring(0, 31 - suffix.Length) : baseName) + suffix;
            }
            return n;
        }
    }
}
