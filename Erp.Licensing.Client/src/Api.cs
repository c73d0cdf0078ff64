namespace ErpLic.Core.Api;

/// <summary>
/// Lisans durumu. Sunucu kararı Active/SeatNotAvailable/Expired/... gönderir; güvenlik valfinin
/// kararı eklentinin okuduğu adlarla (Valid, Grace, Offline, SeatLimit, NoLicense...) döner.
/// </summary>
public enum LicenseState
{
    PendingActivation,
    Active,
    SeatNotAvailable,
    Valid,
    Grace,
    Offline,
    Expired,
    SeatLimit,
    DeviceLimit,
    Suspended,
    Revoked,
    NotStarted,
    NoLicense
}

/// <summary>Lisanstaki bir modül.</summary>
public sealed record LicenseModule(string Code);

/// <summary>Lisanstaki koltuklar.</summary>
public sealed record SeatInfo(int Max, int Used);

/// <summary>Sunucunun imzalı kararının içeriği.</summary>
public sealed record LicenseGrant
{
    public LicenseState State { get; init; }
    public string? Plan { get; init; }
    public string? Customer { get; init; }
    public DateTimeOffset? EndsAt { get; init; }
    public DateTimeOffset ServerTime { get; init; }
    public int TtlSec { get; init; }
    public int SorguAraligiSec { get; init; }
    public SeatInfo? Seats { get; init; }
    public IReadOnlyList<LicenseModule> Modules { get; init; } = [];
}

/// <summary>İmzalı zarf: Payload (base64 JSON) Kid anahtarıyla ECDSA P-256/SHA-256 imzalıdır.</summary>
public sealed record GrantEnvelope(string Kid, string Payload, string Signature);

/// <summary>Çevrimdışı lisans dosyasının içeriği.</summary>
public sealed record OfflinePayload
{
    public string FileId { get; init; } = "";
    public string? Fingerprint { get; init; }
    public DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public IReadOnlyList<LicenseModule> Modules { get; init; } = [];
}

/// <summary>Kurulum ataması (eşleştirme) yanıtı.</summary>
public sealed record InstallationEnrollmentPayload
{
    public string? State { get; init; }
    public string? ApiKey { get; init; }
    public Guid? LicenseId { get; init; }
    public Guid? DeviceId { get; init; }
    public string? PairingCode { get; init; }
    public string? PairingUrl { get; init; }
    public DateTimeOffset PairingExpiresAt { get; init; }
}

/// <summary>İptal listesinin bir sayfası.</summary>
public sealed record RevocationPage(IReadOnlyList<RevocationItem> Items, DateTimeOffset? NextSince, long NextId, bool Truncated);

/// <summary>İptal kaydı: Kind "Kid" (imza anahtarı) ya da "Offline" (dosya kimliği).</summary>
public sealed record RevocationItem(string? Kind, string? TargetKey);
