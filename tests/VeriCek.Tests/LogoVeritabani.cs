using System;
using System.Data.SqlClient;
using System.IO;
using Newtonsoft.Json.Linq;

namespace VeriCek.Tests
{
    /// <summary>
    /// SQL Server stand-in'i Logo biçimli bir LOGO veritabanıyla başlatır: iki firma, dönemleri ve
    /// firma/dönem tabloları. Tablolar stand-in üzerinden SqlClient ile kurulur.
    /// </summary>
    public sealed class LogoVeritabani : IDisposable
    {
        public const string Sifre = "Gizli-1";
        private readonly Stub _sunucu;

        public LogoVeritabani()
        {
            var klasor = Path.Combine(Path.GetTempPath(), "vct-sql-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(klasor);
            File.WriteAllBytes(Path.Combine(klasor, "LOGO.db"), new byte[0]);
            Environment.SetEnvironmentVariable("VERICEK_SQL_PASSWORD", Sifre);
            _sunucu = new Stub("SqlServer/bin/Debug/net10.0/SqlServer.StandIn.dll", "\"" + klasor + "\"");
            Calistir(@"CREATE TABLE L_CAPIFIRM (NR int, NAME nvarchar(50));
                INSERT INTO L_CAPIFIRM VALUES (1, N'Merkez A.Ş.'), (2, N'Şube Ltd.');
                CREATE TABLE L_CAPIPERIOD (NR int, FIRMNR int, BEGDATE date, ENDDATE date, ACTIVE int);
                INSERT INTO L_CAPIPERIOD VALUES (1, 1, '2023-01-01', '2023-12-31', 0), (2, 1, '2024-01-01', '2024-12-31', 1), (1, 2, '2024-01-01', '2024-12-31', 1);
                CREATE TABLE LG_001_02_SATIS (KOD nvarchar(20), AD nvarchar(50), BOLGE nvarchar(20), TARIH date, TUTAR float, ADET int);
                INSERT INTO LG_001_02_SATIS VALUES ('C1', N'Ali', N'Ege', '2024-01-05', 100, 2), ('C1', N'Ali', N'Ege', '2024-02-10', 50, 1),
                    ('C2', N'Veli', N'Marmara', '2024-02-01', 200, 3), ('C3', N'Ayşe', N'Ege', '2024-03-15', 25.5, 1);
                CREATE TABLE LG_002_01_SATIS (KOD nvarchar(20), AD nvarchar(50), BOLGE nvarchar(20), TARIH date, TUTAR float, ADET int);
                INSERT INTO LG_002_01_SATIS VALUES ('D1', N'Deniz', N'Akdeniz', '2024-04-01', 999, 9);");
        }

        public string Sunucu => "127.0.0.1," + _sunucu.Port;

        /// <summary>Conn.cs'nin SQL kimlik doğrulamalı bağlantı nesnesi.</summary>
        public JObject Baglanti(string veritabani = "LOGO")
            => new JObject { ["sunucu"] = Sunucu, ["auth"] = "sql", ["kullanici"] = "sa", ["veritabani"] = veritabani };

        public void Calistir(string sql)
        {
            using (var cn = new SqlConnection(Conn.SqlClientCs(Baglanti(), "_kurulum", Sifre)))
            {
                cn.Open();
                using (var k = new SqlCommand(sql, cn)) k.ExecuteNonQuery();
            }
        }

        public void Dispose() => _sunucu.Dispose();
    }
}
