/*
 * Registers the licensing services as singletons, with options built once at registration time.
 * One HttpErpLicClient instance serves both IErpLicClient and IInstallationEnrollmentClient, so
 * the LastEnrollment written through either path is seen through both.
 */
using Erp.Licensing.Client.Cache;
using Erp.Licensing.Client.Gate;
using Microsoft.Extensions.DependencyInjection;

namespace Erp.Licensing.Client;

public static class ServiceCollectionExtensions
{
    /// <summary>Lisans kapısını ve dosya depolarını tekil olarak kaydeder.</summary>
    public static IServiceCollection AddErpLicensing(this IServiceCollection services, Action<ErpLicensingOptions> configure)
    {
        var o = new ErpLicensingOptions();
        // configure runs once here, not on each resolution, so every consumer shares this single
        // options object and its revocation sets.
        configure(o);
        services.AddSingleton(o);
        services.AddSingleton<InstallationIdentity>();
        services.AddSingleton<HttpErpLicClient>();
        // Forwarding to the concrete registration keeps a single client instance rather than a
        // second one per interface.
        services.AddSingleton<IErpLicClient>(sp => sp.GetRequiredService<HttpErpLicClient>());
        services.AddSingleton<IInstallationEnrollmentClient>(sp => sp.GetRequiredService<HttpErpLicClient>());
        services.AddSingleton<ILicenseCache, FileLicenseCache>();
        services.AddSingleton<IOfflineStore, FileOfflineStore>();
        services.AddSingleton<IRevokedKidStore, FileRevokedKidStore>();
        services.AddSingleton<ILicenseGate, LicenseGate>();
        return services;
    }
}
