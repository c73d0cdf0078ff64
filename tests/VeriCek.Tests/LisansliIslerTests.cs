/*
 * Drives the licensed features inside an Excel application against the database built by
 * LogoVeritabani, and one instance of that database serves every test in the class. One test
 * points the licence helper settings at a helper run through Stub and checks that the gated entry
 * points it calls refuse. The other tests call the code behind the gate directly (Render, Drill,
 * Refresh, Dashboard, FormulaEngine, Templates, SayfaAktar), reaching some private methods through
 * reflection. Most expectations come from the four invoices in LG_001_02_INVOICE: 100 and 50 for
 * C1 Ali in İzmir, 200 for C2 Veli in Bursa and 25.5 for C3 Ayşe in İzmir, 375.5 in all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace VeriCek.Tests
{
    /// <summary>
    /// Lisanslı işler: ön yüzde lisans reddi; kapının arkasındaki kod (Render, Dashboard,
    /// Refresh, Drill, FormulaEngine, Templates.Install) SQL Server stand-in'indeki veriyle.
    /// </summary>
    public class LisansliIslerTests : Ortam, IClassFixture<LogoVeritabani>
    {
        /// <summary>
        /// Shared across the class, so any row a test inserts must be removed before that test
        /// ends.
        /// </summary>
        private readonly LogoVeritabani _db;
        /// <summary>
        /// A new workbook and the add-in's OnConnection run before each test, so every render has
        /// an active workbook to work in.
        /// </summary>
        public LisansliIslerTests(LogoVeritabani db) { _db = db; App.Workbooks.Add(); Bagla(); }

        private JObject Profil(string ad, string firma = "001", string donem = "02")
        {
            // The save action stores the password outside the profile; the profile is then
            // reloaded from Store to get its saved form, including the generated id.
            var id = (string)H("save", new JObject { ["profil"] = _db.Profil(ad, firma, donem), ["sifre"] = LogoVeritabani.Sifre }.ToString())["id"];
            return Store.Load("profiller", id);
        }

        /// <summary>
        /// Wraps a JSON array of conditions as the filter's kosullar list; the default gives no
        /// conditions.
        /// </summary>
        private static JObject Filtre(string json = "[]") => new JObject { ["kosullar"] = JArray.Parse(json) };
        private Excel.Worksheet Sayfa => (Excel.Worksheet)App.ActiveSheet;
        /// <summary>
        /// Value2 is the raw cell value: text comes back as string and numbers as double.
        /// </summary>
        private static object D(Excel.Worksheet ws, string a) => ws.Range[a].Value2;

        [Fact]
        public void On_yuzde_lisans_reddi()
        {
            using (new Stub("lisans_sunucusu.py"))
            {
                var p = Profil("Satış");
                // Points the licence helper settings at a built helper and an empty licence
                // folder; no licence exists there, so the gated calls are expected to refuse.
                Environment.SetEnvironmentVariable("VERICEK_LISANS_EXE", Path.Combine(Stub.Kok, "VeriCek.Lisans", "bin", "Debug", "net10.0", "VeriCek.Lisans"));
                Environment.SetEnvironmentVariable("VERICEK_LISANS_DIR", Yeni("lisans"));
                try
                {
                    var r = H("run", "{kind:'ds',id:'" + p["id"] + "'}");
                    Assert.True((bool)r["lisans"]);
                    Assert.Equal("Geçerli lisans bulunamadı. (VeriÇek Paneli › Lisans)", (string)r["error"]);
                    Assert.True((bool)H("refreshall")["lisans"]);
                    var t = H("tplinstall", new JObject { ["id"] = "logo-satis", ["baglanti"] = _db.Baglanti(), ["sifre"] = LogoVeritabani.Sifre }.ToString());
                    Assert.False((bool)t["ok"]);
                    // Template install fails as well, but without the lisans flag that the run
                    // action sets.
                    Assert.Null(t["lisans"]);
                    // The worksheet function reports the refusal as text starting with "#VC! "
                    // instead of a number.
                    Assert.StartsWith("#VC! ", (string)new Formulas().VCTOPLA(p["id"], "Tutar"));
                    // Only the sheet of the workbook added in the constructor remains, so nothing
                    // was rendered.
                    Assert.Single(App.ActiveWorkbook.Worksheets.Cast<object>());
                }
                finally { Lisans.Kapat(); }
            }
        }

        [Fact]
        public void Tablo_toplamli_gruplu_bagli_ve_yenileme()
        {
            var p = Profil("Satış");
            // The call returns the row count, four invoices here. The header sits on row 3, rows 4
            // to 7 hold data, and row 8 totals TUTAR in column E: 100 + 50 + 200 + 25.5 = 375.5.
            Assert.Equal(4, Render.RenderTable(App, p, Filtre()));
            var ws = Sayfa;
            Assert.Equal("Satış - Tablo", ws.Name);
            Assert.Equal("KOD", D(ws, "A3"));
            Assert.Equal("Toplam", D(ws, "A8"));
            Assert.Equal(375.5, D(ws, "E8"));
            Assert.Equal("@", ws.Range["A4"].NumberFormat);
            // XFD1, the last column of row 1, holds the sheet's JSON context; its dims list is KOD
            // followed by the profile's boyutlar.
            var ctx = JObject.Parse((string)D(ws, "XFD1"));
            Assert.Equal(new JArray("KOD", "SEHIR"), ctx["dims"]);
            // ReadSpec returns what Refresh needs to rebuild the sheet; k names the kind of
            // render.
            Assert.Equal("tablo", (string)Refresh.ReadSpec(ws)["k"]);

            // Veri değişince sayfa kendi spec'inden aynı yoldan yeniden kurulur.
            _db.Calistir("INSERT INTO LG_001_02_INVOICE VALUES (5, 'F5', '2024-03-20', 2, 10)");
            // The inserted invoice is deleted in finally because every test in the class shares
            // the database.
            try
            {
                // RefreshTable is private, so it is called through reflection with the spec read
                // back from the sheet, the same input a refresh would use.
                typeof(Refresh).GetMethod("RefreshTable", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { App, ws, Refresh.ReadSpec(ws) });
                // The extra invoice of 10 pushes the total row down to row 9: 375.5 + 10 = 385.5.
                Assert.Equal(385.5, D(ws, "E9"));
            }
            finally { _db.Calistir("DELETE FROM LG_001_02_INVOICE WHERE LOGICALREF = 5"); }

            p["gruplu"] = true;
            // Grouped by code over 1 Feb to 15 Mar, the rows are F2 50 (C1), F3 200 (C2) and F4
            // 25.5 (C3). Each code takes a data row and a subtotal row, so "C1 Toplam" lands on
            // row 5 with 50 and the grand total reaches row 10 with 275.5.
            Render.RenderTable(App, p, Filtre("[{kolon:'TARIH',tip:'tarih',t1:'2024-02-01',t2:'2024-03-15'}]"));
            ws = Sayfa;
            // A second render under the same name gets a numbered sheet name instead of replacing
            // the first sheet.
            Assert.Equal("Satış - Tablo (2)", ws.Name);
            Assert.Equal("C1 Toplam", D(ws, "A5"));
            Assert.Equal(50.0, D(ws, "E5"));
            Assert.Equal("Genel Toplam", D(ws, "A10"));
            Assert.Equal(275.5, D(ws, "E10"));

            var bagli = Profil("Bağlı", "{FIRMA}", "{DONEM}");
            // The placeholder profile takes firm and period from the selected context, firm 2 and
            // period 1, so its single row is D1 from LG_002_01_INVOICE.
            LogoBaglam.Sec("2", "1");
            Render.RenderTable(App, bagli, Filtre());
            ws = Sayfa;
            Assert.Equal("D1", D(ws, "A4"));
            // The title formula in A1 ends with a reference to VC_LOGO_ETIKET, so the firm label
            // follows the context instead of being fixed text.
            Assert.EndsWith("Firma \"&VC_LOGO_ETIKET", (string)ws.Range["A1"].Formula);
        }

        [Fact]
        public void Cift_tiklama_sonraki_boyuta_iner()
        {
            var p = Profil("Satış");
            Render.RenderTable(App, p, Filtre());
            var ws = Sayfa;
            var ctx = JObject.Parse((string)D(ws, "XFD1"));
            // RenderNext is private. It gets the data set id, the dimension list, index 0 (KOD),
            // the clicked value C1 and the sheet's filter, as a double-click on C1 would supply
            // them.
            typeof(Drill).GetMethod("RenderNext", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { App, (string)ctx["ds"], (JArray)ctx["dims"], 0, "C1", (JObject)ctx["filter"] });
            var alt = Sayfa;
            Assert.NotSame(ws, alt);
            // C1 has only İzmir invoices, so the next sheet, split by SEHIR, shows İzmir in one of
            // the first two columns of rows 4 to 6. Bursa belongs to C2 alone and must not appear
            // anywhere in the first 10 rows and 6 columns.
            var satirlar = Enumerable.Range(4, 3).Select(r => alt.Cells[r, 1].Value2).ToList();
            Assert.Contains("İzmir", satirlar.Concat(Enumerable.Range(4, 3).Select(r => alt.Cells[r, 2].Value2)).OfType<string>());
            Assert.DoesNotContain("Bursa", Enumerable.Range(1, 10).SelectMany(r => Enumerable.Range(1, 6).Select(c => alt.Cells[r, c].Value2)).OfType<string>());
        }

        [Fact]
        public void Pivot_model_baglantisi_ve_firma_degisince_sorgu()
        {
            var bagli = Profil("Bağlı Pivot", "{FIRMA}", "{DONEM}");
            LogoBaglam.Sec("1", "2");
            // İkinci çalıştırma eski bağlantıyı, yüklediği model tablosuyla birlikte yeniler.
            for (int i = 0; i < 2; i++) Render.RenderPivot(App, bagli, Filtre("[{kolon:'SEHIR',tip:'in',degerler:['İzmir']}]"));
            var wb = App.ActiveWorkbook;
            Assert.Single(wb.Connections.Cast<Excel.WorkbookConnection>(), x => x.Name.StartsWith("VCM_"));
            Assert.Equal(1, wb.Model.ModelTables.Count);
            // Connection names are VCM_ plus the data set id, with hyphens turned into
            // underscores.
            var c = wb.Connections["VCM_" + bagli["id"].ToString().Replace("-", "_")];
            // Context firm 1 and period 2 appear zero-padded as 001 and 02.
            Assert.Equal("VeriCek|logo|" + bagli["id"] + "|001|02", c.Description);
            var sql = (string)c.OLEDBConnection.CommandText;
            Assert.Contains("LG_001_02_INVOICE", sql);
            // The İzmir condition is written into the SQL as an N'' Unicode literal.
            Assert.Contains("[SEHIR] IN (N'İzmir')", sql);
            Assert.Contains("Provider=MSOLEDBSQL", (string)c.OLEDBConnection.Connection);
            var pt = ((Excel.PivotTables)Sayfa.PivotTables()).Cast<Excel.PivotTable>().Single();
            Assert.Equal(Excel.XlPivotFieldOrientation.xlRowField, pt.CubeFields["[" + c.Name + "].[KOD]"].Orientation);
            // Under tr-TR, uppercasing "min" gives "MİN" with a dotted İ, yet AggDax still has to
            // return the DAX name MIN.
            Assert.Equal("MIN", Turkce(() => typeof(Render).GetMethod("AggDax", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "min" })));

            LogoBaglam.Sec("2", "1");
            // After the switch to firm 2, period 1, the call returns 1 for the single model
            // connection. Its query then reads firm 002, period 01, and its description ends in
            // |002|01.
            Assert.Equal(1, LogoBaglam.ModelleriGuncelle(wb));
            Assert.Contains("LG_002_01_INVOICE I JOIN LG_002_CLCARD", (string)c.OLEDBConnection.CommandText);
            Assert.EndsWith("|002|01", c.Description);
        }

        [Fact]
        public void Panolar_statik_ve_canli()
        {
            var p = Profil("Satış");
            string rp = (string)H("savereport", "{rapor:{ad:'Cari',veriSetiId:'" + p["id"] + "'}}")["id"];
            // Four tiles draw on the same report: a KPI, a chart of the top two, a two-row table
            // with its own chart, and a pivot.
            string dos = "[{raporId:'" + rp + "',tip:'kpi'},{raporId:'" + rp + "',tip:'grafik',n:2,baslik:'En iyi'},{raporId:'" + rp + "',tip:'tablo',n:2,baslik:'İlk',grafik:true},{raporId:'" + rp + "',tip:'pivot',baslik:'Pivot'}]";
            var pano = JObject.Parse("{id:'p1',ad:'Yönetim',dosemeler:" + dos + "}");
            Dashboard.Render(App, pano);
            var ws = Sayfa;
            Assert.Equal("Yönetim - Pano", ws.Name);
            Assert.Equal("Tutar", D(ws, "A3"));
            // The KPI tile puts its label on row 3 and the total of 375.5 just below it.
            Assert.Equal(375.5, D(ws, "A4"));
            var hucreler = Enumerable.Range(1, 40).SelectMany(r => Enumerable.Range(1, 6).Select(c => ws.Cells[r, c].Value2)).ToList();
            int grafik = hucreler.IndexOf("En iyi");
            // Cells are read row by row, 6 per row, so adding 6 to an index moves one row down in
            // the same column. From the "En iyi" title, +6 and +7 are the header one row below,
            // +12 and +13 hold C2 with 200, and +18 and +19 hold C1 with 100 + 50 = 150.
            Assert.Equal(new object[] { "KOD", "Tutar", "C2", 200.0, "C1", 150.0 }, new[] { 6, 7, 12, 13, 18, 19 }.Select(i => hucreler[grafik + i]));
            Assert.Contains("Ali", hucreler);
            Assert.Single(ws.Shapes.Cast<Excel.Shape>().Where(s => s.Chart != null));
            // No chart may overlap the title row of the "İlk" table tile.
            GrafikBaslikUstunde(ws, "İlk");
            Assert.Contains(App.ActiveWorkbook.Connections.Cast<Excel.WorkbookConnection>(), c => c.Name.StartsWith("VCDM_"));
            // Refresh.All'ın kapıdan sonraki yolu: pano aynı sayfada yeniden kurulur, pivot döşemesi hatasız.
            Dashboard.Render(App, pano, Refresh.Reuse(ws));
            hucreler = Enumerable.Range(1, 40).SelectMany(r => Enumerable.Range(1, 6).Select(c => ws.Cells[r, c].Value2)).ToList();
            Assert.Contains("Pivot", hucreler);
            Assert.DoesNotContain(hucreler.OfType<string>(), h => h.Contains("HATA"));

            // canli: true with a SEHIR slicer gives a separate data sheet as well as the board.
            var canli = JObject.Parse("{id:'p2',ad:'Canlı',canli:true,dilimleyiciler:['SEHIR'],dosemeler:" + dos + "}");
            Dashboard.Render(App, canli);
            var sayfalar = App.ActiveWorkbook.Worksheets.Cast<Excel.Worksheet>().ToList();
            var veri = sayfalar.Single(s => s.Name == "Canlı - Veri");
            Assert.Equal(Excel.XlSheetVisibility.xlSheetHidden, veri.Visible);
            var ps = sayfalar.Single(s => s.Name == "Canlı - Pano");
            GrafikBaslikUstunde(ps, "Pivot");
            // Model tablosu sorgunun kolonlarıyla yüklenir: SEHIR dilimleyicisi kurulur, KPI formülleri onun önbelleğini anar.
            var kpi = Enumerable.Range(1, 30).SelectMany(r => Enumerable.Range(1, 12).Select(c => ps.Cells[r, c].Formula as string))
                .Where(f => f != null && f.StartsWith("=CUBEVALUE(")).ToList();
            Assert.NotEmpty(kpi);
            // Each CUBEVALUE ends with a slicer name made of Slicer_VCL_, some word characters and
            // _SEHIR, which ties the KPI to the SEHIR slicer.
            Assert.All(kpi, f => Assert.Matches(@",Slicer_VCL_\w*_SEHIR\)$", f));
        }

        /// <summary>Hiçbir grafik, başlığı verilen bloğun başlık satırına taşmaz.</summary>
        private static void GrafikBaslikUstunde(Excel.Worksheet ws, string baslik)
        {
            // Takes the Top of the first row among rows 1 to 99 whose column A equals the title;
            // First throws if no row matches.
            double t = Convert.ToDouble(ws.Cells[Enumerable.Range(1, 99).First(r => ws.Cells[r, 1].Value2 as string == baslik), 1].Top);
            // A chart breaks the rule when it starts above that line and ends below it.
            Assert.DoesNotContain(ws.Shapes.Cast<Excel.Shape>(), s => s.Chart != null && Convert.ToDouble(s.Top) < t && Convert.ToDouble(s.Top) + Convert.ToDouble(s.Height) > t);
        }

        /// <summary>Türkçe kültürde çalıştırır: "min" büyüyünce "MİN" olur.</summary>
        private static T Turkce<T>(Func<T> f)
        {
            // The thread culture is saved here and restored in finally, so a failing call cannot
            // leave tr-TR set for later tests.
            var k = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
            try { return f(); } finally { System.Threading.Thread.CurrentThread.CurrentCulture = k; }
        }

        [Fact]
        public void Formuller_olcu_sayim_ad_ve_olcut_bicimleri()
        {
            var p = Profil("Satış");
            string id = (string)p["id"];
            // K sums Tutar with optional criteria given as alternating name and value arguments.
            object K(params object[] a) => FormulaEngine.Aggregate(id, "Tutar", "SUM", Ciftler(a));
            Assert.Equal(375.5, K());
            // Lowercase 'min' under tr-TR still finds the minimum, 25.5 from F4.
            Assert.Equal(25.5, Turkce(() => FormulaEngine.Aggregate(id, "Tutar", "min", Ciftler())));
            // C1|C2 matches either code: 100 + 50 + 200 = 350.
            Assert.Equal(350.0, K("KOD", "C1|C2"));
            // A dd.MM.yyyy range joined by '..': F3 with 200 on 1 Feb and F2 with 50 on 10 Feb
            // make 250.
            Assert.Equal(250.0, K("TARIH", "01.02.2024..28.02.2024"));
            // Both conditions must hold: TUTAR >= 50 leaves 100, 50 and 200, none of which is C3,
            // so the sum is 350.
            Assert.Equal(350.0, K("TUTAR", ">=50", "KOD", "<>C3"));
            // The wildcard on AD matches Ali's 100 + 50 and Ayşe's 25.5, giving 175.5.
            Assert.Equal(175.5, K("AD", "A*"));
            // An Excel date serial matches the date column: 5 Jan 2024 is F1 with 100.
            Assert.Equal(100.0, K("TARIH", new DateTime(2024, 1, 5).ToOADate()));
            // With a null measure, COUNT counts rows: three invoices belong to İzmir clients.
            Assert.Equal(3.0, Convert.ToDouble(FormulaEngine.Aggregate(id, null, "COUNT", Ciftler("SEHIR", "İzmir"))));
            Assert.Equal("Veli", FormulaEngine.Name(id, "C2"));
            // An unknown measure must throw exactly Exception, because Assert.Throws does not
            // accept subclasses.
            Assert.Throws<Exception>(() => FormulaEngine.Aggregate(id, "Yok", "SUM", Ciftler()));
        }

        /// <summary>
        /// Pairs the arguments two by two as criterion name and value; with an odd count, the
        /// integer division drops the last one.
        /// </summary>
        private static List<KeyValuePair<string, object>> Ciftler(params object[] a)
            => Enumerable.Range(0, a.Length / 2).Select(i => new KeyValuePair<string, object>((string)a[2 * i], a[2 * i + 1])).ToList();

        [Fact]
        public void Sablon_kurulumu_sabit_konsolide_ve_secicili()
        {
            // Clearing the per-test template folder setting lets List return the templates found
            // without it, including logo-satis.
            Environment.SetEnvironmentVariable("VERICEK_TEMPLATES", null);
            Assert.Contains(Templates.List(), t => (string)t["id"] == "logo-satis");
            var s = Templates.Install("logo-satis", _db.Baglanti(), LogoVeritabani.Sifre, JObject.Parse("{FIRMA:'1',DONEM:'2'}"));
            Assert.True((bool)s["ok"]);
            Assert.True((bool)s["kontroller"].Single()["ok"]);
            // FIRMA '1' and DONEM '2' are padded to 001 and 02 in both the profile id and its
            // name.
            Assert.Equal("Satış Faturaları (001/02)", (string)Store.Load("profiller", "logo-satis-001-02-satis")["ad"]);
            // Installing the same parameters again asks for overwrite instead of replacing the
            // profile.
            Assert.True((bool)Templates.Install("logo-satis", _db.Baglanti(), LogoVeritabani.Sifre, JObject.Parse("{FIRMA:'1',DONEM:'2'}"))["needOverwrite"]);

            var yanlis = Templates.Install("logo-satis", _db.Baglanti(), LogoVeritabani.Sifre, JObject.Parse("{FIRMA:'3',DONEM:'1'}"));
            // Firm 3 has no tables in the database, so the check's error names LG_003_01_INVOICE.
            Assert.Contains("LG_003_01_INVOICE", (string)yanlis["kontroller"].Single()["error"]);

            // konsolide combines 001/02 and 002/01 into one data set whose id contains -k-. Its
            // total is 375.5 + 999 = 1374.5, and the Firma value "002 · Şube" selects the branch's
            // 999.
            var k = Templates.Install("logo-satis", _db.Baglanti(), LogoVeritabani.Sifre,
                JObject.Parse("{konsolide:[{FIRMA:'1',DONEM:'2',AD:'Merkez'},{FIRMA:'2',DONEM:'1',AD:'Şube'}]}"));
            Assert.True((bool)k["kontroller"].Single()["ok"]);
            var kp = Store.List("profiller").Single(x => ((string)x["id"]).Contains("-k-"));
            Assert.Equal(1374.5, FormulaEngine.Aggregate(kp["id"], "Tutar", "SUM", Ciftler()));
            Assert.Equal(999.0, FormulaEngine.Aggregate(kp["id"], "Tutar", "SUM", Ciftler("Firma", "002 · Şube")));

            // baglam: true installs a single placeholder profile, logo-satis-satis, and selects
            // firm 002 as the context, so its sum reads LG_002_01_INVOICE: 999.
            var b = Templates.Install("logo-satis", _db.Baglanti(), LogoVeritabani.Sifre, JObject.Parse("{FIRMA:'2',DONEM:'1',baglam:true}"));
            Assert.True((bool)b["kontroller"].Single()["ok"]);
            var bp = Store.Load("profiller", "logo-satis-satis");
            Assert.Contains("LG_{FIRMA}_{DONEM}_INVOICE", (string)bp["kaynak"]["sql"]);
            Assert.Equal("002", LogoBaglam.SonSecim().Firma);
            Assert.Equal(999.0, FormulaEngine.Aggregate("logo-satis-satis", "Tutar", "SUM", Ciftler()));
        }

        [Fact]
        public void Sayfa_disa_aktarma_baglantisiz_dosya_yazar()
        {
            Render.RenderTable(App, Profil("Satış"), Filtre());
            string dosya = Path.Combine(Yeni("aktar"), "satis.xlsx");
            // KaydetmeYolu gives the path the export writes to.
            App.KaydetmeYolu = dosya;
            SayfaAktar.Calistir(App);
            Assert.True(File.Exists(dosya));
            // The file is opened with the Open XML SDK, so cell text can be read without Excel.
            using (var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(dosya, false))
            {
                var metin = doc.WorkbookPart.WorksheetParts.Single().Worksheet.InnerText;
                Assert.Contains("Veli", metin);
                // The sheet's context JSON has a "ds" key; its absence shows the exported sheet
                // carries the data but not the link back to the data set.
                Assert.DoesNotContain("\"ds\"", metin);
            }
            // The status bar reports the result with a message starting with "VeriÇek".
            Assert.StartsWith("VeriÇek", (string)App.StatusBar);
        }
    }
}
