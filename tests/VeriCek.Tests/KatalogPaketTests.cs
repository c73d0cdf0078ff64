/*
 * Covers sharing through a catalog folder and through reusable packages. Data sets are saved
 * through Engine.Handle, then published, pulled back, turned into packages with firm and period
 * placeholders, exported, imported and removed. The VeriSeti helper saves a select-type profile
 * with Windows auth and returns its id, so no password is involved. Paketler.DisaAktar and
 * Paketler.IceAktar are called directly; the other steps use the pane's action names.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VeriCek.Tests
{
    /// <summary>Ortak katalog ve paket işleri.</summary>
    public class KatalogPaketTests : Ortam
    {
        /// <summary>
        /// The SQL is wrapped in double quotes because the rest of the JSON uses single quotes.
        /// </summary>
        private string VeriSeti(string ad, string sql)
            => (string)H("save", "{profil:{ad:'" + ad + "',baglanti:{sunucu:'127.0.0.1',auth:'windows'},kaynak:{tip:'select',sql:\"" + sql + "\"}}}")["id"];

        [Fact]
        public void Katalog_ayarla_yayinla_listele_al_kaldir()
        {
            string katalog = Yeni("katalog");
            // katayar takes the catalog folder; tanimli and yazilabilir report that the folder is
            // set and can be written to.
            var d = H("katayar", "{klasor:'" + katalog + "'}");
            Assert.True((bool)d["tanimli"]);
            Assert.True((bool)d["yazilabilir"]);

            string ds = VeriSeti("Stok", "SELECT * FROM LG_001_ITEMS");
            string rp = (string)H("savereport", "{rapor:{ad:'Stok Raporu',veriSetiId:'" + ds + "'}}")["id"];
            var y = H("katyayinla", "{kind:'report',id:'" + rp + "'}");
            Assert.True((bool)y["ok"]);
            // Publishing a report brings its data set along with it, hence two items.
            Assert.Equal(2, ((JArray)y["ogeler"]).Count);
            Assert.All(H("katlist")["items"], i => Assert.Equal("guncel", (string)i["durum"]));

            // Yerel değişiklik, katalogdan alırken üzerine yazma onayı ister.
            var prof = Dosya("profiller", ds); prof["ad"] = "Stok (yerel)";
            // Writing the edited profile back makes the local copy differ from the published one.
            File.WriteAllText(Path.Combine(Ev, "profiller", ds + ".json"), prof.ToString());
            var al = H("katal", "{kind:'report',id:'" + rp + "'}");
            Assert.True((bool)al["needOverwrite"]);
            Assert.True((bool)H("katal", "{kind:'report',id:'" + rp + "',overwrite:true}")["ok"]);
            // After the forced pull, the local name is back to the catalog's "Stok".
            Assert.Equal("Stok", (string)Dosya("profiller", ds)["ad"]);

            var k = H("katkaldir", "{kind:'report',id:'" + rp + "'}");
            Assert.DoesNotContain(k["items"], i => (string)i["id"] == rp);
            // Removal moves the report file into the catalog's own _trash folder, not the user's.
            Assert.True(File.Exists(Path.Combine(katalog, "raporlar", "_trash", rp + ".json")));
        }

        [Fact]
        public void Paket_coz_kaydet_disaAktar_iceAktar_sil()
        {
            string ds = VeriSeti("Satış (001/01)", "SELECT * FROM LG_001_01_INVOICE");
            // pkcoz inspects the chosen data sets: the table name LG_001_01_INVOICE yields firm
            // 001, and logoParam comes back true for this firm-and-period table.
            var c = H("pkcoz", "{veriSetleri:['" + ds + "']}");
            Assert.Equal("001", (string)c["firmalar"].Single());
            Assert.True((bool)c["logoParam"]);

            Assert.Equal("Paket adı gerekli.", (string)H("pkkaydet", "{veriSetleri:['" + ds + "']}")["error"]);
            var k = H("pkkaydet", "{ad:'Satış Paketi',veriSetleri:['" + ds + "']}");
            Assert.True((bool)k["ok"]);
            string id = (string)k["id"];
            var paket = Dosya("paketler", id);
            // Saving the package replaces the fixed 001 and 01 in the table name with {FIRMA} and
            // {DONEM}; the name loses its "(001/01)" suffix and becomes "Satış".
            Assert.Contains("LG_{FIRMA}_{DONEM}_INVOICE", (string)paket["veriSetleri"][0]["kaynak"]["sql"]);
            Assert.Equal("Satış", (string)paket["veriSetleri"][0]["ad"]);
            // tpllist marks packages the user saved with kullanici set to true.
            Assert.Contains(H("tpllist")["items"], t => (string)t["id"] == id && (bool)t["kullanici"]);

            string dosya = Path.Combine(Yeni("dis"), "paket.json");
            Paketler.DisaAktar(id, dosya);
            // The exported file carries no kullanici field.
            Assert.Null(JObject.Parse(File.ReadAllText(dosya))["kullanici"]);
            // The package is still installed under the same id, so import first asks for overwrite
            // and succeeds only once overwrite is granted.
            Assert.True((bool)Paketler.IceAktar(dosya, false)["needOverwrite"]);
            Assert.True((bool)Paketler.IceAktar(dosya, true)["ok"]);

            Assert.True((bool)H("pksil", "{id:'" + id + "'}")["ok"]);
            Assert.DoesNotContain(H("tpllist")["items"], t => (string)t["id"] == id);
        }

        [Fact]
        public void Kurulu_paket_baglamla_kaldir_geriAl()
        {
            // A template with id 'satis' in the template folder gives the installed profile below
            // a name to report.
            File.WriteAllText(Path.Combine(Sablonlar, "satis.json"), "{id:'satis',ad:'Satış Şablonu',veriSetleri:[]}");
            string ds = VeriSeti("Fatura (001/01)", "SELECT * FROM LG_001_01_INVOICE");
            var prof = Dosya("profiller", ds);
            // Marking the profile with the template id and fixed FIRMA/DONEM values makes it count
            // as an installed copy of that template.
            prof["sablon"] = JObject.Parse("{id:'satis',parametreler:{FIRMA:'001',DONEM:'01'}}");
            File.WriteAllText(Path.Combine(Ev, "profiller", ds + ".json"), prof.ToString());

            var kurulu = (JObject)H("tpllist")["kurulu"].Single();
            Assert.Equal("Satış Şablonu", (string)kurulu["ad"]);
            // donusebilir is true, so pkbaglamla may turn the fixed copy into a placeholder one.
            Assert.True((bool)kurulu["donusebilir"]);
            string anahtar = (string)kurulu["anahtar"];

            var b = H("pkbaglamla", "{anahtar:'" + anahtar + "'}");
            Assert.True((bool)b["ok"]);
            var yeni = Dosya("profiller", ds);
            // Conversion rewrites 001 and 01 into placeholders, strips "(001/01)" from the name
            // and keeps the firm under kaynak.logo.firma.
            Assert.Equal("SELECT * FROM LG_{FIRMA}_{DONEM}_INVOICE", (string)yeni["kaynak"]["sql"]);
            Assert.Equal("Fatura", (string)yeni["ad"]);
            Assert.Equal("001", (string)yeni["kaynak"]["logo"]["firma"]);

            // After conversion the key is read again from the list rather than reusing the earlier
            // value.
            anahtar = (string)H("tpllist")["kurulu"].Single()["anahtar"];
            var sil = H("pkkaldir", "{anahtar:'" + anahtar + "'}");
            Assert.Empty((JArray)H("list")["veriSetleri"]);
            // pkgerial receives exactly the silinen value that pkkaldir returned, and that is
            // enough to bring the data set back.
            H("pkgerial", new JObject { ["silinen"] = sil["silinen"] }.ToString());
            Assert.Single((JArray)H("list")["veriSetleri"]);
        }
    }
}
