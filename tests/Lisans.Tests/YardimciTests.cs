/*
 * Runs the license helper VeriCek.Lisans.dll as its own dotnet process against the refusing
 * server. The test writes stdin and parses each stdout line as JSON. Every run gets a fresh
 * license directory through VERICEK_LISANS_DIR and the server URL through a configuration
 * environment variable. Entries in _ortam are applied last, so they can override both. The tests
 * cover the one-shot --durum and --gerekli flags and the line-per-request mode used when no flag
 * is given.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lisans.Tests;

/// <summary>Lisans yardımcısı, eklentinin başlattığı gibi ayrı süreç olarak, reddeden sunucuya karşı.</summary>
public sealed class YardimciTests(LisansSunucusu sunucu) : IClassFixture<LisansSunucusu>
{
    /// <summary>Sürece ayrıca verilecek ortam değişkenleri.</summary>
    private readonly Dictionary<string, string> _ortam = new();

    /// <summary>
    /// Stdin is written in full and then closed, so the helper sees end of input. Stdout is read to
    /// the end before WaitForExit, and the run must finish within 60 s. Splitting on '\n' with
    /// empty entries removed means a trailing newline adds no line.
    /// </summary>
    private (int Kod, string[] Satirlar) Calistir(string girdi, params string[] args)
    {
        var bilgi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        bilgi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VeriCek.Lisans.dll"));
        foreach (var a in args) bilgi.ArgumentList.Add(a);
        bilgi.Environment["VERICEK_LISANS_DIR"] = Directory.CreateTempSubdirectory().FullName;
        bilgi.Environment["VERICEK_ErpLicensing__ServerUrl"] = sunucu.Url;
        foreach (var (ad, deger) in _ortam) bilgi.Environment[ad] = deger;
        using var p = Process.Start(bilgi)!;
        p.StandardInput.Write(girdi);
        p.StandardInput.Close();
        var cikti = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000));
        return (p.ExitCode, cikti.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void Durum_tek_satir_izinsiz_ve_nedenli()
    {
        // Even when use is not permitted, --durum exits with 0 and prints exactly one JSON line.
        // That line has izinli false and a non-empty neden.
        var (kod, satirlar) = Calistir("", "--durum");
        Assert.Equal(0, kod);
        var d = JsonNode.Parse(Assert.Single(satirlar))!;
        Assert.False((bool)d["izinli"]!);
        Assert.False(string.IsNullOrEmpty((string?)d["neden"]));
    }

    [Fact]
    public void Gerekli_reddedilince_cikis_kodu_3()
    {
        // A refused --gerekli check exits with 3 and echoes the requested module in its single
        // line.
        var (kod, satirlar) = Calistir("", "--gerekli", "VERICEK.RAPOR.001");
        Assert.Equal(3, kod);
        var d = JsonNode.Parse(Assert.Single(satirlar))!;
        Assert.False((bool)d["ok"]!);
        Assert.Equal("VERICEK.RAPOR.001", (string)d["modul"]!);
    }

    [Fact]
    public void Sunucu_kipi_her_satira_cevap_verir_stdin_kapaninca_cikar()
    {
        // The file holds plain text rather than a license, so its import must report
        // InvalidFormat.
        var bozuk = Path.GetTempFileName();
        File.WriteAllText(bozuk, "lisans degil");
        // Eight input lines are sent and exactly seven replies are expected. The blank line
        // therefore produces no non-empty output, while "json degil" still gets an error reply
        // (c[6]).
        var (kod, s) = Calistir(string.Join('\n',
            """{"op":"durum"}""", """{"op":"yenile"}""", """{"op":"gerekli","modul":"VERICEK.LOGO.001"}""",
            """{"op":"kayit"}""", $$"""{"op":"iceaktar","dosya":"{{bozuk}}"}""", """{"op":"yok"}""", "", "json degil") + "\n");
        Assert.Equal(0, kod);
        Assert.Equal(7, s.Length);
        var c = s.Select(x => JsonNode.Parse(x)!).ToArray();
        Assert.Equal("NoLicense", (string)c[0]["durum"]!);
        Assert.False((bool)c[1]["izinli"]!);
        Assert.Equal("VERICEK.LOGO.001", (string)c[2]["modul"]!);
        // The "kayit" request reaches the server and carries its 403 back in hata.
        Assert.Contains("403", (string)c[3]["hata"]!);
        Assert.Equal("InvalidFormat", (string)c[4]["iceAktarma"]!);
        Assert.StartsWith("Bilinmeyen istek", (string)c[5]["hata"]!);
        Assert.NotNull(c[6]["hata"]);
    }

    [Fact]
    public void Yapilandirmayla_verilen_imza_anahtarina_guvenilmez()
    {
        // A fresh P-256 key signs the payload, so the signature is genuinely valid for k9.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var yuk = "{}"u8.ToArray();
        var dosya = Path.GetTempFileName();
        File.WriteAllText(dosya, JsonSerializer.Serialize(new
        {
            kid = "k9", payload = Convert.ToBase64String(yuk), signature = Convert.ToBase64String(ec.SignData(yuk, HashAlgorithmName.SHA256))
        }));
        // The matching public key is offered only through environment configuration. The helper
        // still answers UnknownKey and stays unpermitted, so a key given this way is not used to
        // verify imports.
        _ortam["VERICEK_ErpLicensing__PublicKeys__k9"] = ec.ExportSubjectPublicKeyInfoPem();
        var (_, s) = Calistir($$"""{"op":"iceaktar","dosya":"{{dosya}}"}""" + "\n");
        var c = JsonNode.Parse(Assert.Single(s))!;
        Assert.Equal("UnknownKey", (string)c["iceAktarma"]!);
        Assert.False((bool)c["izinli"]!);
    }
}
