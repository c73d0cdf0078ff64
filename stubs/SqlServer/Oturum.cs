// Part of the SQL Server stand-in: one client connection (packets, login, batches, RPC, results).
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServer.StandIn;

public sealed record Ayarlar(string Klasor, string Kullanici, string Sifre, X509Certificate2 Sertifika);

/// <summary>An error that goes back to the client as an ERROR token.</summary>
public sealed class SunucuHatasi(int numara, byte sinif, string mesaj) : Exception(mesaj)
{
    public int Numara { get; } = numara;
    public byte Sinif { get; } = sinif;
}

public sealed class Oturum(TcpClient istemci, Ayarlar ayar)
{
    private Stream _ag = istemci.GetStream();
    private int _paketBoyu = 4096;
    private SqliteConnection? _db;
    private string _dbAdi = "master";
    private bool _yalnizSema;

    public async Task Calistir()
    {
        using (istemci)
        {
            try
            {
                while (await PaketOku() is { } istek)
                {
                    var (tur, veri) = istek;
                    switch (tur)
                    {
                        case 0x12:
                            // A client that sends ENCRYPT_OFF (0x00) is answered "not supported"
                            // here, so its LOGIN7 packet travels in clear, whereas SQL Server
                            // would encrypt just that login packet.
                            bool tls = Sifreleme(veri) is 0x01 or 0x03;
                            await Gonder(0x04, OnGiris(tls));
                            if (tls) await TlsKur();
                            break;
                        case 0x10: await Gonder(0x04, await Giris(veri)); break;
                        case 0x01: await Gonder(0x04, Calistir(Toplu(veri), null)); break;
                        case 0x03: await Gonder(0x04, Rpc(veri)); break;
                        case 0x06: { var y = new Yazici(); y.Done(0x0020, 0, 0xFD); await Gonder(0x04, y.Bayt()); break; }
                    }
                }
            }
            catch (Exception h) when (h is IOException or SocketException) { }
            finally { _db?.Dispose(); }
        }
    }

    // ---------------- packets ----------------

    private async Task<(byte, byte[])?> PaketOku()
    {
        var ms = new MemoryStream();
        byte tur = 0;
        while (true)
        {
            var baslik = new byte[8];
            if (!await Tam(baslik)) return null;
            tur = baslik[0];
            var govde = new byte[((baslik[2] << 8) | baslik[3]) - 8];
            if (!await Tam(govde)) return null;
            ms.Write(govde);
            if ((baslik[1] & 0x01) != 0) return (tur, ms.ToArray());
        }
    }

    private async Task<bool> Tam(byte[] b)
    {
        int n = 0;
        while (n < b.Length)
        {
            int k = await _ag.ReadAsync(b.AsMemory(n));
            if (k == 0) return false;
            n += k;
        }
        return true;
    }

    private async Task Gonder(byte tur, byte[] veri)
    {
        int parca = _paketBoyu - 8, no = 1;
        for (int i = 0; i == 0 || i < veri.Length; i += parca)
        {
            int n = Math.Min(parca, veri.Length - i);
            var p = new byte[n + 8];
            p[0] = tur; p[1] = (byte)(i + n >= veri.Length ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[6] = (byte)no++;
            Array.Copy(veri, i, p, 8, n);
            await _ag.WriteAsync(p);
        }
    }

    /// <summary>TLS with the stand-in's own certificate: the handshake travels inside PRELOGIN
    /// packets, then every packet goes through the TLS stream.</summary>
    private async Task TlsKur()
    {
        var sarmal = new OnGirisSarmali(_ag);
        var tls = new SslStream(sarmal);
        await tls.AuthenticateAsServerAsync(ayar.Sertifika);
        sarmal.Bitti = true;
        _ag = tls;
    }

    // ---------------- login ----------------

    /// <summary>The client's ENCRYPTION option of PRELOGIN (0x02, not supported, when absent).</summary>
    private static byte Sifreleme(byte[] v)
    {
        for (int i = 0; i + 4 < v.Length && v[i] != 0xFF; i += 5)
            if (v[i] == 0x01) return v[(v[i + 1] << 8) | v[i + 2]];
        return 0x02;
    }

    /// <summary>PRELOGIN answer: version, encryption on when the client asks for it (else not
    /// supported), no MARS.</summary>
    private static byte[] OnGiris(bool tls)
    {
        byte[][] secenek = [[16, 0, 0x07, 0xD0, 0, 0], [(byte)(tls ? 0x01 : 0x02)], [0x00], [], [0x00]];
        var y = new MemoryStream();
        int ofs = secenek.Length * 5 + 1;
        for (int i = 0; i < secenek.Length; i++)
        {
            y.Write([(byte)i, (byte)(ofs >> 8), (byte)ofs, 0, (byte)secenek[i].Length]);
            ofs += secenek[i].Length;
        }
        y.WriteByte(0xFF);
        foreach (var s in secenek) y.Write(s);
        return y.ToArray();
    }

    private async Task<byte[]> Giris(byte[] v)
    {
        string Alan(int i) => Encoding.Unicode.GetString(v, BitConverter.ToUInt16(v, 36 + i * 4), BitConverter.ToUInt16(v, 38 + i * 4) * 2);
        _paketBoyu = Math.Clamp(BitConverter.ToInt32(v, 8), 512, 32767);
        var y = new Yazici();
        try
        {
            bool windows = (v[25] & 0x80) != 0;
            if (windows) await WindowsGirisi(v[BitConverter.ToUInt16(v, 78)..][..BitConverter.ToUInt16(v, 80)]);
            var sifreBayt = v.AsSpan(BitConverter.ToUInt16(v, 44), BitConverter.ToUInt16(v, 46) * 2).ToArray();
            for (int i = 0; i < sifreBayt.Length; i++) { var b = (byte)(sifreBayt[i] ^ 0xA5); sifreBayt[i] = (byte)((b << 4) | (b >> 4)); }
            string kullanici = Alan(1), sifre = Encoding.Unicode.GetString(sifreBayt), db = Alan(8);
            // Windows logins pass as soon as the NTLM handshake completes, with no check that the
            // account holds a server login, unlike SQL Server.
            if (!windows && (kullanici != ayar.Kullanici || sifre != ayar.Sifre))
                throw new SunucuHatasi(18456, 14, $"Login failed for user '{kullanici}'.");
            VeritabaniAc(db.Length == 0 ? "master" : db);
            y.EnvChange(1, _dbAdi, "master");
            y.Collation();
            y.EnvChange(4, _paketBoyu.ToString(CultureInfo.InvariantCulture), "4096");
            y.LoginAck();
            y.Done(0, 0, 0xFD);
        }
        catch (SunucuHatasi h)
        {
            y.Hata(h.Numara, h.Sinif, h.Message);
            y.Done(0x0002, 0, 0xFD);
        }
        return y.Bayt();
    }

    /// <summary>Windows authentication: the client's SSPI blobs are answered through GSSAPI (NTLM by
    /// gss-ntlmssp, users from NTLM_USER_FILE) until the handshake completes or fails.</summary>
    private async Task WindowsGirisi(byte[] blob)
    {
        using var ntlm = new NegotiateAuthentication(new NegotiateAuthenticationServerOptions());
        while (ntlm.GetOutgoingBlob(blob, out var durum) is var yanit && durum != NegotiateAuthenticationStatusCode.Completed)
        {
            if (durum != NegotiateAuthenticationStatusCode.ContinueNeeded || yanit is null)
                throw new SunucuHatasi(18452, 14, "Login failed. The login is from an untrusted domain and cannot be used with Windows authentication.");
            var y = new Yazici();
            y.Sspi(yanit);
            await Gonder(0x04, y.Bayt());
            blob = await PaketOku() is (0x11, var sonraki) ? sonraki : [];
        }
    }

    private void VeritabaniAc(string ad)
    {
        string? dosya = null;
        if (!ad.Equals("master", StringComparison.OrdinalIgnoreCase))
        {
            dosya = Directory.EnumerateFiles(ayar.Klasor, "*.db")
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(ad, StringComparison.OrdinalIgnoreCase))
                ?? throw new SunucuHatasi(4060, 11, $"Cannot open database \"{ad}\" requested by the login. The login failed.");
        }
        // Here "master" is an empty in-memory SQLite database, without the system catalog that SQL
        // Server keeps in master.
        _db = new SqliteConnection(dosya is null ? "Data Source=:memory:" : new SqliteConnectionStringBuilder { DataSource = dosya }.ToString());
        _db.Open();
        Ceviri.Kur(_db);
        _dbAdi = dosya is null ? "master" : Path.GetFileNameWithoutExtension(dosya);
    }

    // ---------------- requests ----------------

    private static int BasliklariAtla(byte[] v) => v.Length >= 4 && BitConverter.ToInt32(v, 0) is var n && n >= 4 && n <= v.Length ? n : 0;

    private static string Toplu(byte[] v)
    {
        int i = BasliklariAtla(v);
        return Encoding.Unicode.GetString(v, i, v.Length - i);
    }

    private byte[] Rpc(byte[] v)
    {
        var o = new Okuyucu(v, BasliklariAtla(v));
        int adBoyu = o.U16();
        string ad = adBoyu == 0xFFFF ? (o.U16() == 10 ? "sp_executesql" : "?") : o.Metin(adBoyu);
        o.U16();
        // Only sp_executesql is run. Any other procedure name gets error 2812 here, even one that
        // SQL Server would find and execute.
        if (!ad.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var y = new Yazici();
            y.Hata(2812, 16, $"Could not find stored procedure '{ad}'.");
            y.Done(0x0002, 0, 0xFE);
            return y.Bayt();
        }
        string sql = "";
        var parametreler = new List<(string, object?)>();
        for (int i = 0; !o.Son; i++)
        {
            var (pAd, deger) = o.Parametre();
            if (i == 0) sql = deger as string ?? "";
            else if (i > 1) parametreler.Add((pAd, deger));
        }
        return Calistir(sql, parametreler);
    }

    /// <summary>Runs a batch; each statement's rows go back as a result set.</summary>
    private byte[] Calistir(string sql, List<(string Ad, object? Deger)>? parametreler)
    {
        bool rpc = parametreler is not null;
        var y = new Yazici();
        try
        {
            if (Environment.GetEnvironmentVariable("VERICEK_SQL_LOG") == "1") Console.WriteLine(sql + string.Concat((parametreler ?? []).Select(p => " " + p.Ad + "=" + p.Deger)));
            var ifadeler = Ceviri.Bol(sql);
            for (int i = 0; i < ifadeler.Count; i++)
            {
                ushort devam = (ushort)(rpc || i < ifadeler.Count - 1 ? 0x0001 : 0);
                var ifade = ifadeler[i];
                if (Ceviri.Set(ifade) is { } set)
                {
                    // Of all SET statements only FMTONLY has an effect. Others, such as NOCOUNT,
                    // just get a DONE and change nothing, while SQL Server applies them.
                    if (set.Ad.Equals("FMTONLY", StringComparison.OrdinalIgnoreCase)) _yalnizSema = set.Acik;
                    y.Done(devam, 0, rpc ? (byte)0xFF : (byte)0xFD);
                    continue;
                }
                using var komut = _db!.CreateCommand();
                komut.CommandText = Ceviri.Cevir(ifade, ayar.Klasor, _db);
                foreach (var (ad, deger) in parametreler ?? [])
                    if (komut.CommandText.Contains(ad, StringComparison.OrdinalIgnoreCase))
                        komut.Parameters.AddWithValue(ad, Ceviri.Deger(deger));
                using var okuyucu = komut.ExecuteReader();
                long adet = okuyucu.FieldCount > 0 ? Sonuc.Yaz(y, okuyucu, _yalnizSema) : okuyucu.RecordsAffected;
                y.Done((ushort)(devam | 0x0010), (ulong)Math.Max(0, adet), rpc ? (byte)0xFF : (byte)0xFD);
            }
            if (ifadeler.Count == 0 && !rpc) y.Done(0, 0, 0xFD);
        }
        catch (Exception h) when (h is SqliteException or SunucuHatasi or FormatException or InvalidOperationException)
        {
            // SQLite and parsing errors go back as number 50000 with class 16 and the library's
            // message, not the native error numbers that SQL Server sends.
            y.Hata(h is SunucuHatasi s ? s.Numara : 50000, h is SunucuHatasi s2 ? s2.Sinif : (byte)16, h.Message);
            y.Done(0x0002, 0, rpc ? (byte)0xFE : (byte)0xFD);
            return y.Bayt();
        }
        if (rpc)
        {
            y.ReturnStatus(0);
            y.Done(0, 0, 0xFE);
        }
        return y.Bayt();
    }
}

/// <summary>Carries the TLS handshake records in TDS PRELOGIN packets; after it, passes bytes straight on.</summary>
sealed class OnGirisSarmali(Stream ag) : Stream
{
    public bool Bitti;
    private byte[] _paket = [];
    private int _i;

    public override async ValueTask<int> ReadAsync(Memory<byte> b, CancellationToken ct = default)
    {
        if (Bitti) return await ag.ReadAsync(b, ct);
        if (_i == _paket.Length)
        {
            var baslik = new byte[8];
            await ag.ReadExactlyAsync(baslik, ct);
            _paket = new byte[((baslik[2] << 8) | baslik[3]) - 8];
            await ag.ReadExactlyAsync(_paket, ct);
            _i = 0;
        }
        int n = Math.Min(b.Length, _paket.Length - _i);
        _paket.AsMemory(_i, n).CopyTo(b);
        _i += n;
        return n;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> b, CancellationToken ct = default)
    {
        if (Bitti) { await ag.WriteAsync(b, ct); return; }
        var p = new byte[b.Length + 8];
        p[0] = 0x12; p[1] = 1; p[2] = (byte)(p.Length >> 8); p[3] = (byte)p.Length; p[6] = 1;
        b.CopyTo(p.AsMemory(8));
        await ag.WriteAsync(p, ct);
    }

    public override int Read(byte[] b, int o, int n) => ReadAsync(b.AsMemory(o, n)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] b, int o, int n) => WriteAsync(b.AsMemory(o, n)).AsTask().GetAwaiter().GetResult();
    public override Task FlushAsync(CancellationToken ct) => ag.FlushAsync(ct);
    public override void Flush() => ag.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
    public override void SetLength(long n) => throw new NotSupportedException();
}
