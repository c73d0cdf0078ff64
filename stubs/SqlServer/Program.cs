// Stand-in for SQL Server (not SQL Server): listens on 127.0.0.1 and speaks enough of TDS 7.4 for
// Mono's System.Data.SqlClient (PRELOGIN, TLS with a self-signed certificate made at start when the
// client asks for encryption, LOGIN7 with SQL authentication or with Windows authentication checked
// against the users of NTLM_USER_FILE through GSSAPI's NTLM mechanism (gss-ntlmssp), SQL batches,
// RPC sp_executesql, attention). Each NAME.db SQLite file in the data folder is the
// database NAME; the T-SQL the add-in sends is rewritten where SQLite lacks it (Ceviri.cs) and run
// through Microsoft.Data.Sqlite.
// Usage: SqlServer.StandIn PORT [DATA_FOLDER]; settings VERICEK_SQL_PORT, VERICEK_SQL_DATA,
// VERICEK_SQL_USER (default sa), VERICEK_SQL_PASSWORD (required).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SqlServer.StandIn;

int port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("VERICEK_SQL_PORT") ?? "14333");
var ayar = new Ayarlar(
    Path.GetFullPath(args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("VERICEK_SQL_DATA") ?? "."),
    Environment.GetEnvironmentVariable("VERICEK_SQL_USER") ?? "sa",
    Environment.GetEnvironmentVariable("VERICEK_SQL_PASSWORD") ?? throw new InvalidOperationException("VERICEK_SQL_PASSWORD is not set"),
    Sertifika());
var dinleyici = new TcpListener(IPAddress.Loopback, port);
dinleyici.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, databases in {ayar.Klasor}");
while (true)
{
    var istemci = await dinleyici.AcceptTcpClientAsync();
    _ = Task.Run(() => new Oturum(istemci, ayar).Calistir());
}

// A self-signed certificate for this run; the add-in trusts the server certificate (TrustServerCertificate).
static X509Certificate2 Sertifika()
{
    using var rsa = RSA.Create(2048);
    var istek = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    using var c = istek.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pkcs12), null);
}
