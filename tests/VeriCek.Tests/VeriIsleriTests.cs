/*
 * Drives the program's command handler through H with JSON requests against the shared
 * LogoVeritabani fixture, then checks the JSON replies. Data sets are first stored with the save
 * command, and the returned id feeds the later meta, lookup, report and column calls. The second
 * test builds workbook state in a fixed order: a workbook is added and Bagla is called before
 * logosec. After that, each logosec choice changes what the next lookup on the same data set
 * returns.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace VeriCek.Tests
{
    /// <summary>Veritabanı okuyan, lisans gerektirmeyen işler ve LOGO firma/dönem bağlamı.</summary>
    public class VeriIsleriTests : Ortam, IClassFixture<LogoVeritabani>
    {
        private readonly LogoVeritabani _db;
        public VeriIsleriTests(LogoVeritabani db) { _db = db; }

        /// <summary>
        /// Saves a profile with the fixture password and returns the id from the reply.
        /// </summary>
        private string Kaydet(JObject profil) => (string)H("save", new JObject { ["profil"] = profil, ["sifre"] = LogoVeritabani.Sifre }.ToString())["id"];

        [Fact]
        public void Onizleme_meta_arama_kolonlar()
        {
            var p = H("preview", new JObject { ["baglanti"] = _db.Baglanti(), ["sifre"] = LogoVeritabani.Sifre, ["kaynak"] = _db.Profil("x")["kaynak"] }.ToString());
            Assert.Equal(new JArray("KOD", "AD", "SEHIR", "TARIH", "TUTAR"), p["kolonlar"]);
            Assert.Equal(4, ((JArray)p["satirlar"]).Count);

            string ds = Kaydet(_db.Profil("Satış"));
            var m = H("meta", "{kind:'ds',id:'" + ds + "'}");
            // Meta reports the date bounds of the saved profile's first filter.
            Assert.Equal("2024-01-01", (string)m["filtreler"][0]["t1"]);
            Assert.Equal("2024-03-15", (string)m["filtreler"][0]["t2"]);

            // reqId is echoed back so a caller can match replies to requests. The search text "ay"
            // matches only C3's name.
            var ara = H("lookup", "{kind:'ds',id:'" + ds + "',kolon:'KOD',adKolon:'AD',q:'ay',reqId:7}");
            Assert.Equal(7, (int)ara["reqId"]);
            Assert.Equal("C3", (string)ara["items"].Single()["k"]);
            var tum = H("lookup", "{kind:'ds',id:'" + ds + "',kolon:'SEHIR',set:true}");
            // Set mode returns the distinct values of the column.
            Assert.Equal(new[] { "Bursa", "İzmir" }, tum["items"].Select(i => (string)i["k"]));

            string rp = (string)H("savereport", "{rapor:{ad:'R',veriSetiId:'" + ds + "'}}")["id"];
            var c = H("cols", "{raporId:'" + rp + "'}");
            Assert.Equal(5, ((JArray)c["items"]).Count);
            // The report inherits the data set's five columns and its Tutar measure.
            Assert.Equal("Tutar", (string)c["olculer"][0]);
            var dc = H("dscols", "{id:'" + ds + "'}");
            Assert.Equal(new[] { "metin", "metin", "metin", "tarih", "sayi" }, dc["kolonlar"].Select(k => (string)k["tip"]));
        }

        [Fact]
        public void Logo_firma_donem_secimi_bagli_veri_setini_yonlendirir()
        {
            var m = new JObject { ["baglanti"] = _db.Baglanti(), ["sifre"] = LogoVeritabani.Sifre };
            Assert.Equal("Şube Ltd.", (string)H("tplfirms", m.ToString())["items"][1]["ad"]);
            m["firma"] = 1;
            var d = H("tplperiods", m.ToString());
            Assert.Equal(new[] { false, true }, d["items"].Select(i => (bool)i["aktif"]));

            // No bound data set exists until a profile using the {FIRMA} and {DONEM} placeholders
            // is saved.
            Assert.False((bool)H("logodurum")["var"]);
            string ds = Kaydet(_db.Profil("Bağlı", "{FIRMA}", "{DONEM}"));
            Assert.True((bool)H("logodurum")["var"]);
            Assert.Equal(2, ((JArray)H("logofirmalar")["items"]).Count);
            Assert.Equal("2024-01-01", (string)H("logodonemler", "{firma:2}")["items"][0]["bas"]);

            App.Workbooks.Add();
            Bagla();
            // Passing '*' as donem selects the firm's active period, and the label shows the firm
            // number padded to three digits.
            var s = H("logosec", "{firma:'1',donem:'*'}");
            Assert.Equal("001/etkin dönem", (string)s["etiket"]);
            Assert.Equal("kitap", (string)s["kaynak"]);
            Assert.Equal("C1", (string)H("lookup", "{kind:'ds',id:'" + ds + "',kolon:'KOD',set:true}")["items"][0]["k"]);
            H("logosec", "{firma:'2',donem:'1'}");
            Assert.Equal("D1", (string)H("lookup", "{kind:'ds',id:'" + ds + "',kolon:'KOD',set:true}")["items"].Single()["k"]);
            // The choice is stored in the workbook name VC_LOGO as firm|period, padded here to
            // 002|01.
            Assert.Equal("002|01", ((string)App.ActiveWorkbook.Names.Item("VC_LOGO").RefersTo).Trim('=', '"'));
            // With yenile set, the selection is applied (logoSecildi is true) even though the
            // refresh fails on the licence check.
            var y = H("logosec", "{firma:'1',donem:'2',yenile:true}");
            Assert.True((bool)y["logoSecildi"]);
            Assert.False((bool)y["ok"]);
            Assert.StartsWith("Lisans denetlenemedi", (string)y["error"]);
        }
    }
}
