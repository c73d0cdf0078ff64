// Part of the SQL Server stand-in: TDS token writing, RPC parameter reading and result sets.
using System.Globalization;
using System.Numerics;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServer.StandIn;

/// <summary>Writes TDS tokens (little-endian) into one response.</summary>
public sealed class Yazici
{
    private readonly MemoryStream _m = new();
    private static readonly byte[] Harmanlama = [0x09, 0x04, 0xD0, 0x00, 0x00];

    public byte[] Bayt() => _m.ToArray();
    public void B(byte b) => _m.WriteByte(b);
    public void U16(int v) => _m.Write(BitConverter.GetBytes((ushort)v));
    public void I32(int v) => _m.Write(BitConverter.GetBytes(v));
    public void U64(ulong v) => _m.Write(BitConverter.GetBytes(v));
    public void Ham(ReadOnlySpan<byte> b) => _m.Write(b);
    public void BMetin(string s) { B((byte)s.Length); Ham(Encoding.Unicode.GetBytes(s)); }
    public void UsMetin(string s) { U16(s.Length); Ham(Encoding.Unicode.GetBytes(s)); }

    /// <summary>A token whose body starts with its USHORT length.</summary>
    private void Uzunluklu(byte token, Action<Yazici> govde)
    {
        var ic = new Yazici();
        govde(ic);
        var b = ic.Bayt();
        B(token); U16(b.Length); Ham(b);
    }

    public void EnvChange(byte tur, string yeni, string eski) => Uzunluklu(0xE3, y => { y.B(tur); y.BMetin(yeni); y.BMetin(eski); });
    public void Collation() => Uzunluklu(0xE3, y => { y.B(7); y.B(5); y.Ham(Harmanlama); y.B(0); });
    public void Sspi(byte[] b) => Uzunluklu(0xED, y => y.Ham(b));
    /// <summary>
    /// The acknowledgement reports one fixed TDS version and server version, whatever the client
    /// asked for, unlike SQL Server, which reports its own.
    /// </summary>
    public void LoginAck() => Uzunluklu(0xAD, y =>
    {
        y.B(1); y.Ham([0x74, 0x00, 0x00, 0x04]); y.BMetin("Microsoft SQL Server"); y.Ham([16, 0, 0x07, 0xD0]);
    });
    public void Hata(int no, byte sinif, string mesaj) => Uzunluklu(0xAA, y =>
    {
        // The server name and line number are fixed here, while SQL Server sends its instance name
        // and the line of the failing statement.
        y.I32(no); y.B(1); y.B(sinif); y.UsMetin(mesaj); y.BMetin("vericek-sql"); y.BMetin(""); y.I32(1);
    });
    public void Done(ushort durum, ulong adet, byte token) { B(token); U16(durum); U16(0xC1); U64(adet); }
    public void ReturnStatus(int v) { B(0x79); I32(v); }
    public void NVarCharTipi(bool max) { B(0xE7); U16(max ? 0xFFFF : 8000); Ham(Harmanlama); }
}

/// <summary>Reads an RPC request: names, parameters and their TYPE_INFO values.</summary>
public sealed class Okuyucu(byte[] v, int i)
{
    public bool Son => i >= v.Length || v[i] == 0xFF || v[i] == 0x80;
    public byte B() => v[i++];
    public int U16() { int x = BitConverter.ToUInt16(v, i); i += 2; return x; }
    private byte[] Al(int n) { var b = v.AsSpan(i, n).ToArray(); i += n; return b; }
    public string Metin(int karakter) => Encoding.Unicode.GetString(Al(karakter * 2));

    public (string, object?) Parametre()
    {
        string ad = Metin(B());
        B();
        return (ad, Deger());
    }

    private object? Deger()
    {
        byte tip = B();
        switch (tip)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E:
            {
                B();
                int n = B();
                if (n == 0) return null;
                var b = Al(n);
                return tip switch
                {
                    0x26 => n switch { 1 => (long)b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                    0x68 => b[0] != 0,
                    0x6D => n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                    0x6F => n == 4
                        ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(BitConverter.ToUInt32(b, 4) * 10 / 3.0),
                    0x24 => new Guid(b),
                    _ => (decimal)(n == 4 ? BitConverter.ToInt32(b) : ((long)BitConverter.ToInt32(b) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m
                };
            }
            case 0x6A: case 0x6C:
            {
                B(); B(); int olcek = B();
                int n = B();
                if (n == 0) return null;
                var b = Al(n);
                var tam = new BigInteger(b.AsSpan(1), isUnsigned: true);
                var d = (decimal)tam / (decimal)BigInteger.Pow(10, olcek);
                return b[0] == 0 ? -d : d;
            }
            case 0x28:
            {
                int n = B();
                if (n == 0) return null;
                var b = Al(3);
                return new DateTime(1, 1, 1).AddDays(b[0] | (b[1] << 8) | (b[2] << 16));
            }
            case 0x2A:
            {
                int olcek = B(); int n = B();
                if (n == 0) return null;
                var b = Al(n);
                long zaman = 0;
                for (int k = n - 4; k >= 0; k--) zaman = (zaman << 8) | b[k];
                int gun = b[n - 3] | (b[n - 2] << 8) | (b[n - 1] << 16);
                return new DateTime(1, 1, 1).AddDays(gun).AddTicks(zaman * (long)Math.Pow(10, 7 - olcek));
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
            {
                int enBuyuk = U16();
                // The collation bytes are skipped, so varchar parameters are always decoded as
                // Latin1 below, while SQL Server uses the code page of the collation.
                if (tip is 0xE7 or 0xEF or 0xA7 or 0xAF) Al(5);
                byte[]? b;
                if (enBuyuk == 0xFFFF)
                {
                    ulong toplam = BitConverter.ToUInt64(Al(8));
                    if (toplam == ulong.MaxValue) return null;
                    var ms = new MemoryStream();
                    for (int parca; (parca = BitConverter.ToInt32(Al(4))) > 0;) ms.Write(Al(parca));
                    b = ms.ToArray();
                }
                else
                {
                    int n = U16();
                    if (n == 0xFFFF) return null;
                    b = Al(n);
                }
                return tip switch { 0xE7 or 0xEF => Encoding.Unicode.GetString(b), 0xA7 or 0xAF => Encoding.Latin1.GetString(b), _ => b };
            }
            default:
                // Types outside the cases above, such as time or datetimeoffset, are refused with
                // error 8016 here, though SQL Server accepts them.
                throw new SunucuHatasi(8016, 16, $"The parameter type 0x{tip:X2} is not supported by this stand-in.");
        }
    }
}

/// <summary>
/// A result set: the column types follow the SQLite declared type (INT, BIGINT, REAL/FLOAT,
/// DECIMAL/NUMERIC/MONEY, DATE, DATETIME, BIT, else nvarchar), or the stored values where a column
/// has none; ISO text in date columns becomes date/datetime.
/// </summary>
public static class Sonuc
{
    private enum Tip { Int, BigInt, Float, Decimal, Date, DateTime, Bit, Metin }

    public static long Yaz(Yazici y, SqliteDataReader r, bool yalnizSema)
    {
        int n = r.FieldCount;
        var satirlar = new List<object?[]>();
        while (r.Read())
        {
            var s = new object?[n];
            for (int i = 0; i < n; i++) s[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            satirlar.Add(s);
        }
        var tipler = new Tip[n];
        var olcekler = new int[n];
        var uzun = new bool[n];
        for (int i = 0; i < n; i++)
        {
            string bildirilen = "";
            try { bildirilen = r.GetDataTypeName(i).ToUpperInvariant(); } catch (InvalidOperationException) { }
            var degerler = satirlar.Select(s => s[i]).Where(d => d is not null).ToList();
            tipler[i] = Bul(bildirilen, degerler.FirstOrDefault());
            if (tipler[i] == Tip.Int && degerler.Any(d => d is long l && (l > int.MaxValue || l < int.MinValue))) tipler[i] = Tip.BigInt;
            olcekler[i] = bildirilen.Contains(',') && int.TryParse(bildirilen.Split(',')[1].TrimEnd(')', ' '), out var o) ? o : 4;
            uzun[i] = degerler.Any(d => Convert.ToString(d, CultureInfo.InvariantCulture)!.Length > 4000);
        }

        y.B(0x81); y.U16(n);
        for (int i = 0; i < n; i++)
        {
            // Every column is marked nullable with user type 0. Its type is inferred from the
            // SQLite declared type or from the first non-null value, rather than taken from a real
            // column definition as in SQL Server.
            y.I32(0); y.U16(0x0001);
            switch (tipler[i])
            {
                case Tip.Int: y.B(0x26); y.B(4); break;
                case Tip.BigInt: y.B(0x26); y.B(8); break;
                case Tip.Float: y.B(0x6D); y.B(8); break;
                // The precision is always 38, with the scale taken from the declared type or 4,
                // whereas SQL Server reports the column's own precision and scale.
                case Tip.Decimal: y.B(0x6A); y.B(17); y.B(38); y.B((byte)olcekler[i]); break;
                case Tip.Date: y.B(0x28); break;
                case Tip.DateTime: y.B(0x6F); y.B(8); break;
                case Tip.Bit: y.B(0x68); y.B(1); break;
                default: y.NVarCharTipi(uzun[i]); break;
            }
            y.BMetin(r.GetName(i));
        }
        if (yalnizSema) return 0;

        foreach (var s in satirlar)
        {
            y.B(0xD1);
            for (int i = 0; i < n; i++) Deger(y, tipler[i], olcekler[i], uzun[i], s[i]);
        }
        return satirlar.Count;
    }

    private static Tip Bul(string bildirilen, object? ornek)
    {
        if (bildirilen.Contains("BIGINT")) return Tip.BigInt;
        if (bildirilen.Contains("INT")) return Tip.Int;
        if (bildirilen.Contains("REAL") || bildirilen.Contains("FLOA") || bildirilen.Contains("DOUB")) return Tip.Float;
        if (bildirilen.Contains("DEC") || bildirilen.Contains("NUMERIC") || bildirilen.Contains("MONEY")) return Tip.Decimal;
        if (bildirilen.Contains("DATETIME") || bildirilen.Contains("TIMESTAMP")) return Tip.DateTime;
        if (bildirilen.Contains("DATE")) return Tip.Date;
        if (bildirilen.Contains("BIT") || bildirilen.Contains("BOOL")) return Tip.Bit;
        if (bildirilen is "" or "INTEGER" or "TEXT" or "BLOB") return ornek switch { long => Tip.Int, double => Tip.Float, _ => Tip.Metin };
        return Tip.Metin;
    }

    private static void Deger(Yazici y, Tip tip, int olcek, bool uzun, object? d)
    {
        var inv = CultureInfo.InvariantCulture;
        DateTime? Tarih() => d is string s && DateTime.TryParse(s, inv, DateTimeStyles.None, out var t) ? t
            : d is double od ? DateTime.FromOADate(od) : null;
        switch (tip)
        {
            case Tip.Int: case Tip.BigInt:
                if (d is null || !long.TryParse(Convert.ToString(d, inv), NumberStyles.Any, inv, out var l)) { y.B(0); break; }
                if (tip == Tip.Int) { y.B(4); y.I32((int)l); } else { y.B(8); y.U64((ulong)l); }
                break;
            case Tip.Float:
                if (d is null || !double.TryParse(Convert.ToString(d, inv), NumberStyles.Any, inv, out var f)) { y.B(0); break; }
                y.B(8); y.Ham(BitConverter.GetBytes(f));
                break;
            case Tip.Decimal:
                if (d is null || !decimal.TryParse(Convert.ToString(d, inv), NumberStyles.Any, inv, out var m)) { y.B(0); break; }
                var tam = new BigInteger(Math.Round(Math.Abs(m) * (decimal)Math.Pow(10, olcek)));
                var b = new byte[16];
                tam.TryWriteBytes(b, out _, isUnsigned: true);
                y.B(17); y.B((byte)(m < 0 ? 0 : 1)); y.Ham(b);
                break;
            case Tip.Date:
                if (Tarih() is not { } gun) { y.B(0); break; }
                int g = (int)(gun.Date - DateTime.MinValue).TotalDays;
                y.B(3); y.B((byte)g); y.B((byte)(g >> 8)); y.B((byte)(g >> 16));
                break;
            case Tip.DateTime:
                if (Tarih() is not { } an) { y.B(0); break; }
                y.B(8); y.I32((an.Date - new DateTime(1900, 1, 1)).Days); y.I32((int)Math.Round(an.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            case Tip.Bit:
                if (d is null) { y.B(0); break; }
                y.B(1); y.B((byte)(Convert.ToInt64(d, inv) != 0 ? 1 : 0));
                break;
            default:
                // Binary values come back as base64 text in an nvarchar column, not as varbinary
                // as SQL Server returns them.
                var metin = d is null ? null : d is byte[] bb ? Convert.ToBase64String(bb) : Convert.ToString(d, inv);
                if (uzun)
                {
                    if (metin is null) { y.U64(ulong.MaxValue); break; }
                    var u = Encoding.Unicode.GetBytes(metin);
                    y.U64((ulong)u.Length);
                    if (u.Length > 0) { y.I32(u.Length); y.Ham(u); }
                    y.I32(0);
                    break;
                }
                if (metin is null) { y.U16(0xFFFF); break; }
                y.U16(metin.Length * 2); y.Ham(Encoding.Unicode.GetBytes(metin));
                break;
        }
    }
}
