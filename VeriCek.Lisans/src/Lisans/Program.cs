/*
 * Runs the licence gate for the tool as a separate process. It builds a dependency-injection
 * container around the licensing client, with its cache, offline, revocation and identity files
 * kept in one per-user directory. It then either answers a single query and exits, or reads
 * newline-delimited JSON requests from stdin until stdin closes. Isle routes each request to a
 * helper, and most helpers end by turning a LicenseStatus into a JSON object through Durum. Tazele
 * falls back to the held state when a refresh throws a LicenseException, so requests still get an
 * answer without a connection. Every answer, including errors, is one JSON line on stdout, while
 * logs go to rolling files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Erp.Licensing.Client;
using Erp.Licensing.Client.Gate;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using VeriCek.Yardimci;

namespace VeriCek.Lisans;

/// <summary>
/// Lisans konak sureci.
///
/// Argumansiz acilis sunucu kipidir: arac oturum boyunca bir koltuk tutar, stdin kapandiginda
/// koltugu birakip cikar. <c>--durum</c> ve <c>--gerekli &lt;modul&gt;</c> tek seferlik sorgulardir.
///
/// Her istek bir JSON nesnesi (tek satir), her cevap bir JSON nesnesi (tek satir). stdout yalnizca
/// cevap tasir.
/// </summary>
internal static class Program
{
    private static readonly JsonSerializerOptions JsonAyar = new()
    {
        // Yola, gerekceye, eslestirme kodu ve baglantiya düz yazı; \u002F ve \uXXXX kacisiyla degil.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Every stdout line passes through here, so all answers share the same escaping.
    /// </summary>
    private static string Json(JsonNode n) => n.ToJsonString(JsonAyar);

    /// <summary>
    /// Exit code for a denied --gerekli query; 0 means allowed and 1 means startup failed.
    /// </summary>
    private const int Kilitli = 3;

    private static async Task<int> Main(string[] args)
    {
        string? ortam = Environment.GetEnvironmentVariable("VERICEK_LISANS_DIR");
        // An empty environment value counts as unset and falls back to the per-user
        // LocalApplicationData path.
        string dizin = ortam is { Length: > 0 }
            ? ortam
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VeriCek", "Lisans");
        // Must run before the log sink and the licensing client touch files in this directory.
        Directory.CreateDirectory(dizin);

        // Writes one file per day with the date appended to "lisans-" and keeps the last 14.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(dizin, "lisans-.log"),
                retainedFileCountLimit: 14,
                rollingInterval: RollingInterval.Day)
            .CreateLogger();

        /* stdout: yalnizca cevaplar, BOM'suz UTF-8. */
        var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
        { AutoFlush = true };

        try
        {
            try
            {
                // Seat mode depends only on args being empty, so the provider is configured before
                // the arguments are matched.
                await using var sp = Kur(dizin, OturumKipi.KoltukTutar(args));
                var kapi = sp.GetRequiredService<ILicenseGate>();

                // List patterns need an exact length, so an argument list such as ["--durum", "x"]
                // reaches the stdin loop, but with seatless settings.
                if (args is ["--durum"])
                {
                    await stdout.WriteLineAsync(Json(Durum(await Tazele(kapi))));
                    return 0;
                }

                if (args is ["--gerekli", { } modul])
                {
                    // The refreshed status is discarded; the refresh only updates the state that
                    // Gerekli then reads.
                    await Tazele(kapi);
                    var cevap = await Gerekli(kapi, modul);
                    await stdout.WriteLineAsync(Json(cevap));
                    return (bool)cevap["ok"]! ? 0 : Kilitli;
                }

                Log.Information("VeriCek.Lisans sunucu kipi basladi (pid {Pid})", Environment.ProcessId);

                using var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
                // ReadLineAsync returns null at end of input, which ends the loop.
                while (await stdin.ReadLineAsync() is { } satir)
                {
                    if (string.IsNullOrWhiteSpace(satir)) continue;
                    JsonNode cevap;
                    try
                    {
                        // Malformed JSON, a non-object value or a literal null all throw here, and
                        // the catch turns them into a {"hata": ...} answer without stopping the
                        // loop.
                        cevap = await Isle(sp, kapi, JsonNode.Parse(satir)!.AsObject());
                    }
                    catch (Exception h)
                    {
                        Log.Warning(h, "Istek islenemedi");
                        cevap = new JsonObject { ["hata"] = h.Message };
                    }
                    await stdout.WriteLineAsync(Json(cevap));
                }

                Log.Information("stdin kapandi; koltuk birakiliyor");
                return 0;
            }
            catch (Exception h)
            {
                Log.Error(h, "VeriCek.Lisans baslatilamadi");
                await stdout.WriteLineAsync(Json(new JsonObject { ["hata"] = h.Message }));
                return 1;
            }
        }
        finally
        {
            // Runs on every return path, so buffered log events reach the file before exit.
            await Log.CloseAndFlushAsync();
        }
    }

    private static ServiceProvider Kur(string dir, bool oturumKoltugu)
    {
        // Environment variables with the VERICEK_ prefix override the JSON file after the prefix
        // is stripped, e.g. VERICEK_ErpLicensing__X maps to ErpLicensing:X.
        var cfg = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "lisans.json"), optional: false)
            .AddEnvironmentVariables("VERICEK_")
            .Build();

        var services = new ServiceCollection();
        services.AddLogging(b => b.AddSerilog());

        services.AddErpLicensing(o =>
        {
            cfg.GetSection("ErpLicensing").Bind(o);
            // These paths are assigned after Bind, so configuration cannot move the files out of
            // the directory.
            o.CacheFile = Path.Combine(dir, "lisans.cache");
            o.OfflineFile = Path.Combine(dir, "lisans.erplic");
            o.RevokedFile = Path.Combine(dir, "lisans.iptal");
            o.InstallationFile = Path.Combine(dir, "kurulum.identity");

            /* Sunucu kipinde oturum acilisinda koltuk alinir; tek seferlik sorgular koltuksuz calisir. */
            o.SeatUser = oturumKoltugu ? KoltukKimligi.Mevcut() : null;
            o.SeatAtSessionStart = oturumKoltugu;
            o.SeatlessSession = !oturumKoltugu;
            o.AppVersion = UrunSurumu.Oku(AppContext.BaseDirectory) ?? o.AppVersion;
        });

        return services.BuildServiceProvider();
    }

    private static async Task<JsonNode> Isle(IServiceProvider sp, ILicenseGate kapi, JsonObject istek)
    {
        // A missing op casts to null and reaches the last arm, which reports an empty operation
        // name.
        return (string?)istek["op"] switch
        {
            "durum" => Durum(await kapi.GetStateAsync()),
            /* Sunucuya gidip durumu getirir; bağlantı yoksa eldeki kararla duser. */
            "yenile" => Durum(await Tazele(kapi)),
            "gerekli" => await Gerekli(kapi, (string?)istek["modul"] ?? ""),
            "kayit" => await EslestirmeyiDene(sp, kapi),
            "iceaktar" => await Iceaktar(sp, kapi, (string?)istek["dosya"] ?? ""),
            var op => new JsonObject { ["hata"] = $"Bilinmeyen istek: {op}" }
        };
    }

    private static async Task<JsonNode> EslestirmeyiDene(IServiceProvider sp, ILicenseGate kapi)
    {
        // Refreshing after enrollment makes the returned status carry the new enrollment block.
        await sp.GetRequiredService<IInstallationEnrollmentClient>().EnrollAsync();
        return Durum(await Tazele(kapi));
    }

    private static async Task<JsonNode> Iceaktar(IServiceProvider sp, ILicenseGate kapi, string dosya)
    {
        // A missing or empty path makes ReadAllBytes throw, and the stdin loop reports that as an
        // error.
        var sonuc = sp.GetRequiredService<IOfflineStore>().IceAktar(File.ReadAllBytes(dosya));
        Log.Information("Cevrimdisi lisans ice aktarma: {Sonuc}", sonuc);
        var cevap = Durum(await Tazele(kapi));
        cevap["iceAktarma"] = sonuc.ToString();
        return cevap;
    }

    private static async Task<LicenseStatus> Tazele(ILicenseGate kapi)
    {
        try
        {
            return await kapi.RefreshAsync();
        }
        catch (LicenseException hata)
        {
            Log.Warning(hata, "Lisans sunucusuna ulasilamadi; eldeki karar kullaniliyor");
            return await kapi.GetStateAsync();
        }
    }

    private static async Task<JsonObject> Gerekli(ILicenseGate kapi, string modul)
    {
        try
        {
            var durum = await kapi.GetStateAsync();
            // The server entitlement is checked before the module, and a lack of it is reported
            // under the fixed code VERICEK.SUNUCU.001 rather than the requested module.
            if (SunucuHakkiEksik(durum))
            {
                var eksik = Durum(durum);
                eksik["ok"] = false;
                eksik["modul"] = "VERICEK.SUNUCU.001";
                return eksik;
            }

            // A denial surfaces as a LicenseGateException whose Status feeds the negative answer
            // below.
            await kapi.RequireAsync(modul);
            return new JsonObject { ["ok"] = true };
        }
        catch (LicenseGateException hata)
        {
            var cevap = Durum(hata.Status);
            cevap["ok"] = false;
            cevap["modul"] = modul;
            return cevap;
        }
    }

    private static bool SunucuHakkiEksik(LicenseStatus s) =>
        SunucuHakki.Eksik(s.Allowed, s.HasModule, SunucuHakki.UrunTipi);

    internal static JsonObject Durum(LicenseStatus durum)
    {
        // The grant's end date takes precedence over the offline file's expiry.
        var bitis = durum.Grant?.EndsAt ?? durum.Offline?.ExpiresAt;

        var n = new JsonObject
        {
            ["durum"] = durum.State.ToString(),
            ["izinli"] = durum.Allowed,
            ["kaynak"] = durum.Source.ToString(),
            ["plan"] = durum.Grant?.Plan,
            ["musteri"] = durum.Grant?.Customer,
            ["bitis"] = bitis?.ToString("O"),
            ["kalanGun"] = bitis is { } b ? (JsonNode?)(int)Math.Ceiling((b - durum.CheckedAt).TotalDays) : null,
            ["graceBitis"] = durum.GraceEndsAt?.ToString("O"),
            ["neden"] = durum.Reason,
            ["moduller"] = new JsonArray(durum.Modules.Select(m => (JsonNode?)JsonValue.Create(m.Code)).ToArray())
        };

        // This overrides the gate's own state and permission even when the gate allowed use.
        if (SunucuHakkiEksik(durum))
        {
            n["durum"] = "SunucuHakkiYok";
            n["izinli"] = false;
        }

        // The seat block is added only when the grant carries seat data.
        if (durum.Grant?.Seats is { } koltuk)
            n["koltuk"] = new JsonObject { ["max"] = koltuk.Max, ["kullanilan"] = koltuk.Used };

        if (durum.Enrollment is { } eslestirme)
        {
            n["eslestirme"] = new JsonObject
            {
                ["durum"] = eslestirme.State,
                ["kod"] = eslestirme.PairingCode,
                ["baglanti"] = eslestirme.PairingUrl,
                ["gecerlilik"] = eslestirme.PairingExpiresAt.ToString("O")
            };
        }

        return n;
    }
}
