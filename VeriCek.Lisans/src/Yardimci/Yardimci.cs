using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;

namespace VeriCek.Yardimci;

/// <summary>
/// Koltugun kullanici etiketi: Windows kullanici SID'inin tuzlu SHA-256 ozeti.
/// Ham SID disari gonderilmez.
/// </summary>
internal static class KoltukKimligi
{
    /// <summary>
    /// Changing the salt changes every seat label.
    /// </summary>
    private const string Tuz = "vericek-koltuk-v1\n";

    public static string Ozet(string sid)
    {
        using var h = SHA256.Create();
        var hash = h.ComputeHash(Encoding.UTF8.GetBytes(Tuz + sid));
        var sb = new StringBuilder(hash.Length * 2);
        // The output is lowercase hex, 64 characters long.
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    public static string? Mevcut()
    {
        try
        {
            using var kisim = WindowsIdentity.GetCurrent();
            var sid = kisim.User?.Value;
            // A missing or empty SID yields no label rather than a hash of an empty string.
            return sid is { Length: > 0 } ? Ozet(sid) : null;
        }
        catch (Exception h) when (h is SecurityException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            /* Kimlik okunamazsa koltuk kullanici etiketi olmadan acilir. */
            return null;
        }
    }
}

/// <summary>
/// Argumansiz acilis sunucu kipidir ve oturum boyunca koltuk tutar.
/// </summary>
internal static class OturumKipi
{
    /// <summary>
    /// Any argument at all, even an unknown one, turns the seat off.
    /// </summary>
    public static bool KoltukTutar(string[] args) => args.Length == 0;
}
