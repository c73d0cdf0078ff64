/*
 * File-backed stores for the cached decision, the revocation list with its cursor, the offline
 * license and the installation identity, all serialized with Imza.Json through Dosya, which reads
 * a missing or unreadable file as null and writes through a temporary file and a move. The cached
 * decision and the offline file are kept as signed envelopes and verified again on each read, so
 * what they return depends on the keys and revocation sets in the options at that moment.
 * InstallationIdentity creates and saves a new installation id on first use; its "N" form is the
 * fingerprint the offline store compares against.
 */
using System.Text.Json;
using ErpLic.Core.Api;

namespace Erp.Licensing.Client.Cache
{
    /// <summary>Önbellekteki son karar.</summary>
    public sealed record CacheEntry(SignedGrant Signed, DeviceCredentials Device, DateTimeOffset? LastServerTime);

    public interface ILicenseCache
    {
        CacheEntry? Read();
        void Write(SignedGrant signed, DeviceCredentials device, DateTimeOffset lastServerTime);
        void Clear();
    }

    /// <summary>İptal listesi ve imleci.</summary>
    public sealed record RevokedKidState(
        IReadOnlyCollection<string> Kids, DateTimeOffset? Since, long SinceId, IReadOnlyCollection<string>? Files);

    public interface IRevokedKidStore
    {
        RevokedKidState? Read();
        void Write(RevokedKidState state);
    }

    /// <summary>
    /// Dosyadaki karar: zarf saklanır ve her okumada imzası yeniden denetlenir, böylece elle
    /// değiştirilmiş bir önbellek özellik açmaz.
    /// </summary>
    public sealed class FileLicenseCache(ErpLicensingOptions o) : ILicenseCache
    {
        /// <summary>
        /// Keeps the envelope rather than the decoded grant, so Read can verify it again.
        /// </summary>
        private sealed record Kayit(GrantEnvelope Envelope, DeviceCredentials Device, DateTimeOffset? LastServerTime);

        public CacheEntry? Read()
        {
            var k = Dosya.Oku<Kayit>(o.CacheFile);
            // Any failure (revoked or unknown key, bad signature) reads as no cache, exactly like
            // a missing file; the file itself is left in place.
            if (k is null || Imza.Ac<LicenseGrant>(o, k.Envelope, out var g) != ImportResult.Imported) return null;
            return new CacheEntry(new SignedGrant(k.Envelope, g!), k.Device, k.LastServerTime);
        }

        public void Write(SignedGrant signed, DeviceCredentials device, DateTimeOffset lastServerTime)
            => Dosya.Yaz(o.CacheFile, new Kayit(signed.Envelope, device, lastServerTime));

        public void Clear() => Dosya.Sil(o.CacheFile);
    }

    public sealed class FileRevokedKidStore(ErpLicensingOptions o) : IRevokedKidStore
    {
        /// <summary>
        /// No verification is done here; Files may be null in what comes back.
        /// </summary>
        public RevokedKidState? Read() => Dosya.Oku<RevokedKidState>(o.RevokedFile);
        public void Write(RevokedKidState state) => Dosya.Yaz(o.RevokedFile, state);
    }
}

namespace Erp.Licensing.Client
{
    /// <summary>
    /// Çevrimdışı lisans dosyası (.erplic): imzalı bir zarfın JSON'u. Her okumada imza, anahtar ve
    /// dosya iptali yeniden denetlenir; parmak izi bu kurulumun kimliğiyle karşılaştırılır.
    /// </summary>
    public sealed class FileOfflineStore(ErpLicensingOptions o, InstallationIdentity kurulum, TimeProvider? saat = null) : IOfflineStore
    {
        public OfflineLicense? Read()
        {
            if (!File.Exists(o.OfflineFile)) return null;
            // A file that fails verification, including a revoked FileId, reads as null;
            // fingerprint and expiry are not checked here but returned in the license.
            return Coz(File.ReadAllBytes(o.OfflineFile), out var l) == ImportResult.Imported ? l : null;
        }

        /// <summary>
        /// Stores the raw bytes unchanged so later reads can verify the signature again.
        /// </summary>
        public void Write(OfflineLicense file) => Dosya.YazBayt(o.OfflineFile, file.Raw);

        public ImportResult IceAktar(byte[] content)
        {
            var sonuc = Coz(content, out var l);
            if (sonuc != ImportResult.Imported) return sonuc;
            // Checks run in order: verification, then device, then expiry, so a revoked file for
            // another device reports RevokedFile.
            if (!l!.FingerprintMatches) return ImportResult.OtherDevice;
            // ExpiresAt equal to now already counts as expired.
            if (l.Payload.ExpiresAt <= (saat ?? TimeProvider.System).GetUtcNow()) return ImportResult.Expired;
            // Only a file that passed every check replaces the stored one.
            Write(l);
            return ImportResult.Imported;
        }

        private ImportResult Coz(byte[] content, out OfflineLicense? lisans)
        {
            lisans = null;
            GrantEnvelope? zarf;
            // Content of JSON null yields a null envelope, which Imza.Ac reports as InvalidFormat.
            try { zarf = JsonSerializer.Deserialize<GrantEnvelope>(content, Imza.Json); }
            catch (JsonException) { return ImportResult.InvalidFormat; }
            var sonuc = Imza.Ac<OfflinePayload>(o, zarf, out var p);
            if (sonuc != ImportResult.Imported) return sonuc;
            // File revocation can only be checked after verification, because FileId sits inside
            // the signed payload.
            if (o.DosyaIptalliMi(p!.FileId)) return ImportResult.RevokedFile;
            lisans = new OfflineLicense(p, string.Equals(p.Fingerprint, kurulum.Parmakizi, StringComparison.OrdinalIgnoreCase), content);
            return ImportResult.Imported;
        }
    }

    /// <summary>
    /// Kurulum kimliği dosyası: ilk kullanımda üretilen kurulum numarası ve eşleştirmeyle gelen API
    /// anahtarı. Çevrimdışı dosyanın parmak izi bu numaradır.
    /// </summary>
    public sealed class InstallationIdentity(ErpLicensingOptions o)
    {
        private sealed record Kayit(Guid InstallationId, string? ApiKey);
        private readonly Lock _kilit = new();

        /// <summary>
        /// Each property access reads the file again; the lock stops two first uses from creating
        /// and saving two different ids.
        /// </summary>
        private Kayit Al()
        {
            lock (_kilit)
            {
                var k = Dosya.Oku<Kayit>(o.InstallationFile);
                // An empty id counts as missing: a new id is generated and any stored API key is
                // dropped with the old record.
                if (k is null || k.InstallationId == Guid.Empty)
                {
                    k = new Kayit(Guid.NewGuid(), null);
                    Dosya.Yaz(o.InstallationFile, k);
                }
                return k;
            }
        }

        public Guid InstallationId => Al().InstallationId;
        public string Parmakizi => InstallationId.ToString("N");
        public string? ApiKey
        {
            get => Al().ApiKey;
            // The lock is held across the read-modify-write so two concurrent setters cannot lose
            // each other's key; if no id exists yet, one is created before the key is saved.
            set { lock (_kilit) Dosya.Yaz(o.InstallationFile, Al() with { ApiKey = value }); }
        }
    }

    internal static class Dosya
    {
        public static T? Oku<T>(string yol) where T : class
        {
            // Missing file, invalid JSON and I/O errors all give null, so callers see one empty
            // case.
            try { return File.Exists(yol) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(yol), Imza.Json) : null; }
            catch (Exception h) when (h is JsonException or IOException or NotSupportedException) { return null; }
        }

        public static void Yaz<T>(string yol, T deger) => YazBayt(yol, JsonSerializer.SerializeToUtf8Bytes(deger, Imza.Json));

        /// <summary>Geçici dosyaya yazıp yerine taşır: yarım kalan yazma eski dosyayı bozmaz.</summary>
        public static void YazBayt(string yol, byte[] veri)
        {
            // Creates the parent directory first; a relative path resolves against the current
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(yol))!);
            // The temporary file sits beside the target, so the move stays on the same volume.
            var gecici = yol + ".tmp";
            File.WriteAllBytes(gecici, veri);
            // Overwrite is true so an existing file is replaced.
            File.Move(gecici, yol, true);
        }

        public static void Sil(string yol)
        {
            // Deleting a file that does not exist is a no-op.
            if (File.Exists(yol)) File.Delete(yol);
        }
    }
}
