using System.Runtime.InteropServices;

namespace VeriCek.Yardimci;

/// <summary>
/// Sunucu hakkı denetimi: işletim sisteminin ürün tipini (ProductType) okur ve sunucu üzerinde
/// çalışırken sunucu modülünün lisanslı olup olmadığını belirler.
/// <para>ProductType 1 = Workstation; 0 = bilinmiyor; diğer değerler sunucu sayılır.</para>
/// </summary>
internal static class SunucuHakki
{
    /// <summary>Sunucu hakkını veren modülün kodu.</summary>
    public const string Modul = "VERICEK.SUNUCU.001";
    /// <summary>Sunucu hakkı yok durumunun adı.</summary>
    public const string Durum = "SunucuHakkiYok";

    private const int IsIstasyonu = 1;   // VER_NT_WORKSTATION

    /// <summary>ntdll.dll RtlGetVersion; ProductType dahil sürüm bilgisini verir.</summary>
    [DllImport("ntdll.dll", EntryPoint = "RtlGetVersion")]
    private static extern int RtlGetVersion(ref OsVersionInfoEx info);

    /// <summary>RTL_OSVERSIONINFOEXW yapısı.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OsVersionInfoEx
    {
        public int Size;
        public int Major;
        public int Minor;
        public int Build;
        public int Platform;
        /// <summary>
        /// The fixed 128-character buffer keeps the following fields at their native offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string CsdVersion;
        public ushort ServicePackMajor;
        public ushort ServicePackMinor;
        public ushort SuiteMask;
        public byte ProductType;
        public byte Reserved;
    }

    /// <summary>Ürün tipi biliniyor ve iş istasyonu değilse true.</summary>
    public static bool SunucuMu(Func<int> urunTipi)
    {
        int t = urunTipi();
        // An unreadable type (0) is not treated as a server, so Eksik then reports no missing
        // right.
        return t != 0 && t != IsIstasyonu;
    }

    /// <summary>
    /// Sunucu hakkı eksik mi? (izinli, ürün sunucu ve sunucu modülü yok.)
    /// </summary>
    /// <param name="modulVar">Verilen modül kodunun lisansta olup olmadığını söyler.</param>
    /// <param name="urunTipi">İşletim sisteminin ürün tipini verir.</param>
    public static bool Eksik(bool izinli, Func<string, bool> modulVar, Func<int> urunTipi)
        => izinli && SunucuMu(urunTipi) && !modulVar(Modul);

    /// <summary>RtlGetVersion ile ProductType; okunamazsa 0.</summary>
    public static int UrunTipi()
    {
        try
        {
            var v = default(OsVersionInfoEx);
            // Size must be the full extended structure size; with a smaller value the extended
            // fields, ProductType among them, are not filled.
            v.Size = Marshal.SizeOf<OsVersionInfoEx>();
            // A non-zero status means failure; 0 is returned then, which SunucuMu counts as not a
            // server.
            return RtlGetVersion(ref v) == 0 ? v.ProductType : 0;
        }
        catch (DllNotFoundException) { return 0; }
        catch (EntryPointNotFoundException) { return 0; }
    }
}
