using CS2Monitor.Services;
using CS2Monitor.Services.Api;
using CS2Monitor.Services.Steam;
using CS2Monitor.Services.Steam.Cs2Gc;
using Microsoft.Extensions.DependencyInjection;

namespace CS2Monitor;

/// <summary>
/// The app's composition root. Windows, view models and services that the container does not create
/// reach the shared singletons through it, so every caller sees the same licence, settings and
/// database instances.
/// </summary>
public static class AppHost
{
    private static readonly object BuildGate = new();

    /// <summary>Null until <see cref="Build"/> has run.</summary>
    public static IServiceProvider? Services { get; private set; }

    /// <summary>Builds the container once; later calls keep the first one.</summary>
    public static void Build()
    {
        lock (BuildGate)
        {
            if (Services != null) return;

            var services = new ServiceCollection();
            services.AddSingleton<DatabaseService>();
            services.AddSingleton<SettingsService>();
            services.AddSingleton<ThemeService>();
            services.AddSingleton<LicenseService>();
            services.AddSingleton<LicenseHubClient>();
            services.AddSingleton<UpdaterService>();
            services.AddSingleton<CloudflareApiService>();
            services.AddSingleton<BackupService>();
            services.AddSingleton<SteamSessionStore>();
            services.AddSingleton<SteamLocalSessionImporter>();
            services.AddSingleton<Cs2GcClient>();
            services.AddSingleton<Cs2LevelService>();
            services.AddSingleton<SteamMarketPriceService>();
            services.AddSingleton<SteamInventoryService>();
            services.AddSingleton<SteamTradeOffersService>();
            services.AddSingleton<SteamPersonalGameDataService>();
            services.AddSingleton<SteamCommunityProfileService>();
            services.AddSingleton<CsStatsService>();
            services.AddSingleton<LeetifyStatsService>();
            services.AddSingleton<AvatarCache>();
            services.AddSingleton<SteamCredentialStore>();
            services.AddSingleton<SteamWebLoginService>();
            services.AddSingleton<SteamCmWebTokenService>();
            services.AddSingleton<SteamAutoReloginService>();
            services.AddSingleton<SteamAccountSwitcher>();
            services.AddSingleton<SteamAccountService>();
            Services = services.BuildServiceProvider();
        }
    }

    /// <summary>
    /// Null before <see cref="Build"/> and for types that are not registered. The app's exit handler
    /// can run before the container exists, so callers must not assume one.
    /// </summary>
    public static object? GetService(Type serviceType) => Services?.GetService(serviceType);
}
