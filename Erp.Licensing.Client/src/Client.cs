/*
 * Defines the licensing client's contracts (server calls, offline store, installation enrollment)
 * and an exception hierarchy that separates failures which may open a grace window, such as an
 * unreachable server, from outright refusals. ErpLicensingOptions carries configuration plus two
 * lock-guarded sets of revoked key ids and revoked offline file ids, which Imza.Ac and the offline
 * store consult on every check. Imza.Ac verifies an envelope in a fixed order (shape, key
 * revocation, known key, ECDSA signature, JSON) and reports the first failure as an ImportResult.
 * Imza.Karar applies the same check to server responses and throws when it fails.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ErpLic.Core.Api;

namespace Erp.Licensing.Client;

/// <summary>Kararın kaynağı.</summary>
public enum LicenseSource { None, Cache, Server, Offline }

/// <summary>Cihaz kimliği: aktivasyonda sunucudan gelir, her çağrıda gönderilir.</summary>
public sealed record DeviceCredentials(Guid LicenseId, Guid DeviceId, string? Secret);

/// <summary>İmzası doğrulanmış karar ve zarfı.</summary>
public sealed record SignedGrant(GrantEnvelope Envelope, LicenseGrant Grant);

/// <summary>Aktivasyon sonucu.</summary>
public sealed record ActivationResult(SignedGrant Signed, DeviceCredentials? Device);

/// <summary>İmzası doğrulanmış çevrimdışı lisans; Raw dosyanın baytlarıdır.</summary>
public sealed record OfflineLicense(OfflinePayload Payload, bool FingerprintMatches, byte[] Raw);

/// <summary>Çevrimdışı lisansı içe aktarmanın sonucu.</summary>
public enum ImportResult { Imported, InvalidFormat, UnknownKey, BadSignature, RevokedKey, RevokedFile, Expired, OtherDevice }

public interface IErpLicClient
{
    Task<ActivationResult> ActivateAsync(CancellationToken ct = default);
    Task<SignedGrant> ValidateAsync(DeviceCredentials device, CancellationToken ct = default);
    Task<SignedGrant> HeartbeatAsync(DeviceCredentials device, Guid sessionId, string? seatUser, CancellationToken ct = default);
    Task<SignedGrant> ConsumeAsync(DeviceCredentials device, string counter, long units, Guid operationId, CancellationToken ct = default);
    Task<OfflineLicense> OfflineAsync(DeviceCredentials device, CancellationToken ct = default);
    /// <summary>
    /// The since and sinceId pair is the paging cursor; RevocationPage's NextSince and NextId are
    /// the values for the following call, and RevokedKidState keeps the same pair on disk.
    /// </summary>
    Task<RevocationPage> RevocationsAsync(DateTimeOffset? since, long sinceId, CancellationToken ct = default);
    Task ReleaseAsync(DeviceCredentials device, Guid sessionId, CancellationToken ct = default);
}

public interface IInstallationEnrollmentClient
{
    Task<InstallationEnrollmentPayload> EnrollAsync(CancellationToken ct = default);
    InstallationEnrollmentPayload? LastEnrollment { get; }
}

public interface IOfflineStore
{
    OfflineLicense? Read();
    void Write(OfflineLicense file);
    /// <summary>Bir .erplic dosyasını denetler; geçerliyse saklar, değilse nedenini döner.</summary>
    ImportResult IceAktar(byte[] content);
}

public class LicenseException : Exception
{
    /// <summary>
    /// GraceEligible is fixed at construction; subclasses choose it from the failure kind rather
    /// than letting callers set it later.
    /// </summary>
    public LicenseException(string message, bool graceEligible, Exception? inner = null) : base(message, inner)
        => GraceEligible = graceEligible;

    /// <summary>Sunucuya ulaşılamadıysa true: grace penceresi açılabilir. Sunucu reddettiyse false.</summary>
    public bool GraceEligible { get; }
}

public class LicenseApiException : LicenseException
{
    /// <summary>
    /// Only server-side trouble or throttling keeps grace open: 503 or 429 gives true, while 400,
    /// 403 or 409 gives false, so the gate may close at once on a refusal.
    /// </summary>
    public LicenseApiException(int statusCode, string? error, string message)
        : base(message, statusCode >= 500 || statusCode == 429)
    {
        StatusCode = statusCode;
        Error = error;
    }

    public int StatusCode { get; }
    public string? Error { get; }
    /// <summary>Cihaz kimliği sunucuda yok ya da silinmiş: yeniden aktivasyon gerekir.</summary>
    public bool NeedsReactivation => Error is "device_unknown" or "device_revoked";
}

public sealed class InstallationPendingException : LicenseException
{
    /// <summary>
    /// Always not grace-eligible, because the server answered; the installation just has no license
    /// assigned yet, and Enrollment carries the pairing details to show.
    /// </summary>
    public InstallationPendingException(InstallationEnrollmentPayload enrollment)
        : base("Kurulum lisans ataması bekliyor.", false) => Enrollment = enrollment;

    public InstallationEnrollmentPayload Enrollment { get; }
}

public sealed class ErpLicensingOptions
{
    /// <summary>
    /// One lock guards both sets, so adds and lookups from background refreshes and user calls
    /// never interleave on a HashSet.
    /// </summary>
    private readonly Lock _kilit = new();
    /// <summary>
    /// Ordinal comparison means key ids "K1" and "k1" are different entries.
    /// </summary>
    private readonly HashSet<string> _iptalliKidler = new(StringComparer.Ordinal);
    private readonly HashSet<string> _iptalliDosyalar = new(StringComparer.Ordinal);

    /// <summary>Lisans sunucusunun adresi.</summary>
    public string ServerUrl { get; set; } = "";
    public string Product { get; set; } = "";
    public string? AppVersion { get; set; }
    /// <summary>
    /// Güvenilen imza anahtarları: kid → ECDSA P-256 açık anahtarı (PEM). Yalnız bunlarla imzalı karar
    /// geçerlidir. Üreticinin anahtarlarıdır, kütüphaneye aittir: yapılandırma ekleyemez; hiçbiri gönderilmez.
    /// </summary>
    internal Dictionary<string, string> PublicKeys { get; } = new(StringComparer.Ordinal);

    public string CacheFile { get; set; } = "";
    public string OfflineFile { get; set; } = "";
    public string RevokedFile { get; set; } = "";
    public string InstallationFile { get; set; } = "";

    /// <summary>
    /// Hours of grace counted after a decision's TTL runs out; 72 by default.
    /// </summary>
    public int GraceHours { get; set; } = 72;
    /// <summary>
    /// Heartbeat, seat renewal and seat start wait are all in seconds.
    /// </summary>
    public int HeartbeatSec { get; set; } = 3600;
    public int SeatRenewSec { get; set; } = 300;
    public int SeatStartWaitSec { get; set; } = 5;
    public bool SeatAtSessionStart { get; set; }
    public bool SeatlessSession { get; set; }
    public string? SeatUser { get; set; }
    public bool AutomaticEnrollment { get; set; } = true;

    /// <summary>İptal edilmiş imza anahtarlarını ekler; bir şey değiştiyse true.</summary>
    public bool KidIptalEt(IEnumerable<string> kids) => Ekle(_iptalliKidler, kids);

    /// <summary>İptal edilmiş çevrimdışı dosya kimliklerini ekler; bir şey değiştiyse true.</summary>
    public bool DosyaIptalEt(IEnumerable<string> files) => Ekle(_iptalliDosyalar, files);

    public bool KidIptalliMi(string kid) { lock (_kilit) return _iptalliKidler.Contains(kid); }
    public bool DosyaIptalliMi(string file) { lock (_kilit) return _iptalliDosyalar.Contains(file); }
    /// <summary>
    /// The collection expression copies the set under the lock, so callers can enumerate the
    /// snapshot while other threads keep adding.
    /// </summary>
    public IReadOnlyCollection<string> IptalliKidler() { lock (_kilit) return [.. _iptalliKidler]; }
    public IReadOnlyCollection<string> IptalliDosyalar() { lock (_kilit) return [.. _iptalliDosyalar]; }

    /// <summary>
    /// Returns false for an empty input or when every item was already present.
    /// </summary>
    private bool Ekle(HashSet<string> set, IEnumerable<string> items)
    {
        var degisti = false;
        lock (_kilit)
        {
            // Uses |= rather than short-circuiting so every item is added even after the first
            // change; adding {"k1","k2"} when only k1 is known gives false then true, so the
            // result is true.
            foreach (var i in items) degisti |= set.Add(i);
        }
        return degisti;
    }
}

/// <summary>
/// İmza denetimi: zarfın yükü yalnız güvenilen, iptal edilmemiş bir anahtarla imzalıysa açılır.
/// </summary>
public static class Imza
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reads) plus enums as strings, so "Active"
    /// maps to LicenseState.Active; the HTTP client and all file stores share these settings, so
    /// disk and wire use one format.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>Zarfı doğrular ve yükü çözer; doğrulanamazsa nedeni döner.</summary>
    public static ImportResult Ac<T>(ErpLicensingOptions o, GrantEnvelope? e, out T? yuk) where T : class
    {
        // yuk stays null on every path except Imported.
        yuk = null;
        // A missing signature is not rejected here; it becomes an empty byte array below and fails
        // verification as BadSignature.
        if (e is null || string.IsNullOrEmpty(e.Kid) || string.IsNullOrEmpty(e.Payload)) return ImportResult.InvalidFormat;
        // Revocation is checked before key lookup, so a revoked id reports RevokedKey even when
        // its public key is still listed.
        if (o.KidIptalliMi(e.Kid)) return ImportResult.RevokedKey;
        if (!o.PublicKeys.TryGetValue(e.Kid, out var pem) || string.IsNullOrWhiteSpace(pem)) return ImportResult.UnknownKey;
        try
        {
            // The signature covers the decoded payload bytes, not the base64 text.
            var veri = Convert.FromBase64String(e.Payload);
            using var ec = ECDsa.Create();
            // A PEM that cannot be read throws and ends in the catch below as BadSignature.
            ec.ImportFromPem(pem);
            if (!ec.VerifyData(veri, Convert.FromBase64String(e.Signature ?? ""), HashAlgorithmName.SHA256))
                return ImportResult.BadSignature;
            // The payload is parsed only after the signature checks out, so unsigned JSON never
            // reaches the caller.
            yuk = JsonSerializer.Deserialize<T>(veri, Json);
            // A signed payload of JSON null deserializes to null and is reported as InvalidFormat.
            return yuk is null ? ImportResult.InvalidFormat : ImportResult.Imported;
        }
        catch (Exception h) when (h is FormatException or JsonException or CryptographicException or ArgumentException)
        {
            // Bad base64, an unreadable key, or unparsable JSON inside a correctly signed payload
            // all collapse to BadSignature; exceptions of other types propagate.
            return ImportResult.BadSignature;
        }
    }

    /// <summary>Sunucudan gelen zarfı karara çevirir; doğrulanamayan karar reddedilir.</summary>
    public static SignedGrant Karar(ErpLicensingOptions o, GrantEnvelope? e)
        => Ac<LicenseGrant>(o, e, out var g) == ImportResult.Imported
            ? new SignedGrant(e!, g!)
            : throw new LicenseException($"Lisans kararının imzası doğrulanamadı (kid {e?.Kid}).", false);
}
