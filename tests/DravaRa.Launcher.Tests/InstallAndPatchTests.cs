/*
 * Tests the runtime install, the update check and the repair against a fake server that mirrors a
 * game, driving them through the game panel's view model, the services and the StartupDiagnostics
 * switches. Results are checked through status texts, files on disk, the server's request list and
 * the harness's log and report files. The last two tests cover the failure paths: a hash mismatch,
 * an unreachable manifest and a download that cannot be fetched.
 */
using System.Text;
using DravaRa.Launcher.Install;
using DravaRa.Launcher.Patching;
using DravaRa.Launcher.ViewModels;

namespace DravaRa.Launcher.Tests;

/// <summary>Jobs 6 and 7: the runtime install and the update check, --install-runtime, --check-updates, --repair.</summary>
public sealed class InstallAndPatchTests
{
    /// <summary>
    /// Each test starts from this harness: the patch manifest URL points at the mirror manifest and
    /// the fake server serves the Harness.Game mirror.
    /// </summary>
    private static Harness Mirrored()
    {
        var host = new Harness(config => config.PatchManifestUrl = Harness.MirrorManifest);
        host.Server.ServeMirror(Harness.Game);
        return host;
    }

    [Fact]
    public async Task TheGamePanelInstallsAnEmptyGameDirectoryAndEnablesPlay()
    {
        using var host = Mirrored();
        Assert.Null(await AuthTests.SignIn(host, Harness.Password));
        var game = host.Get<LauncherViewModel>();
        // Signing in does not wait for the install, so the test polls until installing has
        // stopped, the server shows ONLINE and the status reads ready before asserting anything.
        await Harness.Until(() => !game.IsInstalling && game.ServerStatusText == "ONLINE" && game.UpdateStatusText.StartsWith("Ready to play ·"));

        Assert.Null(game.ErrorMessage);
        Assert.True(game.IsInstallationValid);
        Assert.True(game.PlayCommand.CanExecute(null));
        Assert.True(File.Exists(Path.Combine(host.Paths.LibrariesDirectory, "org/example/lib/1.0/lib-1.0.jar")));
        // The request list proves other-1.0.jar was never fetched during the install.
        Assert.DoesNotContain("/game/other-1.0.jar", host.Server.Requests);
        // The log name carries today's date from DateTime.Now, so it matches only a run made on
        // the same day.
        var log = host.Log($"launcher{DateTime.Now:yyyyMMdd}.log");
        Assert.Contains("RuntimeLibrariesReady libraries=1", log);
        Assert.Contains("RuntimeAssetsReady index=17 objects=1", log);
    }

    [Fact]
    public async Task InstallRuntimeWritesItsReportAndASecondRunDownloadsNothing()
    {
        using var host = Mirrored();
        Assert.True(await StartupDiagnostics.TryRunAsync(host.Services, ["--install-runtime"]));
        var report = host.Log("install-runtime.txt");
        Assert.Contains("step: Downloading Java...", report);
        Assert.Contains("install: completed", report);
        Assert.Contains("validation: OK", report);

        // Clearing the list makes the next assertion count only the second run, which fetches
        // versions.json and no files.
        host.Server.Requests.Clear();
        // EnsureInstalledAsync returns null on success and a message on failure, as the next test
        // shows.
        Assert.Null(await host.Get<RuntimeInstaller>().EnsureInstalledAsync(null, CancellationToken.None));
        Assert.Equal(["/game/versions.json"], host.Server.Requests);
    }

    [Fact]
    public async Task AFileWhoseHashDoesNotMatchIsNotKeptAndGivesAMessage()
    {
        using var host = Mirrored();
        // Serving "tampered" in place of client.jar breaks its hash, so the installer must report
        // the file by its local name 1.21.1.jar and leave nothing at VersionJar.
        host.Server.Serve("/game/client.jar", Encoding.UTF8.GetBytes("tampered"));
        var failure = await host.Get<RuntimeInstaller>().EnsureInstalledAsync(null, CancellationToken.None);
        Assert.Equal("Installation failed: Downloaded file does not match its published hash: 1.21.1.jar", failure);
        Assert.False(File.Exists(host.Paths.VersionJar("1.21.1")));
    }

    [Fact]
    public async Task CheckForUpdatesFindsMissingChangedAndExtraFilesAndRepairDownloadsThem()
    {
        using var host = Mirrored();
        var mod = Path.Combine(host.Paths.ModsDirectory, "dravara-1.0.0.jar");
        Directory.CreateDirectory(host.Paths.ModsDirectory);
        // A stale "old" copy of the mod and an unlisted extra.jar set up one changed file, one
        // extra file and, with the neoforge profile absent, one missing file.
        File.WriteAllText(mod, "old");
        File.WriteAllText(Path.Combine(host.Paths.ModsDirectory, "extra.jar"), "extra");
        var game = host.Get<LauncherViewModel>();

        await game.CheckForUpdatesCommand.ExecuteAsync(null);
        // "2 of 2" counts the missing and the changed files; the extra file is reported
        // separately.
        Assert.Equal("Update available: 2 of 2 files (1 missing, 1 changed). 1 extra file(s) present.", game.UpdateStatusText);
        await StartupDiagnostics.TryRunAsync(host.Services, ["--check-updates"]);
        var report = host.Log("update-check.txt");
        Assert.Contains("Missing  versions/neoforge-21.1.77/neoforge-21.1.77.json", report);
        Assert.Contains("Changed  mods/dravara-1.0.0.jar", report);
        Assert.Contains(Path.Combine("mods", "extra.jar"), report);
        // Checking alone leaves the stale mod untouched.
        Assert.Equal("old", File.ReadAllText(mod));

        await StartupDiagnostics.TryRunAsync(host.Services, ["--repair"]);
        Assert.Contains("repair: completed", host.Log("update-check.txt"));
        Assert.Equal("mod", File.ReadAllText(mod));
        await game.CheckForUpdatesCommand.ExecuteAsync(null);
        // The extra file is still reported after the repair, so the repair does not delete it.
        Assert.Equal("Ready to play · 1.0.0 1 extra file(s) present.", game.UpdateStatusText);
    }

    [Fact]
    public async Task AnUnreachableManifestOrAFailedDownloadEndsInAMessageAndKeepsTheOldFile()
    {
        using var host = Mirrored();
        var game = host.Get<LauncherViewModel>();
        // With the server offline, the check ends in a status message rather than an exception.
        host.Server.Offline = true;
        await game.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("Could not reach the update server.", game.UpdateStatusText);

        host.Server.Offline = false;
        var mod = Path.Combine(host.Paths.ModsDirectory, "dravara-1.0.0.jar");
        Directory.CreateDirectory(host.Paths.ModsDirectory);
        File.WriteAllText(mod, "old");
        // Removing the mod's route makes its download fail while the manifest still lists it, so
        // ApplyAsync must return a message and keep the old file.
        host.Server.Routes.Remove("/dravara/mods/dravara-1.0.0.jar");
        var patching = host.Get<PatchService>();
        var plan = await patching.CheckAsync(CancellationToken.None);
        Assert.Equal("Update failed: dravara-1.0.0.jar could not be downloaded.", await patching.ApplyAsync(plan!, null, CancellationToken.None));
        Assert.Equal("old", File.ReadAllText(mod));
    }
}
