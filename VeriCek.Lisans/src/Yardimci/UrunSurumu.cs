using System.Diagnostics;

namespace VeriCek.Yardimci;

/// <summary>
/// Ürün sürümü: VeriCek.dll dosyasının sürüm bilgisinden okunur.
/// </summary>
internal static class UrunSurumu
{
    /// <summary>Yardımcı klasörünün bir üstündeki VeriCek.dll'in sürümü; dosya yoksa veya okunamazsa null.</summary>
    public static string? Oku(string yardimciKlasoru)
    {
        try
        {
            string dll = Path.Combine(yardimciKlasoru, "..", "VeriCek.dll");
            if (!File.Exists(dll)) return null;
            // GetFullPath resolves the ".." segment.
            var fvi = FileVersionInfo.GetVersionInfo(Path.GetFullPath(dll));
            return $"{fvi.FileMajorPart}.{fvi.FileMinorPart}.{fvi.FileBuildPart}";
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
