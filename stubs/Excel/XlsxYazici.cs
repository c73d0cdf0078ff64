// Part of the Excel stand-in: Workbook.SaveAs writes the in-memory values to a real xlsx file.
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Saves only cell values: numbers and booleans become numeric cells, and anything else, dates
    /// included, becomes inline text. Formats, formulas and widths are not written, unlike Excel's
    /// own SaveAs.
    /// </summary>
    internal static class XlsxYazici
    {
        public static void Yaz(string yol, Workbook wb)
        {
            using (var doc = SpreadsheetDocument.Create(yol, SpreadsheetDocumentType.Workbook))
            {
                var wp = doc.AddWorkbookPart();
                wp.Workbook = new X.Workbook(new X.Sheets());
                uint no = 1;
                foreach (Worksheet ws in wb.Worksheets)
                {
                    var data = new X.SheetData();
                    foreach (var satir in ws.Hucreler.Where(h => h.Value.Deger != null).GroupBy(h => h.Key >> 15).OrderBy(g => g.Key))
                    {
                        var row = new X.Row { RowIndex = (uint)satir.Key };
                        foreach (var h in satir.OrderBy(h => h.Key))
                        {
                            var adres = Adres.Sutun((int)(h.Key & 0x7FFF)) + satir.Key;
                            var v = h.Value.Deger;
                            row.Append(v is double || v is bool
                                ? new X.Cell { CellReference = adres, DataType = v is bool ? X.CellValues.Boolean : X.CellValues.Number, CellValue = new X.CellValue(v is bool b ? (b ? "1" : "0") : ((double)v).ToString("R", System.Globalization.CultureInfo.InvariantCulture)) }
                                : new X.Cell { CellReference = adres, DataType = X.CellValues.InlineString, InlineString = new X.InlineString(new X.Text(Convert.ToString(v))) });
                        }
                        data.Append(row);
                    }
                    var sp = wp.AddNewPart<WorksheetPart>();
                    sp.Worksheet = new X.Worksheet(data);
                    wp.Workbook.Sheets.Append(new X.Sheet { Id = wp.GetIdOfPart(sp), SheetId = no++, Name = ws.Name });
                }
                wp.Workbook.Save();
            }
        }
    }
}
