/*
 * Exercises the file store through the same Engine.Handle actions the pane sends, with an empty
 * home folder from Ortam for each test and no database. One test follows a data set from save
 * through list, load and delete into the trash folder, then back with restore. The other checks
 * that report and dashboard saves reject a missing name or a link to an id that does not exist,
 * and fill in defaults for what they accept.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VeriCek.Tests
{
    /// <summary>Veri seti, rapor ve pano deposu işleri (veritabanı gerekmez).</summary>
    public class DepoTests : Ortam
    {
        /// <summary>
        /// Relaxed JSON with single quotes, which JObject.Parse accepts; the password travels
        /// beside the profile rather than inside it, so the test can check where it is stored.
        /// </summary>
        private const string Profil = "{profil:{ad:'Satış Özeti',baglanti:{sunucu:'127.0.0.1',auth:'sql',kullanici:'sa',veritabani:'LOGO'}," +
            "kaynak:{tip:'view',ad:'SATIS'},kolonlar:{kod:'KOD',ad:'AD'}},sifre:'Gizli-1'}";

        [Fact]
        public void Kaydet_sifreyi_dosyaya_yazmaz_listele_yukle_sil_geriAl()
        {
            var s = H("save", Profil);
            Assert.True((bool)s["saved"]);
            string id = (string)s["id"];
            // The expected id shows the name turned into a lowercase ASCII slug: "Satış Özeti"
            // becomes "satis-ozeti".
            Assert.Equal("satis-ozeti", id);
            var dosya = File.ReadAllText(Path.Combine(Ev, "profiller", id + ".json"));
            // The password must not reach the profile file, yet Cred.Read still returns it under
            // the same id.
            Assert.DoesNotContain("Gizli-1", dosya);
            Assert.Equal("Gizli-1", Cred.Read(id));

            Assert.Equal("Satış Özeti", (string)H("list")["veriSetleri"][0]["ad"]);
            Assert.Equal("SATIS", (string)H("load", "{kind:'profiller',id:'" + id + "'}")["data"]["kaynak"]["ad"]);

            // Delete moves the file under profiller/_trash instead of erasing it, which is what
            // lets restore bring the entry back.
            Assert.True((bool)H("del", "{sub:'profiller',id:'" + id + "'}")["ok"]);
            Assert.Empty((JArray)H("list")["veriSetleri"]);
            Assert.True(File.Exists(Path.Combine(Ev, "profiller", "_trash", id + ".json")));
            H("restore", "{sub:'profiller',id:'" + id + "'}");
            Assert.Single((JArray)H("list")["veriSetleri"]);
        }

        [Fact]
        public void Rapor_ve_pano_kaydi_gecersiz_bagi_reddeder()
        {
            string ds = (string)H("save", Profil)["id"];
            Assert.Equal("rapor adı gerekli", (string)H("savereport", "{rapor:{veriSetiId:'" + ds + "'}}")["error"]);
            Assert.StartsWith("geçersiz veri seti", (string)H("savereport", "{rapor:{ad:'R',veriSetiId:'yok'}}")["error"]);
            // An unknown type 'garip' is still saved; the stored file shows it replaced by
            // 'tablo', and an empty condition list is added.
            var r = H("savereport", "{rapor:{ad:'Aylık',veriSetiId:'" + ds + "',tip:'garip'}}");
            Assert.True((bool)r["savedReport"]);
            var rapor = Dosya("raporlar", (string)r["id"]);
            Assert.Equal("tablo", (string)rapor["tip"]);
            Assert.Empty((JArray)rapor["filtre"]["kosullar"]);

            Assert.Equal("en az bir döşeme ekleyin", (string)H("savepano", "{pano:{ad:'P',dosemeler:[]}}")["error"]);
            Assert.StartsWith("döşeme geçersiz rapora bağlı", (string)H("savepano", "{pano:{ad:'P',dosemeler:[{raporId:'yok'}]}}")["error"]);
            var p = H("savepano", "{pano:{ad:'Yönetim',dosemeler:[{raporId:'" + r["id"] + "',tip:'kpi'}]}}");
            Assert.True((bool)p["savedPano"]);
            // adet counts the tiles of the saved dashboard, one here.
            Assert.Equal(1, (int)H("list")["panolar"].Single()["adet"]);
        }
    }
}
