using DravaRa.Launcher.Install;
using DravaRa.Launcher.Launch;
using DravaRa.Launcher.Patching;
using DravaRa.Launcher.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DravaRa.Launcher;

/// <summary>
/// Console diagnostics shared by every head: --print-launch-command, --auth-selftest,
/// --install-runtime, --check-updates, --repair, --pipe-selftest. <see cref="TryRunAsync"/> returns
/// false if the process is a normal launcher start and must show a window.
/// </summary>
public static class StartupDiagnostics
{
	/// <summary>
	/// Checked in fixed order and only the first match runs, so with several flags the later ones
	/// are ignored.
	/// </summary>
	public static async Task<bool> TryRunAsync(IServiceProvider services, string[] args)
	{
		if (Has(args, "--print-launch-command"))
		{
			LaunchCommandDump.Write(services);
			return true;
		}
		if (Has(args, "--auth-selftest"))
		{
			await AuthSelfTest.RunAsync(services, args);
			return true;
		}
		if (Has(args, "--install-runtime"))
		{
			await RuntimeInstallDiagnostic.RunAsync(services);
			return true;
		}
		// Both flags share one diagnostic; --repair only switches it into repair mode, so passing
		// both is the same as --repair alone.
		if (Has(args, "--check-updates") || Has(args, "--repair"))
		{
			await PatchDiagnostic.RunAsync(services, Has(args, "--repair"));
			return true;
		}
		if (Has(args, "--pipe-selftest"))
		{
			await PipeSelfTest.RunAsync(services);
			return true;
		}
		return false;
	}

	/// <summary>True if any of the console diagnostics was requested on the command line.</summary>
	public static bool IsRequested(string[] args) =>
		Has(args, "--print-launch-command") || Has(args, "--auth-selftest")
		|| Has(args, "--install-runtime") || Has(args, "--check-updates") || Has(args, "--repair")
		|| Has(args, "--pipe-selftest");

	/// <summary>
	/// Exact match ignoring case; "--repair=1" or a prefix does not count.
	/// </summary>
	private static bool Has(string[] args, string flag) => args.Contains(flag, StringComparer.OrdinalIgnoreCase);
}
