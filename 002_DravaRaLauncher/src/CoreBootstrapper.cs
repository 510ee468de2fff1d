/*
 * Reads the launcher's settings from its resolved root folder, then registers a single shared copy
 * of those settings, the derived paths and a log with the dependency-injection container. It also
 * registers a secret protector chosen by operating system, an auth backend chosen by config, typed
 * HTTP clients, services and view-models. The auth choice is made once, when this method runs.
 */
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Install;
using DravaRa.Launcher.Launch;
using DravaRa.Launcher.Platform;
using DravaRa.Launcher.Patching;
using DravaRa.Launcher.Security;
using DravaRa.Launcher.Services;
using DravaRa.Launcher.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DravaRa.Launcher;

/// <summary>
/// The platform-independent part of startup: config, logging, secret protection, the HTTP
/// stack, services and view-models.
/// </summary>
public static class CoreBootstrapper
{
	public static IServiceCollection AddLauncherCore(this IServiceCollection services)
	{
		// The root must come first: the config is loaded from it, and the paths need both.
		var root = LauncherPaths.ResolveRoot();
		var config = LauncherConfig.Load(root);
		var paths = new LauncherPaths(config, root);

		services.AddSingleton(config).AddSingleton(paths);
		// The log is built at registration, so its directory comes from the already-built paths.
		services.AddSingleton(new LauncherLog(paths.LogDirectory));
		// The factory runs on first resolve and uses DPAPI on Windows and the keychain protector
		// elsewhere.
		services.AddSingleton<ISecretProtector>(_ =>
			OperatingSystem.IsWindows()
				? (ISecretProtector)new DpapiSecretProtector()
				: new KeychainSecretProtector());

		if (config.AuthProvider == AuthProvider.DravaRaApi)
		{
			services.AddHttpClient<DravaRaApiClient>();
			// AddHttpClient registers typed clients as transient, so this singleton captures one
			// client for the container's lifetime.
			services.AddSingleton<IAuthBackend>(p => p.GetRequiredService<DravaRaApiClient>());
		}
		else
		{
			services.AddHttpClient<DrataZaAuthClient>();
			services.AddSingleton<IAuthBackend>(p => p.GetRequiredService<DrataZaAuthClient>());
		}
		services.AddHttpClient<PatchService>();
		services.AddHttpClient<NewsService>();
		services.AddHttpClient<RuntimeInstaller>();
		services.AddSingleton<FileVerificationService>();
		services.AddSingleton<DownloadService>();
		services.AddSingleton<TokenStorage>();
		services.AddSingleton<AuthenticationService>();
		services.AddSingleton<GameValidationService>();
		services.AddSingleton<LaunchPlanner>();
		services.AddSingleton<GameLaunchService>();
		services.AddSingleton<LoginViewModel>();
		services.AddSingleton<RegisterViewModel>();
		services.AddSingleton<LauncherViewModel>();
		services.AddSingleton<SettingsViewModel>();
		services.AddSingleton<NewsViewModel>();
		services.AddSingleton<PatchNotesViewModel>();
		services.AddSingleton<HubViewModel>();
		services.AddSingleton<ShellViewModel>();
		return services;
	}
}
