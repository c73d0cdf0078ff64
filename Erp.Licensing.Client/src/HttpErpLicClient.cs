/*
 * Posts JSON to ServerUrl plus "api/v1/<path>" through GonderAsync, which maps transport failures
 * and unreadable success bodies to grace-eligible LicenseException, non-success statuses to
 * LicenseApiException, and a 409 installation_pending answer to InstallationPendingException
 * carrying the enrollment. Decision endpoints pass through KararAsync, which verifies the envelope
 * with Imza.Karar; the offline endpoint verifies with Imza.Ac and compares the fingerprint.
 * Installation id, API key and fingerprint come from InstallationIdentity: EnrollAsync stores the
 * API key that ActivateAsync later sends, so enrollment has to succeed before activation can
 * present a key.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ErpLic.Core.Api;

namespace Erp.Licensing.Client;

/// <summary>
/// Yapılandırılmış lisans sunucusuna HTTP istemcisi (JSON, POST /api/v1/...). Sunucunun kararları
/// imzalı zarf olarak gelir ve <see cref="Imza"/> ile doğrulanmadan kabul edilmez. Kurulum ataması
/// da buradan yapılır, bu yüzden aynı nesne <see cref="IInstallationEnrollmentClient"/>'tır.
/// <para>Hata yanıtı: HTTP durum kodu ve {"error","message"}. Ağa ulaşılamaması grace'e uygun
/// <see cref="LicenseException"/>, sunucunun reddi <see cref="LicenseApiException"/> olur.</para>
/// </summary>
public sealed class HttpErpLicClient(ErpLicensingOptions o, InstallationIdentity kurulum, HttpClient? http = null)
    : IErpLicClient, IInstallationEnrollmentClient
{
    /// <summary>
    /// Shape of the error body; Enrollment is only looked at for a 409 installation_pending reply.
    /// </summary>
    private sealed record Hata(string? Error, string? Message, InstallationEnrollmentPayload? Enrollment);
    private sealed record KararYaniti(GrantEnvelope? Grant, DeviceCredentials? Device);

    /// <summary>
    /// Without an injected client, requests time out after 20 seconds, and the timeout arrives as
    /// TaskCanceledException, which GonderAsync treats as unreachable.
    /// </summary>
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Set both by a successful EnrollAsync and by a 409 pending reply from any endpoint.
    /// </summary>
    public InstallationEnrollmentPayload? LastEnrollment { get; private set; }

    public async Task<InstallationEnrollmentPayload> EnrollAsync(CancellationToken ct = default)
    {
        var e = await GonderAsync<InstallationEnrollmentPayload>("installations/enroll", new
        {
            installationId = kurulum.InstallationId, product = o.Product, appVersion = o.AppVersion,
            machine = Environment.MachineName
        }, ct);
        LastEnrollment = e;
        // A blank key is not written, so a key already stored survives an enrollment reply that
        // carries none.
        if (!string.IsNullOrWhiteSpace(e.ApiKey)) kurulum.ApiKey = e.ApiKey;
        return e;
    }

    public async Task<ActivationResult> ActivateAsync(CancellationToken ct = default)
    {
        var y = await GonderAsync<KararYaniti>("activate", new
        {
            apiKey = kurulum.ApiKey, installationId = kurulum.InstallationId, product = o.Product,
            appVersion = o.AppVersion, fingerprint = kurulum.Parmakizi
        }, ct);
        // The grant is verified here and throws a non-grace exception if it fails; Device may be
        // null and is passed on unchanged.
        return new ActivationResult(Imza.Karar(o, y.Grant), y.Device);
    }

    public Task<SignedGrant> ValidateAsync(DeviceCredentials device, CancellationToken ct = default)
        => KararAsync("validate", new { device, appVersion = o.AppVersion }, ct);

    public Task<SignedGrant> HeartbeatAsync(DeviceCredentials device, Guid sessionId, string? seatUser, CancellationToken ct = default)
        => KararAsync("heartbeat", new { device, sessionId, seatUser }, ct);

    public Task<SignedGrant> ConsumeAsync(DeviceCredentials device, string counter, long units, Guid operationId, CancellationToken ct = default)
        => KararAsync("consume", new { device, counter, units, operationId }, ct);

    public async Task<OfflineLicense> OfflineAsync(DeviceCredentials device, CancellationToken ct = default)
    {
        var zarf = await GonderAsync<GrantEnvelope>("offline", new { device, fingerprint = kurulum.Parmakizi }, ct);
        // The envelope is serialized again with Imza.Json because the response bytes are not kept;
        // FileOfflineStore.Write stores these bytes and later parses them back as a GrantEnvelope.
        var ham = JsonSerializer.SerializeToUtf8Bytes(zarf, Imza.Json);
        var sonuc = Imza.Ac<OfflinePayload>(o, zarf, out var p);
        // A fingerprint mismatch does not throw; it is returned as FingerprintMatches false,
        // compared case-insensitively against the installation id's "N" form.
        return sonuc == ImportResult.Imported
            ? new OfflineLicense(p!, string.Equals(p!.Fingerprint, kurulum.Parmakizi, StringComparison.OrdinalIgnoreCase), ham)
            : throw new LicenseException($"Çevrimdışı lisans doğrulanamadı: {sonuc}.", false);
    }

    public Task<RevocationPage> RevocationsAsync(DateTimeOffset? since, long sinceId, CancellationToken ct = default)
        => GonderAsync<RevocationPage>("revocations", new { since, sinceId }, ct);

    public Task ReleaseAsync(DeviceCredentials device, Guid sessionId, CancellationToken ct = default)
        => GonderAsync<JsonElement>("release", new { device, sessionId }, ct);

    /// <summary>
    /// All decision endpoints share this path, so each returned SignedGrant has passed Imza.Karar.
    /// </summary>
    private async Task<SignedGrant> KararAsync(string yol, object govde, CancellationToken ct)
        => Imza.Karar(o, (await GonderAsync<KararYaniti>(yol, govde, ct)).Grant);

    private async Task<T> GonderAsync<T>(string yol, object govde, CancellationToken ct)
    {
        // Checked on every call: an empty or relative ServerUrl fails before any network use and
        // is not grace-eligible.
        if (!Uri.TryCreate(o.ServerUrl, UriKind.Absolute, out var kok))
            throw new LicenseException("Lisans sunucusunun adresi (ErpLicensing:ServerUrl) yapılandırılmamış.", false);
        HttpResponseMessage y;
        try
        {
            y = await _http.PostAsJsonAsync(new Uri(kok, "api/v1/" + yol), govde, Imza.Json, ct).ConfigureAwait(false);
        }
        catch (Exception h) when (h is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // The filter lets the caller's own cancellation propagate untouched; a timeout or
            // connection failure becomes a grace-eligible exception.
            throw new LicenseException($"Lisans sunucusuna ulaşılamadı: {h.Message}", true, h);
        }
        // The response is disposed on every path, including the throws below.
        using (y)
        {
            if (!y.IsSuccessStatusCode)
            {
                Hata? h = null;
                // The error body is optional: a non-JSON body leaves h null and the message falls
                // back to the reason phrase.
                try { h = await y.Content.ReadFromJsonAsync<Hata>(Imza.Json, ct).ConfigureAwait(false); }
                catch (Exception e) when (e is JsonException or NotSupportedException) { }
                var kod = (int)y.StatusCode;
                // The assignment records the pending enrollment in LastEnrollment before throwing,
                // so callers can read it afterwards too.
                if (kod == 409 && h is { Error: "installation_pending", Enrollment: { } bekleyen })
                    throw new InstallationPendingException(LastEnrollment = bekleyen);
                // For example, 403 with {"error":"device_revoked"} gives "(403, device_revoked)",
                // NeedsReactivation true and no grace.
                throw new LicenseApiException(kod, h?.Error,
                    $"Lisans sunucusu isteği reddetti ({kod}{(h?.Error is { } e2 ? ", " + e2 : "")}): {h?.Message ?? y.ReasonPhrase}");
            }
            try
            {
                // A success body of JSON null comes back as null despite the non-nullable return
                // type.
                return (await y.Content.ReadFromJsonAsync<T>(Imza.Json, ct).ConfigureAwait(false))!;
            }
            catch (JsonException h)
            {
                // A malformed success body is treated like an unreachable server and stays
                // grace-eligible.
                throw new LicenseException($"Lisans sunucusunun yanıtı okunamadı: {h.Message}", true, h);
            }
        }
    }
}
