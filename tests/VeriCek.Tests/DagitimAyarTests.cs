/*
 * Checks the JSON replies to the pane requests for subscription saving and listing, SMTP settings,
 * formula insertion and opening the version link. The files that some requests write are then read
 * back. The checks cover which invalid inputs are rejected, that nothing is written before
 * validation passes, and what a saved subscription looks like when listed and loaded again.
 * SurumTests reads a local version feed and checks which address gets opened.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace VeriCek.Tests
{
    /// <summary>Abonelik kayıt kuralları, SMTP ayarları, formül ekleme ve sürüm denetimi.</summary>
    public class DagitimAyarTests : Ortam
    {
        [Fact]
        public void Abonelik_kaydi_kurallari_ve_liste()
        {
            // A data set is saved first, then a report on it. The report id is the target of every
            // subscription below.
            string ds = (string)H("save", "{profil:{ad:'D',baglanti:{sunucu:'x'},kaynak:{tip:'view',ad:'V'}}}")["id"];
            string rp = (string)H("savereport", "{rapor:{ad:'R',veriSetiId:'" + ds + "'}}")["id"];
            // Day 1 at 08:30 weekly. The listing below expects the next run to fall on a Monday.
            string z = "zamanlama:{tip:'haftalik',saat:'08:30',gunler:[1]}";
            // The rejections are checked in this order: a missing name, a report id given with
            // kind pano, a recipient list holding only whitespace, a malformed address, and day 9,
            // which is out of range.
            Assert.Equal("abonelik adı gerekli", (string)H("absave", "{abonelik:{hedef:{kind:'report',id:'" + rp + "'}}}")["error"]);
            Assert.Equal("geçersiz hedef rapor/pano", (string)H("absave", "{abonelik:{ad:'A',hedef:{kind:'pano',id:'" + rp + "'}}}")["error"]);
            Assert.Equal("en az bir alıcı gerekli", (string)H("absave", "{abonelik:{ad:'A',hedef:{kind:'report',id:'" + rp + "'},alicilar:[' ']}}")["error"]);
            Assert.Equal("geçersiz e-posta: a@", (string)H("absave", "{abonelik:{ad:'A',hedef:{kind:'report',id:'" + rp + "'},alicilar:['a@']," + z + "}}")["error"]);
            Assert.NotNull(H("absave", "{abonelik:{ad:'A',hedef:{kind:'report',id:'" + rp + "'},alicilar:['a@b.com'],zamanlama:{tip:'haftalik',gunler:[9]}}}")["error"]);
            // None of the rejected saves may create the subscriptions folder.
            Assert.False(Directory.Exists(Path.Combine(Ev, "abonelikler")));

            // The leading and trailing spaces around the first recipient are stripped: it loads
            // back as the bare address at index 0.
            var s = H("absave", "{abonelik:{ad:'Haftalık',hedef:{kind:'report',id:'" + rp + "'},alicilar:[' a@b.com '," + "'c@d.com']," + z + "}}");
            Assert.True((bool)s["ok"]);
            var l = H("ablist");
            var item = (JObject)l["items"][0];
            Assert.Equal(2, (int)item["alici"]);
            Assert.Equal(DayOfWeek.Monday, DateTime.Parse((string)item["sonraki"]).DayOfWeek);
            // smtpHazir stays false until SMTP settings are saved.
            Assert.False((bool)l["smtpHazir"]);
            Assert.Equal("a@b.com", (string)H("abload", "{id:'" + s["id"] + "'}")["data"]["alicilar"][0]);
            // Deleting returns the remaining list, which is now empty.
            Assert.Empty((JArray)H("abdel", "{id:'" + s["id"] + "'}")["items"]);
        }

        [Fact]
        public void Smtp_ayari_sifresiz_saklanir()
        {
            // The reply reports sifreVar but carries no sifre field. smtp.json must not contain
            // the plaintext S1.
            var r = H("smtpsave", "{smtp:{sunucu:'127.0.0.1',port:2525,ssl:false,kullanici:'u',gonderen:'rapor@vericek.test',sifre:'S1'},sifre:'S1'}");
            Assert.True((bool)r["data"]["sifreVar"]);
            Assert.Null(r["data"]["sifre"]);
            Assert.DoesNotContain("S1", File.ReadAllText(Path.Combine(Ev, "smtp.json")));
            Assert.Equal(2525, (int)H("smtpget")["data"]["port"]);
            Assert.True((bool)H("ablist")["smtpHazir"]);
        }

        [Fact]
        public void Formul_etkin_hucreye_yazilir()
        {
            // With no workbook open there is no active cell, so the insert fails.
            Assert.False((bool)H("fxinsert", "{formula:'=1+1'}")["ok"]);
            App.Workbooks.Add();
            App.ActiveWorkbook.Worksheets.Add();
            ((Microsoft.Office.Interop.Excel.Worksheet)App.ActiveSheet).Cells[3, 2].Select();
            // The formula goes into the active cell B3 (row 3, column 2) exactly as given,
            // semicolon separators included.
            var r = H("fxinsert", "{formula:'=VCTOPLA(\"satis\";\"Tutar\")'}");
            Assert.True((bool)r["ok"]);
            Assert.Equal("B3", (string)r["adres"]);
            Assert.Equal("=VCTOPLA(\"satis\";\"Tutar\")", (string)App.ActiveCell.Formula);
        }
    }
}

namespace VeriCek.Tests
{
    public class SurumTests : Ortam
    {
        [Fact]
        public void Surum_denetimi_beslemeyi_okur_adresleri_tarayicida_acar()
        {
            // The feed reports 9.9.0 and a download link. Against the current version 1.0.0, that
            // makes Yeni true.
            using (var besleme = new Stub("surum_beslemesi.py", "9.9.0", "https://indir.vericek.test/kur"))
            {
                Environment.SetEnvironmentVariable("VERICEK_SURUM_URL", "http://127.0.0.1:" + besleme.Port + "/surum.json");
                var s = SurumDenetim.Denetle();
                Assert.True(s.Yeni);
                Assert.Equal("9.9.0", s.Son);
                Assert.Equal("1.0.0", s.Mevcut);
                Assert.Equal("https://indir.vericek.test/kur", s.Indirme);
            }
            // The opened address is expected in the file named by VERICEK_TARAYICI_KAYDI. Since it
            // appears later, the test polls for up to 5 s.
            Stub.PathEkle();
            string kayit = Path.Combine(Ev, "tarayici.txt");
            Environment.SetEnvironmentVariable("VERICEK_TARAYICI_KAYDI", kayit);
            Assert.True((bool)H("surumac")["surumAcildi"]);
            for (int i = 0; i < 50 && !File.Exists(kayit); i++) System.Threading.Thread.Sleep(100);
            Assert.Equal("https://vendor.example/Products/vericek", File.ReadAllText(kayit).Trim());
        }
    }
}
