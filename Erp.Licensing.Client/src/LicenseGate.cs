/*
 * Decides whether the product may run a licensed operation by keeping the latest signed grant,
 * device credentials, offline backup and revocation lists in memory, with every field read and
 * written under _kilit. The first call to any public method runs Baslat, which loads persisted
 * revocations, the cache and the offline store and fires a one-shot timer. Each background pass
 * (ArkaPlanAsync → TazeleAsync) enrolls, activates, validates or heartbeats, then re-arms the
 * timer through Planla. Network rounds are serialized by the _ag semaphore, results go through
 * BasariyiIsle or HatayiIsle, and Hesapla builds the status that Bildir announces. A second
 * one-shot timer renews the seat lease once a heartbeat returns Active, and disposal cancels both
 * timers and tries to release the seat.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Erp.Licensing.Client.Cache;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Erp.Licensing.Client.Gate;

/// <summary>
/// Singleton gate. Arka plan tazeleme, çevrimdışı yedek, grace ve modül kontrolü.
/// Ürün her işleminden önce <c>RequireAsync(module)</c> bekler; ilk canlılık
/// sinyali için en fazla <see cref="ErpLicensingOptions.SeatStartWaitSec"/> beklenir.
/// </summary>
public sealed class LicenseGate : ILicenseGate, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Set once in the constructor; _iptalDepo is the only dependency that may stay null, so every
    /// use of it goes through the null-conditional operator.
    /// </summary>
    private readonly IErpLicClient _istemci;
    private readonly ErpLicensingOptions _o;
    private readonly ILicenseCache _onbellek;
    private readonly IOfflineStore _cevrimdisiDepo;
    private readonly IRevokedKidStore? _iptalDepo;
    private readonly ILogger _log;
    private readonly TimeProvider _saat;

    /// <summary>
    /// Admits one network round at a time: TazeleAsync, ConsumeAsync and KoltukTuruAsync each wait
    /// on it, so a validation, a consumption and a lease renewal never overlap. It is separate from
    /// _kilit because it is held across awaits, which a lock statement cannot be.
    /// </summary>
    private readonly SemaphoreSlim _ag = new(1, 1);
    /// <summary>
    /// Guards the mutable fields below; it is held only for short synchronous sections and never
    /// across an await.
    /// </summary>
    private readonly Lock _kilit = new();
    /// <summary>
    /// Cancelled on disposal; its token is passed to background rounds and it is checked before
    /// each timer callback does work and before re-arming.
    /// </summary>
    private readonly CancellationTokenSource _kapanis = new();
    // Oturum kimliği: nabız ve bırakma aynı kimliği kullanır. Kilit altında (_kilit).
    private Guid _oturum = Guid.NewGuid(); // oturum kimliği (koltuk sahipliği)
    /// <summary>
    /// Completed at the end of every background pass, whatever the outcome, so only the first pass
    /// has an effect. Continuations run asynchronously so awaiting callers do not run inline on the
    /// timer thread before Planla re-arms the loop.
    /// </summary>
    private readonly TaskCompletionSource _ilkTur = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Makes Baslat run only once; together with _atildi, which both dispose methods set, it also
    /// prevents a start after disposal.
    /// </summary>
    private bool _baslatildi;
    private bool _atildi;
    private bool _oturumBasiTamam; // bu oturumda ilk doğrulama denendi mi (kilit altında)
    private bool _koltukAlindi;    // kilit altında
    /// <summary>
    /// Created at most once, by KoltukSonucunuIsle, and re-armed by each lease round.
    /// </summary>
    private ITimer? _koltukZamanlayici;

    // Tüm alanlar yalnız kilit altında okunup yazılır.
    private SignedGrant? _grant;
    /// <summary>
    /// Cache after loading from the cache, Server after a successful call, None when the grant is
    /// dropped.
    /// </summary>
    private LicenseSource _kaynak = LicenseSource.None;
    private DeviceCredentials? _kimlik;
    private OfflineLicense? _cevrimdisi;
    /// <summary>
    /// Only moves forward; BasariyiIsle keeps the later of the stored and the received server time.
    /// </summary>
    private DateTimeOffset? _sonSunucuSaati;
    private string? _sonHata;
    /// <summary>
    /// Reset to 0 on each success and incremented on each handled LicenseException; a nonzero value
    /// forces validation and switches Planla to error backoff.
    /// </summary>
    private int _hataSayaci;
    /// <summary>
    /// Starts true, then follows the GraceEligible flag of the last error; a pending enrollment
    /// sets it to false.
    /// </summary>
    private bool _graceUygun = true;
    private bool _dogrulandi;
    private ITimer? _zamanlayici;
    /// <summary>
    /// Revocation cursor (time plus id); it is stored and persisted only after a poll has reached a
    /// non-truncated page.
    /// </summary>
    private DateTimeOffset? _iptalSince;
    private long _iptalSinceId;
    private ErpLic.Core.Api.InstallationEnrollmentPayload? _enrollment;
    /// <summary>
    /// Set to now plus RitimSec() after each success; DogrulamaZamani compares the clock against
    /// it.
    /// </summary>
    private DateTimeOffset? _sonrakiDogrulama; // bir sonraki planlı doğrulama zamanı
    /// <summary>
    /// Starts as PendingActivation, so a first computed status in that state raises no StateChanged
    /// event.
    /// </summary>
    private ErpLic.Core.Api.LicenseState _sonBildirilen = ErpLic.Core.Api.LicenseState.PendingActivation;
    /// <summary>
    /// Base delay in seconds between rounds while the server reports SeatNotAvailable in a
    /// seat-at-start session.
    /// </summary>
    private const int KoltukBeklemeSec = 120;  // koltuk bekleniyorken yoklama

    /// <summary>İptal listesi yoklamasının yaklaşık ritmi (saat aralığı; sunucu önerisi yok).</summary>
    private static readonly TimeSpan IptalRitmi = TimeSpan.FromHours(6);

    /// <summary>
    /// Only stores dependencies; no I/O and no timer start happen here, because loading and the
    /// first round wait for Baslat on the first public call. Logger and clock fall back to a null
    /// logger and the system clock.
    /// </summary>
    public LicenseGate(
        IErpLicClient client,
        ErpLicensingOptions options,
        ILicenseCache cache,
        IOfflineStore offlineStore,
        ILogger<LicenseGate>? logger = null,
        TimeProvider? clock = null,
        IRevokedKidStore? revokedKids = null)
    {
        _istemci = client ?? throw new ArgumentNullException(nameof(client));
        _o = options ?? throw new ArgumentNullException(nameof(options));
        _onbellek = cache ?? throw new ArgumentNullException(nameof(cache));
        _cevrimdisiDepo = offlineStore ?? throw new ArgumentNullException(nameof(offlineStore));
        _log = logger ?? NullLogger<LicenseGate>.Instance;
        _saat = clock ?? TimeProvider.System;
        _iptalDepo = revokedKids;
    }

    /// <inheritdoc />
    public event EventHandler<LicenseStatus>? StateChanged;

    /// <inheritdoc />
    public Task<LicenseStatus> GetStateAsync(CancellationToken ct = default)
    {
        // Idempotent: after the first call this only takes and releases the lock.
        Baslat();
        // Koltuk gerekiyorsa ilk birkaç saniyeyi bekle (varsayılan akış); bekleme
        // sinyal gelmese de zaman aşımıyla devam eder.
        if (_o.SeatAtSessionStart && _o.SeatStartWaitSec > 0 && !_ilkTur.Task.IsCompleted)
        {
            // Waiting happens only when a seat is taken at session start, a positive wait is
            // configured and the first pass has not finished; otherwise the current decision is
            // returned synchronously.
            return IlkTuruBekleyerekAsync(ct);
        }
        return Task.FromResult(Hesapla());
    }

    private async Task<LicenseStatus> IlkTuruBekleyerekAsync(CancellationToken ct)
    {
        try
        {
            // A timeout raises TimeoutException, which is logged below; cancellation through ct is
            // not caught and reaches the caller. Example: with SeatStartWaitSec 5 and a first pass
            // that takes 8 s, the caller gets after 5 s whatever Hesapla holds then, such as a
            // cache-based decision.
            await _ilkTur.Task.WaitAsync(TimeSpan.FromSeconds(_o.SeatStartWaitSec), ct)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _log.LogInformation("İlk lisans turu {Sn} sn içinde bitmedi; eldeki kararla devam ediliyor.",
                _o.SeatStartWaitSec);
        }
        // The _ilkTur task is only ever completed with TrySetResult, so awaiting it never throws
        // from the task itself.
        return Hesapla();
    }

    /// <inheritdoc />
    public async Task RequireAsync(string moduleCode, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleCode);
        // Contacts no server itself beyond starting the loop; it judges the decision the
        // background rounds have produced, waiting up to SeatStartWaitSec on the first call.
        var s = await GetStateAsync(ct).ConfigureAwait(false);
        if (!s.Allowed)
        {
            throw new LicenseGateException(
                s.Reason ?? $"Lisans kullanılamıyor (durum {s.State}).", s) { ModuleCode = moduleCode };
        }
        // The module is checked only after the licence as a whole is allowed, so a blocked licence
        // always reports its reason rather than a missing module.
        if (!s.HasModule(moduleCode))
        {
            throw new LicenseGateException(
                $"Bu özellik için '{moduleCode}' modülü lisanslı değil.", s) { ModuleCode = moduleCode };
        }
    }

    /// <inheritdoc />
    public Task<LicenseStatus> ConsumeAsync(
        string counter, long units, CancellationToken ct = default)
        => ConsumeAsync(counter, units, Guid.NewGuid(), ct);

    /// <inheritdoc />
    public async Task<LicenseStatus> ConsumeAsync(
        string counter, long units, Guid operationId, CancellationToken ct = default)
    {
        // Arguments are checked before Baslat, so invalid calls never start the background loop.
        ArgumentException.ThrowIfNullOrWhiteSpace(counter);
        if (units <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(units), "units pozitif olmalı.");
        }
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException("operationId boş olamaz.", nameof(operationId));
        }
        Baslat();

        // Consumption needs device credentials; without them the call cannot identify the device.
        var kimlik = KimlikAl();
        if (kimlik is null)
        {
            // Henüz etkinleşmemiş: önce kimliği hazırla, sonra say.
            await TazeleAsync(ct).ConfigureAwait(false);
            // The unforced TazeleAsync may have activated the device; if it still yields no
            // credentials, the consume endpoint is not called and the current status is returned.
            kimlik = KimlikAl();
            if (kimlik is null)
            {
                return Hesapla();
            }
        }

        // Taken only after TazeleAsync has acquired and released _ag itself; SemaphoreSlim is not
        // reentrant, so the two waits must stay sequential.
        await _ag.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var sonuc = await _istemci
                .ConsumeAsync(kimlik, counter, units, operationId, ct)
                .ConfigureAwait(false);
            // The consume response is treated like a validation: it replaces the grant, resets the
            // error counter and may be written to the cache.
            BasariyiIsle(sonuc, kimlik, LicenseSource.Server);
        }
        catch (LicenseException ex)
        {
            // A failed consumption is counted like any other failed round, so it also affects the
            // next scheduling delay.
            HatayiIsle(ex);
        }
        finally
        {
            _ag.Release();
        }
        // Runs after releasing _ag so StateChanged subscribers are not called while the network
        // semaphore is held.
        return Bildir();
    }

    /// <inheritdoc />
    public async Task<LicenseStatus> RefreshAsync(CancellationToken ct = default)
    {
        Baslat();
        // Forced: it validates regardless of the schedule and runs enrollment, and an enrollment
        // error may reach the caller (see the catch filter in TazeleAsync).
        await TazeleAsync(ct, zorla: true).ConfigureAwait(false);
        return Bildir();
    }

    // ---------------- tazeleme döngüsü ----------------

    private void Baslat()
    {
        lock (_kilit)
        {
            // Disposal before the first start leaves the gate without a loop; later calls only
            // compute from empty state.
            if (_baslatildi || _atildi)
            {
                return;
            }
            _baslatildi = true;

            // Persisted revocations are reapplied to _o and the cursor restored, so the next poll
            // continues from the last completed one.
            var iptaller = _iptalDepo?.Read();
            if (iptaller is not null)
            {
                _o.KidIptalEt(iptaller.Kids);
                if (iptaller.Files is { } dosyalari)
                {
                    _o.DosyaIptalEt(dosyalari);
                }
                _iptalSince = iptaller.Since;
                _iptalSinceId = iptaller.SinceId;
            }

            // The cache supplies grant, credentials and last server time, but _dogrulandi stays
            // false, so the first round still contacts the server.
            var kayit = _onbellek.Read();
            if (kayit is not null)
            {
                _grant = kayit.Signed;
                _kimlik = kayit.Device;
                _kaynak = LicenseSource.Cache;
                _sonSunucuSaati = kayit.LastServerTime;
            }
            // The offline store is read even when the cache is empty, so a backup can be used
            // before any successful call.
            _cevrimdisi = _cevrimdisiDepo.Read();
        }

        // Created disarmed and armed on a separate line so that _zamanlayici is assigned before
        // the callback can run; Planla re-arms through this field and would find it null
        // otherwise. The returned task is discarded because ArkaPlanAsync handles its own
        // exceptions.
        _zamanlayici = _saat.CreateTimer(
            static nesne => _ = ((LicenseGate)nesne!).ArkaPlanAsync(), this,
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // İlk turu hemen başlat: çağıran beklesin ya da beklemesin,
        // aynı turu iki kez koşturmadan.
        _zamanlayici.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
    }

    private async Task ArkaPlanAsync()
    {
        // A callback that fires after cancellation does nothing and, because it returns before the
        // finally block, does not re-arm.
        if (_kapanis.IsCancellationRequested)
        {
            return;
        }
        try
        {
            // Unforced: validation happens only when DogrulamaZamani says so.
            await TazeleAsync(_kapanis.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // kapanış
        }
        catch (Exception ex)
        {
            // Zamanlayıcı geri çağrısı asla yakalanmamalı: aksi hâlde döngü o defa kırılır.
            _log.LogWarning(ex, "Lisans arka plan tazelemesi beklenmedik hata ile bitti.");
        }
        finally
        {
            // Releases callers waiting in GetStateAsync; for every pass after the first this is a
            // no-op.
            _ilkTur.TrySetResult();
            // In finally so the loop re-arms after success, failure or cancellation; Planla itself
            // stops when shutdown has begun.
            Planla();
        }
    }

    /// <summary>
    /// Chooses the next one-shot delay in a fixed priority: pending enrollment, then error backoff,
    /// then the normal rhythm. Example: no errors, no pending enrollment or seat wait and
    /// RitimSec() 300 gives a base of min(300, 21600) = 300 s passed to Backoff.Ritim with a random
    /// factor; with three errors, a grant TTL of 0 and HeartbeatSec 60, Backoff.Next(3, 60, r) is
    /// used instead.
    /// </summary>
    private void Planla()
    {
        if (_kapanis.IsCancellationRequested || _atildi)
        {
            return;
        }
        int hata;
        int temelRitim;
        int ritim;
        bool enrollmentBekliyor;
        bool koltukBekliyor;
        lock (_kilit)
        {
            hata = _hataSayaci;
            // Hata sonrası geri çekilme sunucunun verdiği süreye (TTL) dayanır;
            // yoksa yapılandırılmış nabız ritmi kullanılır.
            var sorgu = _grant?.Grant.TtlSec ?? 0;
            // temelRitim feeds only the error backoff; the normal rhythm comes from RitimSec.
            temelRitim = sorgu > 0 ? sorgu : _o.HeartbeatSec;
            ritim = RitimSec();
            var st = _enrollment?.State;
            // Compared case-insensitively, the same way Hesapla compares it.
            enrollmentBekliyor = string.Equals(st, "Pending", StringComparison.OrdinalIgnoreCase);
            koltukBekliyor = KoltukBekliyor();
        }
        var temel = enrollmentBekliyor
            ? (int)Backoff.MinDelay.TotalSeconds
            : koltukBekliyor ? KoltukBeklemeSec : Math.Min(ritim, (int)IptalRitmi.TotalSeconds);
        // A pending enrollment always polls after Backoff.MinDelay, even when errors have been
        // counted.
        var gecikme = enrollmentBekliyor ? Backoff.MinDelay
            : hata > 0 ? Backoff.Next(hata, temelRitim, Random.Shared.NextDouble())
            : Backoff.Ritim(temel, Random.Shared.NextDouble());
        // Devre kesici: sunucu uzun süredir erişilemiyorsa uyar.
        if (Backoff.IsCircuitOpen(hata))
        {
            // Logged on every scheduling while Backoff.IsCircuitOpen reports true for the current
            // count; the delay is still applied as computed.
            _log.LogWarning(
                "Lisans sunucusuna {Sayi} kez ulaşılamadı; devre kesici açık, sonraki deneme {Gecikme}.",
                hata, gecikme);
        }
        try
        {
            // One-shot due time with no period, so the next round starts only after this one has
            // finished and re-armed.
            _zamanlayici?.Change(gecikme, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // Dispose sırasında yarışma: zamanlayıcı az önce bırakıldı; durum zaten
            // kapanmış, yeniden planlanacak bir şey yok.
        }
    }

    /// <summary>
    /// Doğrulama aralığı (saniye) için güven üst sınırı: sunucunun imzalı,
    /// başarılı karardaki önerisi; yoksa yapılandırma.
    /// </summary>
    private int RitimSec()
    {
        // Every caller holds _kilit when it runs this, because it reads _grant. Example: TtlSec
        // 600 and SorguAraligiSec 0 give 300; SorguAraligiSec 900 is cut to 300; TtlSec 0,
        // HeartbeatSec 120 and no interval give 60.
        var g = _grant?.Grant;
        if (g is null)
        {
            // Karar henüz yokken nabız ritmi.
            return _o.HeartbeatSec <= 0 ? (int)Backoff.MinDelay.TotalSeconds : _o.HeartbeatSec;
        }
        var ttl = g.TtlSec > 0 ? g.TtlSec : _o.HeartbeatSec;
        var aciklik = g.SorguAraligiSec > 0 ? g.SorguAraligiSec : ttl / 2;
        // Sorgu aralığı TTL'in yarısını aşamaz; yoksa geçerlilik bitmeden
        // yenilenemeyebilir.
        if (ttl > 0 && aciklik > ttl / 2)
        {
            aciklik = ttl / 2;
        }
        return aciklik;
    }

    /// <summary>
    /// Doğrulama şimdi mi gerekli? Henüz doğrulanmamışsa, karar yoksa, hata
    /// varsa, koltuk bekleniyorsa ya da planlı doğrulama zamanı geldiyse.
    /// </summary>
    private bool DogrulamaZamani()
    {
        // Any unverified, missing, failing or seat-waiting state forces a call; only a healthy
        // verified grant waits for its scheduled time.
        lock (_kilit)
        {
            if (!_dogrulandi || _grant is null || _hataSayaci > 0 || KoltukBekliyor())
            {
                return true;
            }
            // With no scheduled time recorded, validation is due.
            return _sonrakiDogrulama is not { } son || _saat.GetUtcNow() >= son;
        }
    }

    /// <summary>Sunucu koltuk bekliyor kararı verdiyse uygun ritimde yokla.</summary>
    private bool KoltukBekliyor()
    {
        // All callers invoke this inside lock (_kilit), since it reads _grant.
        if (!_o.SeatAtSessionStart)
        {
            return false;
        }
        var s = _grant;
        return s is not null && s.Grant.State == ErpLic.Core.Api.LicenseState.SeatNotAvailable;
    }

    /// <summary>Oturum kimliğini kilit altında oku (koltuk kiralayan noktaların tek okuma yolu).</summary>
    private Guid Oturum()
    {
        // Heartbeats and the release in DisposeAsync read the session id through this method
        // because UnutKimlik may replace it concurrently.
        lock (_kilit)
        {
            return _oturum;
        }
    }
    private bool KoltukAlindiMi()
    {
        lock (_kilit)
        {
            return _koltukAlindi;
        }
    }

    /// <summary>
    /// Başarılı bir nabızdan sonra çağrılır: koltuk kirasını yenileyen
    /// zamanlayıcıyı bir kez kurar.
    /// </summary>
    private void KoltukSonucunuIsle(SignedGrant nabiz)
    {
        // The preconditions come from options and the given grant only, so they are checked before
        // taking the lock.
        if (nabiz.Grant.State != ErpLic.Core.Api.LicenseState.Active
            || !_o.SeatAtSessionStart
            || string.IsNullOrWhiteSpace(_o.SeatUser)
            || _o.SeatRenewSec <= 0)
        {
            return;
        }
        lock (_kilit)
        {
            // _koltukAlindi is set once and never cleared in this class, so at most one lease
            // timer exists per gate.
            if (_koltukAlindi || _atildi)
            {
                return;
            }
            _koltukAlindi = true;
            // Created inside the lock together with the flag, so two concurrent successful
            // heartbeats cannot both create a timer.
            _koltukZamanlayici = _saat.CreateTimer(
                static n => _ = ((LicenseGate)n!).KoltukTuruAsync(), this,
                KoltukGecikmesi(), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// A new random factor is drawn for every round, so renewals do not run at a fixed interval.
    /// </summary>
    private TimeSpan KoltukGecikmesi()
        => Backoff.Ritim(_o.SeatRenewSec, Random.Shared.NextDouble());

    private async Task KoltukTuruAsync()
    {
        if (_kapanis.IsCancellationRequested)
        {
            return;
        }
        try
        {
            var ct = _kapanis.Token;
            // Shares _ag with the refresh loop, so a renewal waits for a running validation and
            // vice versa.
            await _ag.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Credentials may have been forgotten by UnutKimlik; the round is then skipped but
                // still re-armed below.
                var kimlik = KimlikAl();
                if (kimlik is not null)
                {
                    await KirayiYenileAsync(kimlik, ct).ConfigureAwait(false);
                }
            }
            finally { _ag.Release(); }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Koltuk kirası turu beklenmedik hata ile bitti.");
        }
        finally
        {
            // Re-armed after any outcome unless shutdown has begun; a timer disposed in the
            // meantime is tolerated.
            if (!_kapanis.IsCancellationRequested && !_atildi)
            {
                try
                {
                    _koltukZamanlayici?.Change(
                        KoltukGecikmesi(), Timeout.InfiniteTimeSpan);
                }
                catch (ObjectDisposedException) { }
            }
        }
    }

    /// <summary>
    /// The heartbeat result is only inspected for logging; it does not pass through BasariyiIsle,
    /// so a failed renewal leaves the stored grant and the error counter untouched.
    /// </summary>
    private async Task KirayiYenileAsync(DeviceCredentials kimlik, CancellationToken ct)
    {
        try
        {
            var n = await NabizAsync(kimlik, ct).ConfigureAwait(false);
            if (n.Grant.State != ErpLic.Core.Api.LicenseState.Active)
            {
                _log.LogWarning(
                    "Koltuk kirası yenilenemedi ({Durum}); açık oturum sürüyor, yeniden denenecek.",
                    n.Grant.State);
            }
        }
        catch (LicenseException ex)
        {
            _log.LogWarning("Koltuk kirası yenilenemedi ({Mesaj}); açık oturum sürüyor, yeniden denenecek.", ex.Message);
        }
    }

    /// <summary>
    /// Nabız için tek çağrı noktası: oturum kimliği burada, kilitli okuyucu
    /// (<see cref="Oturum"/>) ile geçirilir; koltuk kullanıcısı varsa eklenir.
    /// </summary>
    private Task<SignedGrant> NabizAsync(DeviceCredentials kimlik, CancellationToken ct)
        => _istemci.HeartbeatAsync(kimlik, Oturum(),
            string.IsNullOrWhiteSpace(_o.SeatUser) ? null : _o.SeatUser, ct);

    private async Task TazeleAsync(CancellationToken ct, bool zorla = false)
    {
        // The whole round, enrollment included, runs inside _ag; every return below passes through
        // the finally release.
        await _ag.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            bool ilkTurMu;
            lock (_kilit)
            {
                // The first round of a seat-at-start session counts until _oturumBasiTamam is set
                // after a successful call, so failed rounds keep retrying enrollment.
                ilkTurMu = _o.SeatAtSessionStart && !_oturumBasiTamam;
            }

            // Kurulum ataması doğrulama/nabızdan önce tamamlanır.
            if ((zorla || ilkTurMu) && _o.AutomaticEnrollment)
            {
                // Enrollment runs only when the client also implements
                // IInstallationEnrollmentClient; otherwise the round goes straight to activation
                // or validation.
                if (_istemci is IInstallationEnrollmentClient assignmentClient)
                {
                    try
                    {
                        var enrollment = await assignmentClient.EnrollAsync(ct).ConfigureAwait(false);
                        lock (_kilit) { _enrollment = enrollment; }
                        // An enrollment without an API key means no licence is assigned yet: the
                        // gate enters the pending state and this round neither activates nor
                        // validates.
                        if (string.IsNullOrWhiteSpace(enrollment.ApiKey))
                        {
                            BeklemeyiIsle(enrollment);
                            return;
                        }
                        var kayit = KimlikAl();
                        // Atama başka bir lisansa ya da cihaza işaret ediyorsa
                        // kayıtlı kimlik unutulur.
                        if (kayit is not null
                            && ((enrollment.LicenseId is { } licenseId && kayit.LicenseId != licenseId)
                                || (enrollment.DeviceId is { } deviceId && kayit.DeviceId != deviceId)))
                        {
                            // Forgetting the credentials here makes the KimlikAl check below find
                            // none, so the same round activates against the new assignment.
                            UnutKimlik();
                        }
                    }
                    catch (InstallationPendingException bekleyen)
                    {
                        BeklemeyiIsle(bekleyen.Enrollment);
                        return;
                    }
                    catch (LicenseException assignmentError) when (!zorla
                        || assignmentError.GraceEligible && KimlikAl() is not null)
                    {
                        _log.LogWarning("Kurulum ataması yenilenemedi; kayıtlı cihaz kimliğiyle devam ediliyor.");
                    }
                }
            }

            // Read again after enrollment, which may have forgotten the credentials.
            var kimlik = KimlikAl();
            if (kimlik is null)
            {
                // No credentials: activation replaces validation for this round.
                await AktiveAsync(ct).ConfigureAwait(false);
            }
            else
            {
                try
                {
                    // Doğrulama yalnız zorlanınca ya da zamanı gelince yapılır
                    // (bkz. DogrulamaZamani); aksi hâlde yalnız iptaller yoklanır.
                    if (zorla || DogrulamaZamani())
                    {
                        // İlk turda ve koltuk kirası sürerken doğrulama, diğer
                        // turlarda (koltuklu oturumda) nabız kullanılır.
                        var ilk = !Dogrulandi();
                        // Once the lease timer exists, renewals come from KoltukTuruAsync, so the
                        // loop validates instead of heartbeating.
                        var koltukVar = KoltukAlindiMi();
                        // Example: a verified gate without a lease in a session that is not
                        // seatless heartbeats; the first round, a leased session or a seatless one
                        // validates.
                        var nabizMi = !ilk && !koltukVar && !_o.SeatlessSession;
                        SignedGrant s;
                        if (nabizMi)
                        {
                            s = await NabizAsync(kimlik, ct).ConfigureAwait(false);
                        }
                        else
                        {
                            s = await _istemci.ValidateAsync(kimlik, ct).ConfigureAwait(false);
                        }
                        if (ilk && !koltukVar && _o.SeatAtSessionStart
                            && s.Grant.State == ErpLic.Core.Api.LicenseState.Active)
                        {
                            // Açılışta koltuk: doğrulama başarılıysa nabızla koltuk alınır.
                            s = await NabizAsync(kimlik, ct).ConfigureAwait(false);
                            // Marks the result as a heartbeat so KoltukSonucunuIsle below can
                            // start the lease timer.
                            nabizMi = true;
                        }
                        // Applied before the lease step so the stored grant is the one that
                        // started the lease.
                        BasariyiIsle(s, kimlik, LicenseSource.Server);
                        if (nabizMi)
                        {
                            KoltukSonucunuIsle(s);
                        }

                        bool sonKarar;
                        lock (_kilit)
                        {
                            // Set only after a successful call; a failed first round leaves it
                            // false, so the next round is still treated as first.
                            _oturumBasiTamam = true;
                            sonKarar = KoltukBekliyor();
                        }
                        // While the server reports SeatNotAvailable, revocations and the offline
                        // backup are not fetched.
                        if (!sonKarar)
                        {
                            // Koltuk beklenmiyorsa yan yoklamalar yapılır.
                            // Önce iptaller: iptalli bir imza anahtarıyla imzalanmış bir
                            // çevrimdışı yedeğin elimize geçmesini önler.
                            await IptalleriTazeleAsync(ct).ConfigureAwait(false);
                            await CevrimdisiTazeleAsync(kimlik, ct).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // Not due for validation: only revocations are polled and the offline
                        // backup is left alone.
                        await IptalleriTazeleAsync(ct).ConfigureAwait(false);
                    }
                }
                catch (LicenseApiException api) when (api.NeedsReactivation)
                {
                    // Cihaz iptal edilmiş/silinmiş: kimliği unut ve yeniden etkinleştir.
                    _log.LogWarning("Cihaz kimliği kabul edilmedi ({Hata}); yeniden aktivasyon deneniyor.", api.Error);
                    // The same round forgets and re-activates while still holding _ag, so no other
                    // round sees the gap.
                    UnutKimlik();
                    await AktiveAsync(ct).ConfigureAwait(false);
                }
                catch (LicenseException ex)
                {
                    // Other errors keep the stored grant and credentials; only the counter, grace
                    // flag and last error change.
                    HatayiIsle(ex);
                }
            }
        }
        finally
        {
            // Released before Bildir, so subscribers never run while the semaphore is held.
            _ag.Release();
        }
        Bildir();
    }

    private async Task AktiveAsync(CancellationToken ct)
    {
        try
        {
            var sonuc = await _istemci.ActivateAsync(ct).ConfigureAwait(false);
            // Without device credentials only the decision is stored; _kimlik stays null and
            // nothing is cached, so the next round activates again.
            if (sonuc.Device is null)
            {
                // Cihaz kimliği gelmediyse yalnız karar işlenir.
                BasariyiIsle(sonuc.Signed, null, LicenseSource.Server);
                return;
            }

            BasariyiIsle(sonuc.Signed, sonuc.Device, LicenseSource.Server);
            // The seat step runs only when a seat is taken at session start and the activation
            // grant is Active.
            if (_o.SeatAtSessionStart && sonuc.Signed.Grant.State == ErpLic.Core.Api.LicenseState.Active)
            {
                // Açılışta koltuk: kira sürüyorsa yenilenir, yoksa nabızla
                // koltuk alınır.
                var koltukVar = KoltukAlindiMi();
                if (koltukVar)
                {
                    // A lease already running, for example after re-activation following
                    // UnutKimlik, is renewed instead of starting a second timer.
                    await KirayiYenileAsync(sonuc.Device, ct).ConfigureAwait(false);
                }
                else
                {
                    // The heartbeat that takes the seat replaces the activation grant and may
                    // start the lease timer.
                    var nabiz = await NabizAsync(sonuc.Device, ct).ConfigureAwait(false);
                    BasariyiIsle(nabiz, sonuc.Device, LicenseSource.Server);
                    KoltukSonucunuIsle(nabiz);
                }
                bool sonKarar;
                lock (_kilit)
                {
                    // Activation also ends the first-round phase, so later rounds do not rerun
                    // enrollment.
                    _oturumBasiTamam = true;
                    sonKarar = KoltukBekliyor();
                }
                // A pending seat skips the offline backup for this round.
                if (sonKarar)
                {
                    // Koltuk bekleniyor: çevrimdışı yedek alınmaz.
                    return;
                }
            }
            // Reached for sessions without a seat at start, or when the seat was obtained.
            await CevrimdisiTazeleAsync(sonuc.Device, ct).ConfigureAwait(false);
        }
        catch (LicenseException ex)
        {
            // A 409 installation_pending error is turned into the pending state only when the
            // client can provide the last enrollment; otherwise it is counted as an ordinary
            // error.
            if (ex is LicenseApiException { StatusCode: 409, Error: "installation_pending" }
                && _istemci is IInstallationEnrollmentClient { LastEnrollment: { } bekleyen })
            {
                BeklemeyiIsle(bekleyen);
                return;
            }
            HatayiIsle(ex);
        }
    }

    /// <summary>
    /// Drops the grant and turns off grace so Hesapla cannot fall back to a grace decision;
    /// credentials and the error counter are kept. Hesapla shows the pending status only while the
    /// stored enrollment's State is "Pending".
    /// </summary>
    private void BeklemeyiIsle(ErpLic.Core.Api.InstallationEnrollmentPayload enrollment)
    {
        lock (_kilit)
        {
            _enrollment = enrollment;
            _grant = null;
            _kaynak = LicenseSource.None;
            _dogrulandi = false;
            _graceUygun = false;
            _sonHata = "Kurulum lisans ataması bekliyor.";
        }
    }

    private async Task CevrimdisiTazeleAsync(DeviceCredentials kimlik, CancellationToken ct)
    {
        // Yedek, bitişi yaklaşınca yenilenir (bkz. YedekTazelemeEsigi);
        // yaklaşmadıkça atlanır.
        OfflineLicense? var;
        int ritimSn;
        // RitimSec needs _kilit, so it is computed together with the snapshot of the current
        // backup.
        lock (_kilit) { var = _cevrimdisi; ritimSn = RitimSec(); }
        var yedekBitis = var?.Payload.ExpiresAt;
        var simdi = _saat.GetUtcNow();
        // A download is skipped only for a present backup whose fingerprint matches and whose
        // remaining time exceeds the threshold. Example: a backup valid for 28 days gives a 7-day
        // threshold; with 10 days left it is kept, and with 6 days left a new one is fetched.
        if (var is not null && var.FingerprintMatches
            && yedekBitis - simdi > YedekTazelemeEsigi(var.Payload, ritimSn))
        {
            return;
        }

        try
        {
            var dosya = await _istemci.OfflineAsync(kimlik, ct).ConfigureAwait(false);
            // The file is written first and then read back, so memory holds what the store
            // returns, including its FingerprintMatches result, rather than the raw download.
            _cevrimdisiDepo.Write(dosya);
            // Güvenlik valfinin kullandığı bellek kopyasını da depodan taze tut.
            var tazeDosya = _cevrimdisiDepo.Read();
            lock (_kilit)
            {
                _cevrimdisi = tazeDosya;
            }
            // The log uses the downloaded payload's expiry, not the re-read copy.
            _log.LogInformation("Çevrimdışı lisans yedeği tazelendi (geçerlilik {Bitis:u}).", dosya.Payload.ExpiresAt);
        }
        catch (LicenseException ex)
        {
            // Yedek alınamaması oturumu bozmaz; mevcut yedek geçerliliğini sürdürür.
            _log.LogWarning(ex, "Çevrimdışı lisans yedeği alınamadı.");
        }
    }

    /// <summary>
    /// İptal listesini belirtilen imleçten çeker, yerel listeye uygular
    /// ve yeni imleci kalıcılaştırır. Ağ sorunu uyarı olarak loglanır ve
    /// sonraki turda yeniden denenir.
    /// </summary>
    private async Task IptalleriTazeleAsync(CancellationToken ct)
    {
        DateTimeOffset? since;
        long sinceId;
        // The cursor is copied so network calls run outside the lock.
        lock (_kilit) { since = _iptalSince; sinceId = _iptalSinceId; }
        // The starting cursor is kept to detect whether this poll advanced at all.
        var basSince = since;
        var basSinceId = sinceId;
        var kidler = new List<string>();
        var dosyalar = new List<string>();
        var tamamlandi = false;
        try
        {
            // Tur başına sayfa sınırı: üstüne kalınırsa sonraki turda kaldığı yerden sürer.
            const int SayfaSinir = 20;
            // At most 20 pages per round; when all 20 come back truncated, tamamlandi stays false
            // and the stored cursor is left where this poll began.
            for (var tur = 0; tur < SayfaSinir; tur++)
            {
                var liste = await _istemci
                    .RevocationsAsync(since, sinceId, ct).ConfigureAwait(false);
                foreach (var g in liste.Items)
                {
                    // Offline entries go to the file list and Kid entries to the key-id list; any
                    // other kind and any blank target key are ignored.
                    if (string.Equals(g.Kind, "Offline", StringComparison.Ordinal))
                    {
                        if (!string.IsNullOrWhiteSpace(g.TargetKey))
                        {
                            dosyalar.Add(g.TargetKey);
                        }
                        continue;
                    }
                    if (!string.Equals(g.Kind, "Kid", StringComparison.Ordinal)
                        || string.IsNullOrWhiteSpace(g.TargetKey))
                    {
                        continue;
                    }
                    kidler.Add(g.TargetKey);
                }
                // The cursor advances in locals after each page and becomes the input for the next
                // request.
                since = liste.NextSince;
                sinceId = liste.NextId;
                // Liste kesilmişse sonraki sayfayla devam edilir.
                if (!liste.Truncated)
                {
                    // A non-truncated page ends the poll; only this path allows the cursor to be
                    // stored.
                    tamamlandi = true;
                    break;
                }
            }
        }
        catch (LicenseException ex)
        {
            // On failure the ids gathered from pages already received are still applied below, but
            // the cursor stays, so those pages are requested again next time.
            _log.LogWarning(ex, "İptal listesi alınamadı; bir sonraki turda yeniden denenecek.");
        }

        // The calls are skipped for empty lists; the bool results of KidIptalEt and DosyaIptalEt
        // are combined into degisti.
        var degisti = kidler.Count > 0 && _o.KidIptalEt(kidler);
        degisti |= dosyalar.Count > 0 && _o.DosyaIptalEt(dosyalar);
        // İmleç yalnız BU yoklama tam bittiyse ileri alınır: yarım kalan bir
        // yoklamanın ortasındaki imleç kalıcılaşsa kalan iptaller atlanırdı.
        var ileriAlindi = tamamlandi && (since != basSince || sinceId != basSinceId);
        if (ileriAlindi)
        {
            lock (_kilit)
            {
                _iptalSince = since;
                _iptalSinceId = sinceId;
            }
        }
        if (degisti || ileriAlindi)
        {
            // The full lists are taken from _o, not just this poll's additions, and stored with
            // the current cursor.
            _iptalDepo?.Write(new RevokedKidState(_o.IptalliKidler(), _iptalSince, _iptalSinceId, _o.IptalliDosyalar()));
        }
        if (degisti)
        {
            // Stored state is rechecked only when the lists changed.
            IptalliKidiUygula();
        }
    }

    private void IptalliKidiUygula()
    {
        // Elimizdeki karar bu turun listesiyle iptal edilmiş bir imza
        // anahtarıyla imzalanmışsa düşürülür.
        var iptalliCevrimdisi = false;
        lock (_kilit)
        {
            var s = _grant;
            // Only the key id in the current grant's envelope is checked; the cached copy is
            // dropped below when it matches.
            if (s is not null && _o.KidIptalliMi(s.Envelope.Kid))
            {
                _log.LogError(
                    "Elimizdeki lisans kararı iptal edilmiş imza anahtarıyla imzalanmış (kid={Kid}); karar düşürüldü.",
                    s.Envelope.Kid);
                _grant = null;
                _kaynak = LicenseSource.None;
                _dogrulandi = false;
                // Reused to clear the on-disk cache outside the lock.
                iptalliCevrimdisi = true;
            }
        }
        if (iptalliCevrimdisi)
        {
            _onbellek.Clear();
        }
        // Depo kilit dışında okunur; kilit yalnızca kopyayı yazarken tutulur.
        var kopya = _cevrimdisiDepo.Read();
        lock (_kilit)
        {
            _cevrimdisi = kopya;
        }
    }

    private DeviceCredentials? KimlikAl()
    {
        lock (_kilit)
        {
            return _kimlik;
        }
    }

    /// <summary>Bu oturumda kimlik sunucu tarafından doğrulandı mı?</summary>
    private bool Dogrulandi()
    {
        lock (_kilit)
        {
            return _dogrulandi;
        }
    }

    /// <summary>
    /// Forgets credentials and verification together so the next round activates from scratch.
    /// </summary>
    private void UnutKimlik()
    {
        lock (_kilit)
        {
            _kimlik = null;
            _dogrulandi = false;
            // Koltuklu oturumda yeni kimlikle yeni bir oturum kimliği kullanılır.
            if (_o.SeatAtSessionStart)
            {
                _oturum = Guid.NewGuid();
            }
        }
        // The persisted cache is cleared as well, so a restart does not reload the forgotten
        // credentials.
        _onbellek.Clear();
    }

    private void BasariyiIsle(SignedGrant imzali, DeviceCredentials? kimlik, LicenseSource kaynak)
    {
        DeviceCredentials? kayitKimlik;
        DateTimeOffset kayitSaat;
        lock (_kilit)
        {
            _grant = imzali;
            _kaynak = kaynak;
            // A null kimlik keeps the stored credentials rather than clearing them.
            if (kimlik is not null)
            {
                _kimlik = kimlik;
            }
            // Any success wipes the error history and re-enables grace.
            _hataSayaci = 0;
            _graceUygun = true;
            _sonHata = null;
            _dogrulandi = true;
            // Kurulum ataması doğrulama uçlarının üstbilgisiyle de gelir;
            // son atanan bekleme ekranını güncel tutar.
            if (_istemci is IInstallationEnrollmentClient assignmentClient)
            {
                // LastEnrollment is copied as is, whatever it currently holds.
                _enrollment = assignmentClient.LastEnrollment;
            }
            // Son sunucu saati geri gitmez: daha eski sunucu saatli bir yanıt
            // kayıtlı saati değiştirmez.
            _sonSunucuSaati = _sonSunucuSaati is { } onceki && onceki > imzali.Grant.ServerTime
                ? onceki : imzali.Grant.ServerTime;
            // Uses the grant just stored; with TtlSec 600 and no interval, the next validation is
            // due in 300 s.
            _sonrakiDogrulama = _saat.GetUtcNow().AddSeconds(RitimSec());
            kayitKimlik = _kimlik;
            // Value is safe here because the line above always assigns a server time.
            kayitSaat = _sonSunucuSaati.Value;
        }

        if (kayitKimlik is not null)
        {
            // Koltuklu ya da koltuksuz oturumda koltuk bekleme kararı
            // önbelleğe yazılmaz.
            if ((!_o.SeatAtSessionStart && !_o.SeatlessSession) || imzali.Grant.State != ErpLic.Core.Api.LicenseState.SeatNotAvailable)
            {
                // Example: in a seat-at-start session a SeatNotAvailable grant is not cached,
                // while a session with neither seat option caches it like any other state.
                _onbellek.Write(imzali, kayitKimlik, kayitSaat);
            }
        }
    }

    private void HatayiIsle(LicenseException ex)
    {
        // A pending enrollment is not an error: the counter and grace flag are not touched.
        if (ex is InstallationPendingException pending)
        {
            BeklemeyiIsle(pending.Enrollment);
            return;
        }
        lock (_kilit)
        {
            _hataSayaci++;
            // The most recent error decides whether grace is allowed.
            _graceUygun = ex.GraceEligible;
            _sonHata = ex.Message;
        }
        // Grace-eligible errors are logged as warnings and others as errors with the exception.
        if (ex.GraceEligible)
        {
            _log.LogWarning("Lisans sunucusuna ulaşılamadı ({Sayi}. deneme): {Mesaj}", _hataSayaci, ex.Message);
        }
        else
        {
            _log.LogError(ex, "Lisans sunucusu isteği kabul etmedi; grace penceresi açılmaz.");
        }
    }

    // ---------------- karar ve bildirim ----------------

    private LicenseStatus Hesapla()
    {
        // All inputs are read under one lock so the decision sees a consistent snapshot.
        lock (_kilit)
        {
            // Kurulum ataması bekleniyorsa güvenlik valfi grace vermemeli:
            // ekran "kurulum bekleniyor" göstermeli.
            var ea = _enrollment;
            // A pending enrollment takes precedence over any grant, cache or offline backup.
            if (ea is not null && string.Equals(ea.State, "Pending", StringComparison.OrdinalIgnoreCase))
            {
                return new LicenseStatus(
                    ErpLic.Core.Api.LicenseState.PendingActivation,
                    LicenseSource.None,
                    null, null,
                    _saat.GetUtcNow(), null,
                    "Kurulum lisans ataması bekliyor.",
                    ea);
            }
            // Reports source None whenever no grant is held, whatever _kaynak contains.
            return SafetyValve.Decide(new SafetyValveInput(
                _grant?.Grant,
                _grant is null ? LicenseSource.None : _kaynak,
                _cevrimdisi?.Payload,
                _cevrimdisi?.FingerprintMatches == true,
                _saat.GetUtcNow(),
                _sonSunucuSaati,
                _o.GraceHours,
                _graceUygun,
                _sonHata));
        }
    }

    /// <summary>Durumu hesapla; değiştiyse log + abone bildirimi.</summary>
    private LicenseStatus Bildir()
    {
        var s = Hesapla();
        bool degisti;
        lock (_kilit)
        {
            // Only the state is compared; a change in source or reason alone raises no event.
            degisti = _sonBildirilen != s.State;
            _sonBildirilen = s.State;
        }
        if (!degisti)
        {
            return s;
        }

        _log.LogInformation("Lisans durumu: {Durum} ({Kaynak}).", s.State, s.Source);
        try
        {
            // Called synchronously on the calling thread outside the lock; a throwing subscriber
            // is logged and the status is still returned.
            StateChanged?.Invoke(this, s);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Lisans durumu abonesi hata verdi.");
        }
        return s;
    }

    // ---------------- temizlik ----------------

    public async ValueTask DisposeAsync()
    {
        // Shares _atildi with Dispose, so only the first disposal of either kind proceeds.
        lock (_kilit)
        {
            if (_atildi)
            {
                return;
            }
            _atildi = true;
        }
        // Cancelled first so any callback that runs now sees shutdown and does not re-arm its
        // timer.
        await _kapanis.CancelAsync().ConfigureAwait(false);
        if (_zamanlayici is not null)
        {
            await _zamanlayici.DisposeAsync().ConfigureAwait(false);
        }
        if (_koltukZamanlayici is not null)
        {
            await _koltukZamanlayici.DisposeAsync().ConfigureAwait(false);
        }

        // Bu oturumun koltuğunu bırak: sunucu koltuğu bir TTL boyunca dolu
        // tutmasın. En çok 3 sn beklenir; hatalar yalnız loglanır.
        var kimlik = KimlikAl();
        // A release is attempted only with credentials that the server verified in this session,
        // and never in a seatless session.
        if (kimlik is not null && _dogrulandi && !_o.SeatlessSession)
        {
            try
            {
                // The 3-second token is independent of _kapanis, which is already cancelled at
                // this point.
                using var kisa = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _istemci.ReleaseAsync(kimlik, Oturum(), kisa.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is LicenseException or OperationCanceledException)
            {
                _log.LogDebug(ex, "Koltuk bırakma isteği tamamlanamadı (kapanış).");
            }
        }

        // Disposed last, after both timers and the release attempt.
        _kapanis.Dispose();
        _ag.Dispose();
    }

    /// <summary>
    /// Yedek için yaklaşma eşiği: üretilen yedeğin geçerlilik süresinin
    /// çeyreği (1 gün ile 7 gün arasında); doğrulama ritminden kısa olamaz.
    /// </summary>
    private static TimeSpan YedekTazelemeEsigi(ErpLic.Core.Api.OfflinePayload p, int ritimSec)
    {
        // Example: a 10-day backup gives 2.5 days; a 2-day one gives 0.5, raised to 1 day; a
        // 60-day one gives 15, capped at 7 days. A rhythm of 864000 s (10 days) would beat all of
        // them.
        var omurPenceresi = p.ExpiresAt - p.IssuedAt;
        var oran = omurPenceresi > TimeSpan.Zero
            ? omurPenceresi * 0.25
            : TimeSpan.FromDays(1);
        if (oran < TimeSpan.FromDays(1))
        {
            oran = TimeSpan.FromDays(1);
        }
        if (oran > TimeSpan.FromDays(7))
        {
            oran = TimeSpan.FromDays(7);
        }
        // A negative rhythm counts as zero, so the clamped window then decides.
        var ritim = TimeSpan.FromSeconds(Math.Max(0, ritimSec));
        return ritim > oran ? ritim : oran;
    }

    /// <summary>
    /// Synchronous variant: it cancels and disposes like DisposeAsync but makes no release call, so
    /// the server keeps the seat until it expires there.
    /// </summary>
    public void Dispose()
    {
        lock (_kilit)
        {
            if (_atildi)
            {
                return;
            }
            _atildi = true;
        }
        // Cancelled before the timers are disposed so a callback already running sees shutdown and
        // skips re-arming.
        _kapanis.Cancel();
        _zamanlayici?.Dispose();
        _koltukZamanlayici?.Dispose();
        _kapanis.Dispose();
        _ag.Dispose();
    }
}
