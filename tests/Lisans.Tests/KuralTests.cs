/*
 * Tests the license client's decision and retry rules. SafetyValve.Decide is driven through Karar
 * with fixed grants and offline payloads, and every time is an offset from T0, so no result
 * depends on the wall clock. Backoff's delay arithmetic is checked directly. Two tests build a
 * real LicenseGate against the LisansSunucusu fixture's local server, and the assertions expect
 * every request to be refused with a 403. Each gate test makes its own temporary directory for the
 * cache, offline, revoked and installation files, so the tests share only the fixture's URL.
 */
using System.Text;
using Erp.Licensing.Client;
using Erp.Licensing.Client.Cache;
using Erp.Licensing.Client.Gate;
using ErpLic.Core.Api;

namespace Lisans.Tests;

/// <summary>Kapının ve güvenlik valfinin dayandığı kurallar.</summary>
public sealed class KuralTests(LisansSunucusu sunucu) : IClassFixture<LisansSunucusu>
{
    /// <summary>
    /// T0 is the reference time. Every grant, payload and "now" below is T0 plus or minus a fixed
    /// amount.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The grant is stamped at T0 with a 3600 s TTL, so it is fresh until T0+1h. It licenses
    /// exactly the one module that the tests later expect to be present.
    /// </summary>
    private static readonly LicenseGrant Aktif = new()
    {
        State = LicenseState.Active, ServerTime = T0, TtlSec = 3600, Modules = [new("VERICEK.RAPOR.001")]
    };
    /// <summary>
    /// The payload was issued a day before T0 and expires ten days after it. T0 lies inside that
    /// window and T0+11 days lies outside it.
    /// </summary>
    private static readonly OfflinePayload Yedek = new()
    {
        FileId = "f1", IssuedAt = T0.AddDays(-1), ExpiresAt = T0.AddDays(10), Modules = [new("VERICEK.RAPOR.001")]
    };

    /// <summary>
    /// The source is None when no grant is passed and Server otherwise, and the last server time
    /// defaults to T0. The 24 agrees with the grace end asserted below: the TTL ends at T0+1h, and
    /// 24 hours later is T0+25h.
    /// </summary>
    private static LicenseStatus Karar(LicenseGrant? g, DateTimeOffset simdi, bool graceUygun = true, string? hata = null,
        OfflinePayload? yedek = null, bool izEsit = true, DateTimeOffset? sonSunucu = null)
        => SafetyValve.Decide(new(g, g is null ? LicenseSource.None : LicenseSource.Server, yedek, izEsit, simdi,
            sonSunucu ?? T0, 24, graceUygun, hata));

    [Fact]
    public void Grace_ttl_bitince_acilir_sure_dolunca_ve_red_sonrasi_kapanir()
    {
        // At T0+30min the grant is still inside its 3600 s TTL, so the state is Valid without any
        // error text.
        Assert.Equal(LicenseState.Valid, Karar(Aktif, T0.AddMinutes(30)).State);
        // At T0+5h the TTL has lapsed and an error is supplied while graceUygun stays true. The
        // valve therefore answers Grace and still allows use.
        var grace = Karar(Aktif, T0.AddHours(5), hata: "ağ yok");
        Assert.Equal(LicenseState.Grace, grace.State);
        Assert.True(grace.Allowed);
        Assert.Equal(T0.AddHours(25), grace.GraceEndsAt);
        // At T0+26h the grace window that ended at T0+25h is over, so the state drops to
        // NoLicense.
        Assert.Equal(LicenseState.NoLicense, Karar(Aktif, T0.AddHours(26), hata: "ağ yok").State);
        // With graceUygun false, the error is a refusal even inside the TTL. Allowed is false, and
        // the error text itself becomes the Reason.
        var red = Karar(Aktif, T0.AddMinutes(30), graceUygun: false, hata: "reddedildi");
        Assert.False(red.Allowed);
        Assert.Equal("reddedildi", red.Reason);
    }

    [Fact]
    public void Cevrimdisi_dosya_yalniz_bu_kurulumda_ve_suresi_icinde_acar()
    {
        // No server grant plus a matching installation fingerprint (izEsit defaults to true)
        // yields Offline. The modules come from the payload's own list, so an unlisted module is
        // absent.
        var o = Karar(null, T0, yedek: Yedek);
        Assert.Equal(LicenseState.Offline, o.State);
        Assert.True(o.HasModule("VERICEK.RAPOR.001"));
        Assert.False(o.HasModule("VERICEK.LOGO.001"));
        // A fingerprint mismatch denies the payload even though T0 lies inside its validity
        // window.
        Assert.False(Karar(null, T0, yedek: Yedek, izEsit: false).Allowed);
        // T0+11 days is one day past ExpiresAt (T0+10 days).
        Assert.False(Karar(null, T0.AddDays(11), yedek: Yedek).Allowed);
        // Saat geri alınsa da son sunucu saati esas alınır.
        Assert.False(Karar(null, T0, yedek: Yedek, sonSunucu: T0.AddDays(11)).Allowed);
    }

    [Fact]
    public void Sunucu_karari_eklentinin_adlariyla_doner()
    {
        // SeatNotAvailable from the server is reported as SeatLimit, while Suspended keeps its
        // name.
        Assert.Equal(LicenseState.SeatLimit, Karar(Aktif with { State = LicenseState.SeatNotAvailable }, T0).State);
        Assert.Equal(LicenseState.Suspended, Karar(Aktif with { State = LicenseState.Suspended }, T0).State);
        // EndsAt is T0+1min and now is T0+2min, so the state is Expired even though the 3600 s TTL
        // has not lapsed.
        Assert.Equal(LicenseState.Expired, Karar(Aktif with { EndsAt = T0.AddMinutes(1) }, T0.AddMinutes(2)).State);
    }

    [Fact]
    public void Backoff_hata_sayisiyla_buyur_tabanla_sinirlanir_eksiye_dusmez()
    {
        // All three calls pass 0 as the last argument and expect exact values. One failure gives
        // MinDelay, and three failures give 4×MinDelay, which is doubling per failure after the
        // first. Thirty failures would grow past the 3600 s given as the second argument, so the
        // result is capped at it.
        Assert.Equal(Backoff.MinDelay, Backoff.Next(1, 3600, 0));
        Assert.Equal(Backoff.MinDelay * 4, Backoff.Next(3, 3600, 0));
        Assert.Equal(TimeSpan.FromSeconds(3600), Backoff.Next(30, 3600, 0));
        // Ritim(1800, 1) must land between 90% and 100% of 1800 s, that is 1620 to 1800 s.
        Assert.InRange(Backoff.Ritim(1800, 1), TimeSpan.FromSeconds(1620), TimeSpan.FromSeconds(1800));
        // A negative period yields MinDelay, never a negative delay.
        Assert.Equal(Backoff.MinDelay, Backoff.Ritim(-5, 0.5));
        // The circuit opens exactly at DevreEsigi failures, not one failure earlier.
        Assert.False(Backoff.IsCircuitOpen(Backoff.DevreEsigi - 1));
        Assert.True(Backoff.IsCircuitOpen(Backoff.DevreEsigi));
    }

    [Fact]
    public async Task Kapi_saklanan_iptalleri_uygular_ve_reddi_nedeniyle_bildirir()
    {
        var dizin = Directory.CreateTempSubdirectory().FullName;
        // k1 and k2 hold unparsable key text. Only their ids matter here: a configured id lets an
        // import reach the revocation check or the signature check instead of stopping at
        // UnknownKey.
        var o = new ErpLicensingOptions
        {
            ServerUrl = sunucu.Url, SeatlessSession = true, AutomaticEnrollment = false, PublicKeys = { ["k1"] = "bozuk", ["k2"] = "bozuk" },
            CacheFile = Path.Combine(dizin, "c"), OfflineFile = Path.Combine(dizin, "o"),
            RevokedFile = Path.Combine(dizin, "r"), InstallationFile = Path.Combine(dizin, "i")
        };
        // The revocation of k1 is written to disk before the gate exists, so the gate has to pick
        // it up from the file.
        new FileRevokedKidStore(o).Write(new RevokedKidState(["k1"], null, 0, ["f9"]));
        var kurulum = new InstallationIdentity(o);
        var depo = new FileOfflineStore(o, kurulum);
        await using var kapi = new LicenseGate(new HttpErpLicClient(o, kurulum), o, new FileLicenseCache(o), depo,
            revokedKids: new FileRevokedKidStore(o));

        // RefreshAsync reaches the refusing server. RequireAsync then throws, carrying NoLicense
        // and the server's 403 in the Reason.
        await kapi.RefreshAsync();
        var hata = await Assert.ThrowsAsync<LicenseGateException>(() => kapi.RequireAsync("VERICEK.RAPOR.001"));
        Assert.Equal(LicenseState.NoLicense, hata.Status.State);
        Assert.Contains("403", hata.Status.Reason);

        Assert.True(o.KidIptalliMi("k1"));
        // The import outcomes are: revoked k1 gives RevokedKey, unconfigured k3 gives UnknownKey,
        // k2 with its unusable key and dummy signature gives BadSignature, and truncated JSON
        // gives InvalidFormat. Since none is accepted, Read() stays null.
        Assert.Equal(ImportResult.RevokedKey, depo.IceAktar(Zarf("k1")));
        Assert.Equal(ImportResult.UnknownKey, depo.IceAktar(Zarf("k3")));
        Assert.Equal(ImportResult.BadSignature, depo.IceAktar(Zarf("k2")));
        Assert.Equal(ImportResult.InvalidFormat, depo.IceAktar("{"u8.ToArray()));
        Assert.Null(depo.Read());
    }

    /// <summary>Sunucuya giden istekleri sayar.</summary>
    private sealed class Sayac : DelegatingHandler
    {
        /// <summary>
        /// The handler's threads increment Adet with Interlocked, and the test reads it with
        /// Volatile.Read.
        /// </summary>
        public int Adet;
        /// <summary>
        /// The counter wraps a real HttpClientHandler, so the counted requests still reach the
        /// local server.
        /// </summary>
        public Sayac() : base(new HttpClientHandler()) { }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            Interlocked.Increment(ref Adet);
            return base.SendAsync(r, ct);
        }
    }

    [Fact]
    public async Task Red_sonrasi_turlar_geri_cekilerek_yeniden_planlanir()
    {
        var dizin = Directory.CreateTempSubdirectory().FullName;
        // HeartbeatSec is 3600, far past any time the test advances, so every request counted
        // below is a retry after a refusal.
        var o = new ErpLicensingOptions
        {
            ServerUrl = sunucu.Url, SeatlessSession = true, AutomaticEnrollment = false, HeartbeatSec = 3600,
            CacheFile = Path.Combine(dizin, "c"), OfflineFile = Path.Combine(dizin, "o"),
            RevokedFile = Path.Combine(dizin, "r"), InstallationFile = Path.Combine(dizin, "i")
        };
        // The gate's timers run on this FakeTimeProvider and move only when the test calls
        // Advance.
        var saat = new Microsoft.Extensions.Time.Testing.FakeTimeProvider(T0);
        var sayac = new Sayac();
        var kurulum = new InstallationIdentity(o);
        await using var kapi = new LicenseGate(new HttpErpLicClient(o, kurulum, new HttpClient(sayac)), o,
            new FileLicenseCache(o), new FileOfflineStore(o, kurulum), clock: saat);

        // Bekle polls for up to 100×20 ms until the count reaches the expected value. It then
        // waits another 50 ms and returns the real count, so the caller can also assert that a
        // request did not happen yet.
        async Task<int> Bekle(int beklenen)
        {
            for (int i = 0; i < 100 && Volatile.Read(ref sayac.Adet) < beklenen; i++) await Task.Delay(20);
            await Task.Delay(50);
            return Volatile.Read(ref sayac.Adet);
        }
        // The first state query sends one request, which the server refuses and which starts the
        // backoff.
        await kapi.GetStateAsync();
        Assert.Equal(1, await Bekle(1));
        // İlk hatadan sonra en az MinDelay'in %90'ı, en çok MinDelay beklenir.
        saat.Advance(Backoff.MinDelay * 0.85);
        // At 85% of MinDelay the retry, which is due at no less than 90%, has not fired, so the
        // count stays at 1.
        Assert.Equal(1, await Bekle(2));
        saat.Advance(Backoff.MinDelay * 0.15);
        // The total has reached 100% of MinDelay, the upper bound of the first delay, so the
        // second request has been sent.
        Assert.Equal(2, await Bekle(2));
        // İkinci hatadan sonra gecikme iki katına çıkar.
        saat.Advance(Backoff.MinDelay * 1.7);
        // After the second failure the delay doubles. Advancing 1.7×MinDelay stays below its lower
        // bound of 1.8×.
        Assert.Equal(2, await Bekle(3));
        saat.Advance(Backoff.MinDelay * 0.3);
        // The total of 2×MinDelay reaches the doubled delay, so the third request fires.
        Assert.Equal(3, await Bekle(3));
    }

    /// <summary>
    /// The payload is the base64 of "{}" and the signature is a dummy, so only the kid decides
    /// which check rejects the envelope.
    /// </summary>
    private static byte[] Zarf(string kid) => Encoding.UTF8.GetBytes(
        $$"""{"kid":"{{kid}}","payload":"{{Convert.ToBase64String("{}"u8)}}","signature":"AAAA"}""");
}
