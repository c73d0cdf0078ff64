/*
 * Starts a local SQL server process through Stub on an empty LOGO.db in a fresh temp folder. It
 * then fills the database with two firms, their periods, client cards and period invoices named in
 * the LG_fff_CLCARD and LG_fff_dd_INVOICE pattern. Test classes receive one instance as an xUnit
 * class fixture, so their tests share the data, and Dispose stops the server once the class is
 * done. Baglanti builds the connection object the add-in expects, Profil builds a data set over
 * SatisSql, and Calistir runs setup or cleanup SQL through the add-in's own connection string
 * builder.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using Newtonsoft.Json.Linq;

namespace VeriCek.Tests
{
    /// <summary>
    /// SQL Server stand-in'i Logo biçimli bir LOGO veritabanıyla başlatır: iki firma, dönemleri,
    /// cari kartları (LG_fff_CLCARD) ve dönem faturaları (LG_fff_dd_INVOICE). Tablolar stand-in
    /// üzerinden SqlClient ile kurulur.
    /// </summary>
    public sealed class LogoVeritabani : IDisposable
    {
        /// <summary>
        /// The same password serves the sa login and the Windows auth user file.
        /// </summary>
        public const string Sifre = "Gizli-1";
        private readonly Stub _sunucu;

        public LogoVeritabani()
        {
            var klasor = Path.Combine(Path.GetTempPath(), "vct-sql-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(klasor);
            // An empty LOGO.db file is created in the folder passed to the server.
            File.WriteAllBytes(Path.Combine(klasor, "LOGO.db"), new byte[0]);
            Environment.SetEnvironmentVariable("VERICEK_SQL_PASSWORD", Sifre);
            // Windows kimlik doğrulaması: bu kullanıcı, aynı kullanıcı dosyası hem SqlClient'a hem stand-in'e.
            File.WriteAllText(Path.Combine(klasor, "ntlm.txt"), "WORKGROUP:" + Environment.UserName + ":" + Sifre + "\n");
            Environment.SetEnvironmentVariable("NTLM_USER_FILE", Path.Combine(klasor, "ntlm.txt"));
            // The folder is quoted as one argument, so a temp path with spaces stays whole.
            _sunucu = new Stub("SqlServer/bin/Debug/net10.0/SqlServer.StandIn.dll", "\"" + klasor + "\"");
            // Firm 1 has two periods, of which only period 2 is active; firm 2 has one active
            // period. Invoice totals are 375.5 for firm 001, period 02, and 999 for firm 002,
            // period 01.
            Calistir(@"CREATE TABLE L_CAPIFIRM (NR int, NAME nvarchar(50));
                INSERT INTO L_CAPIFIRM VALUES (1, N'Merkez A.Ş.'), (2, N'Şube Ltd.');
                CREATE TABLE L_CAPIPERIOD (NR int, FIRMNR int, BEGDATE date, ENDDATE date, ACTIVE int);
                INSERT INTO L_CAPIPERIOD VALUES (1, 1, '2023-01-01', '2023-12-31', 0), (2, 1, '2024-01-01', '2024-12-31', 1), (1, 2, '2024-01-01', '2024-12-31', 1);
                CREATE TABLE LG_001_CLCARD (LOGICALREF int, CODE nvarchar(20), DEFINITION_ nvarchar(50), CITY nvarchar(20));
                INSERT INTO LG_001_CLCARD VALUES (1, 'C1', N'Ali', N'İzmir'), (2, 'C2', N'Veli', N'Bursa'), (3, 'C3', N'Ayşe', N'İzmir');
                CREATE TABLE LG_001_02_INVOICE (LOGICALREF int, FICHENO nvarchar(20), DATE_ date, CLIENTREF int, NETTOTAL float);
                INSERT INTO LG_001_02_INVOICE VALUES (1, 'F1', '2024-01-05', 1, 100), (2, 'F2', '2024-02-10', 1, 50),
                    (3, 'F3', '2024-02-01', 2, 200), (4, 'F4', '2024-03-15', 3, 25.5);
                CREATE TABLE LG_002_CLCARD (LOGICALREF int, CODE nvarchar(20), DEFINITION_ nvarchar(50), CITY nvarchar(20));
                INSERT INTO LG_002_CLCARD VALUES (1, 'D1', N'Deniz', N'Antalya');
                CREATE TABLE LG_002_01_INVOICE (LOGICALREF int, FICHENO nvarchar(20), DATE_ date, CLIENTREF int, NETTOTAL float);
                INSERT INTO LG_002_01_INVOICE VALUES (1, 'G1', '2024-04-01', 1, 999);");
        }

        /// <summary>
        /// Uses SqlClient's "host,port" form with the port of the server process started above.
        /// </summary>
        public string Sunucu => "127.0.0.1," + _sunucu.Port;

        /// <summary>Conn.cs'nin SQL kimlik doğrulamalı bağlantı nesnesi.</summary>
        public JObject Baglanti(string veritabani = "LOGO")
            => new JObject { ["sunucu"] = Sunucu, ["auth"] = "sql", ["kullanici"] = "sa", ["veritabani"] = veritabani };

        public void Calistir(string sql)
        {
            // Each call opens a new connection, with "_kurulum" passed as the second argument of
            // Conn.SqlClientCs.
            using (var cn = new SqlConnection(Conn.SqlClientCs(Baglanti(), "_kurulum", Sifre)))
            {
                cn.Open();
                using (var k = new SqlCommand(sql, cn)) k.ExecuteNonQuery();
            }
        }

        /// <summary>Cari bazında satış: firma 001 dönem 02 (ya da yer tutucularla bağlamlı).</summary>
        public const string SatisSql = "SELECT C.CODE AS KOD, C.DEFINITION_ AS AD, C.CITY AS SEHIR, I.DATE_ AS TARIH, I.NETTOTAL AS TUTAR "
            + "FROM LG_{F}_{D}_INVOICE I JOIN LG_{F}_CLCARD C ON C.LOGICALREF = I.CLIENTREF";

        /// <summary>Kaydedilecek veri seti: sql "001","02" ya da "{FIRMA}","{DONEM}" ile.</summary>
        public JObject Profil(string ad, string firma = "001", string donem = "02") => new JObject
        {
            ["ad"] = ad, ["baglanti"] = Baglanti(),
            ["kaynak"] = new JObject { ["tip"] = "select", ["sql"] = SatisSql.Replace("{F}", firma).Replace("{D}", donem) },
            ["kolonlar"] = JObject.Parse("{kod:'KOD',ad:'AD',boyutlar:['SEHIR'],olculer:[{kolon:'TUTAR',etiket:'Tutar',toplama:'SUM'}]}"),
            ["filtreler"] = JArray.Parse("[{tip:'tarihAralik',etiket:'Tarih',kolon:'TARIH'}]")
        };

        public void Dispose() => _sunucu.Dispose();
    }
}
