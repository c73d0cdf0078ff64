/*
 * Checks the pane's connection actions against the fixture server: listing databases and testing a
 * connection with SQL login, testing the server with Windows auth, and confirming that traffic is
 * encrypted. The last test puts a relay on a loopback port between client and server. The relay
 * records every byte in both directions, and the test asserts that the text of the listing query
 * never appears in clear form.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VeriCek.Tests
{
    /// <summary>Bölmenin bağlantı sınaması ve veritabanı listesi, SQL Server stand-in'ine karşı.</summary>
    public class SqlBaglantiTests : Ortam, IClassFixture<LogoVeritabani>
    {
        private readonly LogoVeritabani _db;
        public SqlBaglantiTests(LogoVeritabani db) { _db = db; }

        /// <summary>
        /// Builds the message the pane sends: the connection object with the password kept beside
        /// it.
        /// </summary>
        private JObject Mesaj(JObject baglanti, string sifre) => new JObject { ["baglanti"] = baglanti, ["sifre"] = sifre };

        [Fact]
        public void Veritabani_listesi_ve_baglanti_sinamasi()
        {
            // A null database asks for the server's database list instead of opening a database.
            var l = H("dblist", Mesaj(_db.Baglanti(null), LogoVeritabani.Sifre).ToString());
            // The error text becomes the failure message if the listing is not ok.
            Assert.True((bool)l["ok"], (string)l["error"]);
            Assert.Equal(new JArray("LOGO"), l["databases"]);
            Assert.True((bool)H("contest", Mesaj(_db.Baglanti(), LogoVeritabani.Sifre).ToString())["ok"]);

            var yanlis = H("contest", Mesaj(_db.Baglanti(), "yanlis").ToString());
            Assert.False((bool)yanlis["ok"]);
            Assert.Contains("Login failed for user 'sa'", (string)yanlis["error"]);
            // A database that does not exist brings back the server's open error.
            Assert.Contains("Cannot open database \"YOK\"", (string)H("contest", Mesaj(_db.Baglanti("YOK"), LogoVeritabani.Sifre).ToString())["error"]);
        }

        [Fact]
        public void Sunucu_sinamasi_Windows_kimlik_dogrulamasiyla()
        {
            // No login fields are sent, matching the Windows auth case named by the test.
            var t = H("sqltest", new JObject { ["server"] = _db.Sunucu }.ToString());
            Assert.True((bool)t["ok"], (string)t["error"]);
            Assert.Equal(new JArray("LOGO"), t["databases"]);
        }

        [Fact]
        public void Baglanti_trafigi_sifreli()
        {
            // Aradaki bir aktarıcı hattan geçeni kaydeder: sorgu metni açıkta görünmemeli.
            var dinleyici = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the OS pick a free port, which is read back below from LocalEndpoint.
            dinleyici.Start();
            var kayit = new MemoryStream();
            Task.Run(() =>
            {
                // Accepts a single client, then connects to the server's port taken from the
                // "host,port" string.
                var istemci = dinleyici.AcceptTcpClient().GetStream();
                var sunucu = new TcpClient("127.0.0.1", int.Parse(_db.Sunucu.Split(',')[1])).GetStream();
                // Two pumps run, one per direction, and both record into kayit; WaitAny returns
                // once either side ends.
                Task.WaitAny(Aktar(istemci, sunucu, kayit), Aktar(sunucu, istemci, kayit));
            });
            var b = _db.Baglanti(null);
            b["sunucu"] = "127.0.0.1," + ((IPEndPoint)dinleyici.LocalEndpoint).Port;
            var l = H("dblist", Mesaj(b, LogoVeritabani.Sifre).ToString());
            Assert.True((bool)l["ok"], (string)l["error"]);
            // Both sides are dash-separated hex strings with a dash every third character, so a
            // match can only start on a byte boundary. Encoding.Unicode gives the UTF-16 bytes the
            // query text would have in clear form. The lock stops the pumps from writing while the
            // buffer is copied.
            lock (kayit) Assert.DoesNotContain(BitConverter.ToString(Encoding.Unicode.GetBytes("sys.databases")), BitConverter.ToString(kayit.ToArray()));
        }

        private static Task Aktar(Stream kaynak, Stream hedef, MemoryStream kayit) => Task.Run(() =>
        {
            var t = new byte[8192];
            // Reads up to 8192 bytes at a time; each chunk is recorded under the lock before it is
            // forwarded, and the loop ends when Read returns 0 at the end of the stream.
            for (int n; (n = kaynak.Read(t, 0, t.Length)) > 0; hedef.Write(t, 0, n)) lock (kayit) kayit.Write(t, 0, n);
        });
    }
}
