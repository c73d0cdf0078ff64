/*
 * Tests subscription delivery: the Runner executable under mono, report and dashboard output from
 * Dagitim.Uret, mail from Dagitim.Send and a local SMTP server, install and removal of the
 * scheduled task, and the pure schedule and period functions. The constructor runs before every
 * test. It saves a data set from the LogoVeritabani fixture's profile, a report on it and a
 * four-tile dashboard using that report, and keeps their ids. Simdi fixes "now", so next-run and
 * period results are deterministic.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json.Linq;

namespace VeriCek.Tests
{
    /// <summary>Abonelik gönderimi: Runner, zamanlanmış görev, SMTP; lisans kapısının arkasında Uret ve Send.</summary>
    public class DagitimTests : Ortam, IClassFixture<LogoVeritabani>
    {
        /// <summary>
        /// Simdi is a Wednesday at 09:00, with no time zone attached.
        /// </summary>
        private static readonly DateTime Simdi = new DateTime(2024, 3, 20, 9, 0, 0);
        private readonly LogoVeritabani _db;
        private readonly string _rapor, _pano;

        public DagitimTests(LogoVeritabani db)
        {
            _db = db;
            // The password is sent alongside the profile so that the saved data set can be queried
            // later.
            string ds = (string)H("save", new JObject { ["profil"] = db.Profil("Satış"), ["sifre"] = LogoVeritabani.Sifre }.ToString())["id"];
            _rapor = (string)H("savereport", "{rapor:{ad:'Cari Satış',veriSetiId:'" + ds + "'}}")["id"];
            // The dashboard's four tiles (kpi, grafik with n 5, tablo, pivot) all read the same
            // report. The output test reads the first three sheets of the dashboard workbook.
            _pano = (string)H("savepano", "{pano:{ad:'Yönetim',dosemeler:[{raporId:'" + _rapor + "',tip:'kpi',baslik:'Toplam'},{raporId:'" + _rapor + "',tip:'grafik',baslik:'Cariler',n:5},{raporId:'" + _rapor + "',tip:'tablo',baslik:'Faturalar'},{raporId:'" + _rapor + "',tip:'pivot',baslik:'Özet'}]}}")["id"];
        }

        private string Abonelik(string kind, string id, string donem = null)
            => (string)H("absave", new JObject { ["abonelik"] = JObject.Parse("{ad:'Haftalık " + kind + "',hedef:{kind:'" + kind + "',id:'" + id + "'},alicilar:['mudur@vericek.test'],zamanlama:{tip:'gunluk',saat:'08:00'}}") }.ToString().Replace("}}", donem == null ? "}}" : "},donem:'" + donem + "'}"))["id"];

        /// <summary>
        /// Opens the workbook read-only, picks the sheet by its position in workbook order, and
        /// returns each row's cells as their raw InnerText.
        /// </summary>
        private static string[][] Oku(string xlsx, int sayfa)
        {
            using (var doc = SpreadsheetDocument.Open(xlsx, false))
            {
                var wp = doc.WorkbookPart;
                var s = wp.Workbook.Sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().ElementAt(sayfa);
                var ws = ((WorksheetPart)wp.GetPartById(s.Id)).Worksheet;
                return ws.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>().Select(r => r.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>().Select(c => c.InnerText).ToArray()).ToArray();
            }
        }

        [Fact]
        public void Runner_ve_abrun_lisans_reddini_kaydeder()
        {
            string id = Abonelik("report", _rapor);
            // The license server refuses every request, so any run that needs a license fails.
            using (new Stub("lisans_sunucusu.py"))
            {
                Environment.SetEnvironmentVariable("VERICEK_LISANS_EXE", Path.Combine(Stub.Kok, "VeriCek.Lisans", "bin", "Debug", "net10.0", "VeriCek.Lisans"));
                Environment.SetEnvironmentVariable("VERICEK_LISANS_DIR", Yeni("lisans"));
                (int kod, string cikti) Runner(string a)
                {
                    // Runner.exe runs under mono. Stdout is read to the end before waiting, and is
                    // trimmed of a BOM, spaces and newlines so that it parses as a JSON array.
                    var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VeriCek.Runner.exe") + "\" " + a)
                        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                    using (var p = Process.Start(psi))
                    {
                        string o = p.StandardOutput.ReadToEnd().Trim('\uFEFF', ' ', '\n', '\r');
                        p.WaitForExit();
                        return (p.ExitCode, o);
                    }
                }
                // A run by id exits with 1 and one failed result. The subscription file still
                // records sonDurum "hata" and a sonCalisma time.
                var (k, o) = Runner("--run " + id);
                Assert.Equal(1, k);
                var sonuc = (JObject)JArray.Parse(o).Single();
                Assert.False((bool)sonuc["ok"]);
                Assert.Equal("Geçerli lisans bulunamadı. (VeriÇek Paneli › Lisans)", (string)sonuc["error"]);
                var ab = Dosya("abonelikler", id);
                Assert.Equal("hata", (string)ab["sonDurum"]);
                Assert.NotNull(ab["sonCalisma"]);
                // Running with no arguments exits with 2.
                Assert.Equal(2, Runner("").kod);
                // Straight after the run, sonCalisma is fresh, so nothing is due: the exit code is
                // 0 and the output is an empty array.
                Assert.Equal((0, "[]"), Runner("--due"));
                // sonCalisma is moved back two days, making this subscription due. The next --due
                // must list only this one, even after the dashboard subscription is added.
                ab["sonCalisma"] = DateTime.Now.AddDays(-2).ToString("o");
                File.WriteAllText(Path.Combine(Ev, "abonelikler", id + ".json"), ab.ToString());
                Abonelik("pano", _pano);
                (k, o) = Runner("--due");
                Assert.Equal(1, k);
                Assert.Equal(id, (string)JArray.Parse(o).Single()["id"]);

                // Lisans.Kapat sits in finally, so it runs even when the assertion fails, and
                // before the license server is disposed.
                try { Assert.False((bool)H("abrun", "{id:'" + id + "'}")["sonuc"]["ok"]); }
                finally { Lisans.Kapat(); }
            }
        }

        [Fact]
        public void Rapor_ve_pano_ciktisi_donemle_uretilir_ve_teslim_edilir()
        {
            // gecenay seen from Simdi is the previous month, a leap-year February ending on the
            // 29th. Exactly two rows fall inside it, and a row from outside the period is absent.
            var ab = JObject.Parse("{ad:'R',hedef:{kind:'report',id:'" + _rapor + "'},donem:'gecenay'}");
            var r = Dagitim.Uret(ab, Simdi, Yeni("cikti"));
            Assert.Equal(2, r.Satir);
            var satirlar = Oku(r.XlsxPath, 0);
            Assert.Contains(satirlar, s => s.Contains("F3") || s.Contains("Veli"));
            Assert.DoesNotContain(satirlar, s => s.Contains("Ayşe"));
            Assert.Contains("Dönem: 01.02.2024 – 29.02.2024", r.Html);

            // The dashboard has no period, and its title comes from the dashboard's name. Sheet 0
            // ends with the KPI label and its total, sheet 1 has the header row at index 1, and
            // sheet 2 has four rows beyond its first two.
            var p = Dagitim.Uret(JObject.Parse("{hedef:{kind:'pano',id:'" + _pano + "'}}"), Simdi, Yeni("cikti"));
            Assert.Equal("Yönetim", p.Baslik);
            Assert.Equal(new[] { "Toplam · Tutar", "375.5" }, Oku(p.XlsxPath, 0).Last());
            Assert.Equal(new[] { "AD", "Tutar" }, Oku(p.XlsxPath, 1)[1].Take(2));
            Assert.Equal(4, Oku(p.XlsxPath, 2).Length - 2);
            // The HTML is entity-encoded, so it is decoded before searching for the label with the
            // middle dot.
            Assert.Contains("Toplam · Tutar", System.Net.WebUtility.HtmlDecode(p.Html));

            // With pickupDir set, Send is expected to leave exactly one .eml file there, carrying
            // the To header and an attachment.
            string kutu = Yeni("pickup");
            Dagitim.Send(JObject.Parse("{gonderen:'rapor@vericek.test',pickupDir:'" + kutu + "'}"), new[] { "mudur@vericek.test" }, "Yönetim", p.Html, p.XlsxPath);
            var eml = File.ReadAllText(Directory.GetFiles(kutu, "*.eml").Single());
            Assert.Contains("To: mudur@vericek.test", eml);
            Assert.Contains("content-disposition: attachment", eml.ToLowerInvariant());
        }

        [Fact]
        public void Smtp_sinamasi_sunucuya_teslim_eder()
        {
            string kutu = Path.Combine(Yeni("smtp"), "kutu");
            // aiosmtpd's Mailbox handler stores each received message as a file under kutu/new.
            // The saved settings point at smtp.Port.
            using (var smtp = new Stub("/usr/bin/python3 -m aiosmtpd -n -c aiosmtpd.handlers.Mailbox \"" + kutu + "\" -l 127.0.0.1:{port}"))
            {
                H("smtpsave", "{smtp:{sunucu:'127.0.0.1',port:" + smtp.Port + ",ssl:false,gonderen:'rapor@vericek.test',gonderenAd:'VeriÇek'}}");
                var t = H("smtptest", "{to:'mudur@vericek.test'}");
                Assert.True((bool)t["ok"], (string)t["error"]);
                // Delivery completes in the background, so the test polls up to 5 s for the file.
                for (int i = 0; i < 50 && Directory.GetFiles(Path.Combine(kutu, "new")).Length == 0; i++) System.Threading.Thread.Sleep(100);
                var ileti = File.ReadAllText(Directory.GetFiles(Path.Combine(kutu, "new")).Single());
                Assert.Contains("mudur@vericek.test", ileti);
            }
            // Once the SMTP server has been disposed, the same test send fails.
            Assert.False((bool)H("smtptest", "{to:'x@vericek.test'}")["ok"]);
            // Sunucu ve pickup klasörü yoksa kodun kendi iletisi döner.
            H("smtpsave", "{smtp:{gonderen:'rapor@vericek.test'}}");
            // With only a sender saved, the error text is Turkish by default and English when lang
            // is en.
            Assert.Equal("SMTP sunucusu tanımlı değil.", (string)H("smtptest", "{to:'x@vericek.test'}")["error"]);
            Assert.Equal("SMTP server is not set.", (string)H("smtptest", "{to:'x@vericek.test',lang:'en'}")["error"]);
        }

        [Fact]
        public void Zamanlanmis_gorev_kurulur_ve_kaldirilir()
        {
            Stub.PathEkle();
            // The scheduled task is expected to appear as exactly one JSON file in this folder.
            Environment.SetEnvironmentVariable("VERICEK_SCHTASKS_DIR", Yeni("gorevler"));
            Assert.False((bool)H("ablist")["gorev"]["kurulu"]);
            var k = H("taskinstall");
            Assert.True((bool)k["ok"], (string)k["error"]);
            Assert.True((bool)k["kurulu"]);
            var g = JObject.Parse(File.ReadAllText(Directory.GetFiles(Environment.GetEnvironmentVariable("VERICEK_SCHTASKS_DIR")).Single()));
            // The task runs Runner.exe with --due, and mo is 15.
            Assert.EndsWith("VeriCek.Runner.exe\" --due", (string)g["tr"]);
            Assert.Equal("15", (string)g["mo"]);
            Assert.True((bool)H("ablist")["gorev"]["kurulu"]);
            Assert.False((bool)H("taskremove")["kurulu"]);
        }

        [Fact]
        public void Zamanlama_ve_donem_kurallari()
        {
            var haftalik = JObject.Parse("{tip:'haftalik',saat:'08:30',gunler:[1,5]}");
            // From Wednesday 09:00 with days 1 and 5 at 08:30, the next run is Friday 08:30 of the
            // same week.
            Assert.Equal(new DateTime(2024, 3, 22, 8, 30, 0), Dagitim.Sonraki(haftalik, Simdi));
            // Without saat the time defaults to 08:00. Today's 08:00 has passed, so the next run
            // is tomorrow at 08:00.
            Assert.Equal(new DateTime(2024, 3, 21, 8, 0, 0), Dagitim.Sonraki(JObject.Parse("{tip:'gunluk'}"), Simdi));
            // ayGunu 31 in a 30-day month is clamped to the 30th, at 07:00.
            Assert.Equal(new DateTime(2024, 4, 30, 7, 0, 0), Dagitim.Sonraki(JObject.Parse("{tip:'aylik',saat:'07:00',ayGunu:31}"), new DateTime(2024, 4, 5)));

            // Last run yesterday at 08:00 with now today at 09:00 means today's 08:00 was missed,
            // so it is due. A run at today's 08:00 is not due, and aktif false is never due.
            var ab = JObject.Parse("{zamanlama:{tip:'gunluk',saat:'08:00'},sonCalisma:'2024-03-19T08:00:00'}");
            Assert.True(Dagitim.Due(ab, Simdi));
            ab["sonCalisma"] = "2024-03-20T08:00:00";
            Assert.False(Dagitim.Due(ab, Simdi));
            ab["sonCalisma"] = "2024-03-19T08:00:00"; ab["aktif"] = false;
            Assert.False(Dagitim.Due(ab, Simdi));

            // gecenhafta is the previous Monday through Sunday, and gecenay crosses the year
            // boundary into December. son7 covers the seven days ending today, and an unknown name
            // gives null.
            Assert.Equal(Tuple.Create(new DateTime(2024, 3, 11), new DateTime(2024, 3, 17)), Dagitim.Donem("gecenhafta", Simdi));
            Assert.Equal(Tuple.Create(new DateTime(2023, 12, 1), new DateTime(2023, 12, 31)), Dagitim.Donem("gecenay", new DateTime(2024, 1, 10)));
            Assert.Equal(Tuple.Create(new DateTime(2024, 3, 14), new DateTime(2024, 3, 20)), Dagitim.Donem("son7", Simdi));
            Assert.Null(Dagitim.Donem("yok", Simdi));

            var profil = _db.Profil("x");
            // The existing TARIH condition is dropped and the KOD condition is kept. A new TARIH
            // condition, starting on the first day of the current month, is appended after it.
            var f = Dagitim.ApplyDonem(profil, JObject.Parse("{kosullar:[{kolon:'TARIH',tip:'tarih',t1:'2020-01-01'},{kolon:'KOD',tip:'in',degerler:['C1']}]}"), "buay", Simdi);
            Assert.Equal(new[] { "KOD", "TARIH" }, f["kosullar"].Select(k => (string)k["kolon"]));
            Assert.Equal("2024-03-01", (string)f["kosullar"][1]["t1"]);
            // With the profile's filtreler removed and no filter given, no date condition is added
            // and kosullar stays empty.
            profil.Remove("filtreler");
            Assert.Empty((JArray)Dagitim.ApplyDonem(profil, null, "buay", Simdi)["kosullar"]);
        }
    }
}
