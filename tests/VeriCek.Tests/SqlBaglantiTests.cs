using Newtonsoft.Json.Linq;

namespace VeriCek.Tests
{
    /// <summary>Bölmenin bağlantı sınaması ve veritabanı listesi, SQL Server stand-in'ine karşı.</summary>
    public class SqlBaglantiTests : Ortam, IClassFixture<LogoVeritabani>
    {
        private readonly LogoVeritabani _db;
        public SqlBaglantiTests(LogoVeritabani db) { _db = db; }

        private JObject Mesaj(JObject baglanti, string sifre) => new JObject { ["baglanti"] = baglanti, ["sifre"] = sifre };

        [Fact]
        public void Veritabani_listesi_ve_baglanti_sinamasi()
        {
            var l = H("dblist", Mesaj(_db.Baglanti(null), LogoVeritabani.Sifre).ToString());
            Assert.True((bool)l["ok"], (string)l["error"]);
            Assert.Equal(new JArray("LOGO"), l["databases"]);
            Assert.True((bool)H("contest", Mesaj(_db.Baglanti(), LogoVeritabani.Sifre).ToString())["ok"]);

            var yanlis = H("contest", Mesaj(_db.Baglanti(), "yanlis").ToString());
            Assert.False((bool)yanlis["ok"]);
            Assert.Contains("Login failed for user 'sa'", (string)yanlis["error"]);
            Assert.Contains("Cannot open database \"YOK\"", (string)H("contest", Mesaj(_db.Baglanti("YOK"), LogoVeritabani.Sifre).ToString())["error"]);
        }

        [Fact]
        public void Sunucu_sinamasi_Windows_kimlik_dogrulamasiyla()
        {
            var t = H("sqltest", new JObject { ["server"] = _db.Sunucu }.ToString());
            Assert.True((bool)t["ok"], (string)t["error"]);
            Assert.Equal(new JArray("LOGO"), t["databases"]);
        }
    }
}
