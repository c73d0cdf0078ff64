using ErpLic.Core.Api;

namespace Erp.Licensing.Client.Gate;

public interface ILicenseGate
{
    event EventHandler<LicenseStatus>? StateChanged;
    Task<LicenseStatus> GetStateAsync(CancellationToken ct = default);
    /// <summary>Lisans kullanılamıyorsa ya da modül yoksa <see cref="LicenseGateException"/> fırlatır.</summary>
    Task RequireAsync(string moduleCode, CancellationToken ct = default);
    Task<LicenseStatus> ConsumeAsync(string counter, long units, CancellationToken ct = default);
    Task<LicenseStatus> ConsumeAsync(string counter, long units, Guid operationId, CancellationToken ct = default);
    Task<LicenseStatus> RefreshAsync(CancellationToken ct = default);
}

/// <summary>Kapının kararı.</summary>
public sealed record LicenseStatus(
    LicenseState State,
    LicenseSource Source,
    LicenseGrant? Grant,
    OfflinePayload? Offline,
    DateTimeOffset CheckedAt,
    DateTimeOffset? GraceEndsAt,
    string? Reason,
    InstallationEnrollmentPayload? Enrollment)
{
    /// <summary>Yalnız Valid, Grace ve Offline kararları özellik açar.</summary>
    public bool Allowed => State is LicenseState.Valid or LicenseState.Grace or LicenseState.Offline;

    public IEnumerable<LicenseModule> Modules => Grant?.Modules ?? Offline?.Modules ?? [];

    public bool HasModule(string code) => Modules.Any(m => string.Equals(m.Code, code, StringComparison.OrdinalIgnoreCase));
}

public sealed class LicenseGateException(string message, LicenseStatus status) : LicenseException(message, false)
{
    public string? ModuleCode { get; init; }
    public LicenseStatus Status { get; } = status;
}

public sealed record SafetyValveInput(
    LicenseGrant? Grant,
    LicenseSource Source,
    OfflinePayload? Offline,
    bool OfflineFingerprintMatches,
    DateTimeOffset Now,
    DateTimeOffset? LastServerTime,
    int GraceHours,
    bool GraceEligible,
    string? LastError);

/// <summary>
/// Güvenlik valfi: eldeki karar, çevrimdışı yedek ve son hatadan kullanıcıya gösterilecek durumu
/// çıkarır.
/// <list type="bullet">
/// <item>Saat, son sunucu saatinden geri alınmışsa son sunucu saati esas alınır.</item>
/// <item>Sunucunun Active kararı TTL'i boyunca Valid'dir; sonra, son hata grace'e uygunsa
/// (sunucuya ulaşılamadı) GraceHours boyunca Grace, sunucu reddettiyse kapanır.</item>
/// <item>Active olmayan sunucu kararı kendi adıyla döner (SeatNotAvailable → SeatLimit).</item>
/// <item>Kullanılabilir karar yoksa bu kuruluma ait, süresi dolmamış çevrimdışı dosya Offline açar.</item>
/// <item>Hiçbiri yoksa NoLicense; neden son hatadır.</item>
/// </list>
/// </summary>
public static class SafetyValve
{
    public static LicenseStatus Decide(SafetyValveInput i)
    {
        var simdi = i.LastServerTime is { } s && s > i.Now ? s : i.Now;
        var g = i.Grant;
        string? neden = i.LastError;
        if (g is not null)
        {
            if (g.State != LicenseState.Active)
            {
                var durum = g.State == LicenseState.SeatNotAvailable ? LicenseState.SeatLimit : g.State;
                return new(durum, i.Source, g, null, i.Now, null, i.LastError ?? $"Lisans sunucusu kararı: {g.State}.", null);
            }
            if (g.EndsAt is { } bitis && simdi >= bitis)
                return new(LicenseState.Expired, i.Source, g, null, i.Now, null, "Lisans süresi doldu.", null);
            var gecerli = g.ServerTime.AddSeconds(Math.Max(0, g.TtlSec));
            var reddedildi = i.LastError is not null && !i.GraceEligible;
            if (simdi <= gecerli && !reddedildi)
                return new(LicenseState.Valid, i.Source, g, null, i.Now, null, null, null);
            var graceBitis = gecerli.AddHours(Math.Max(0, i.GraceHours));
            if (!reddedildi && simdi < graceBitis)
                return new(LicenseState.Grace, i.Source, g, null, i.Now, graceBitis, i.LastError, null);
            neden ??= "Lisans kararının süresi doldu; sunucuyla doğrulanamadı.";
        }
        if (i.Offline is { } o && i.OfflineFingerprintMatches && o.IssuedAt <= simdi && simdi < o.ExpiresAt)
            return new(LicenseState.Offline, LicenseSource.Offline, null, o, i.Now, null, neden, null);
        return new(LicenseState.NoLicense, i.Source, null, null, i.Now, null, neden ?? "Geçerli lisans bulunamadı.", null);
    }
}

/// <summary>
/// Arka plan turlarının gecikmeleri. Hata sonrası gecikme MinDelay'den başlayıp her hatada iki
/// katına çıkar ve verilen tabanla (TTL ya da nabız ritmi) sınırlanır; ritim, tabanın biraz altına
/// düşen titreşimle döner, böylece istemciler aynı anda gelmez ve karar süresi dolmadan yenilenir.
/// </summary>
public static class Backoff
{
    public static TimeSpan MinDelay { get; } = TimeSpan.FromSeconds(30);

    /// <summary>Bu kadar ardışık hatadan sonra devre kesici açık sayılır (yalnız uyarılır).</summary>
    public const int DevreEsigi = 5;

    public static TimeSpan Next(int failures, int baseSec, double jitter)
    {
        var tavan = Math.Max(baseSec, MinDelay.TotalSeconds);
        var sn = Math.Min(tavan, MinDelay.TotalSeconds * Math.Pow(2, Math.Clamp(failures - 1, 0, 30)));
        return Titret(sn, jitter);
    }

    public static TimeSpan Ritim(int baseSec, double jitter) => Titret(Math.Max(baseSec, MinDelay.TotalSeconds), jitter);

    public static bool IsCircuitOpen(int failures) => failures >= DevreEsigi;

    /// <summary>En çok %10 erkene çeker; sonuç hiçbir zaman MinDelay'in altına inmez.</summary>
    private static TimeSpan Titret(double sn, double jitter)
        => TimeSpan.FromSeconds(Math.Max(MinDelay.TotalSeconds, sn * (1 - 0.1 * Math.Clamp(jitter, 0, 1))));
}
