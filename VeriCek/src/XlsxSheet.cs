/*
 * Plain data holder for one sheet: tab name, title, column headers and rows of cell values.
 */
using System.Collections.Generic;
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    public sealed class XlsxSheet
    {
        public string Name;                 // sekme adı
        public string Title;
        public List<string> Columns = new List<string>();
        public List<object[]> Rows = new List<object[]>();
    }
}
