/*
 * Tests the --print-launch-command and --auth-selftest reports, and the rules LaunchPlanner
 * follows when it turns version profiles into a Java command line. The planner tests write profile
 * JSON straight into the versions folder with Profile and Library, so no download is involved.
 * They compare only the part of the argument list from "-cp", or from the main class, onward,
 * which skips the JVM options placed before it.
 */
using System.Text.Json;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Install;
using DravaRa.Launcher.Launch;
using DravaRa.Launcher.Platform;

namespace DravaRa.Launcher.Tests;

/// <summary>Jobs 14 and 15, --print-launch-command and --auth-selftest, and the launch plan's rules.</summary>
public sealed class LaunchCommandTests
{
    /// <summary>
    /// File.WriteAllText does not create folders, so the version's folder is created first; the
    /// anonymous object's property names become the JSON keys as written.
    /// </summary>
    private static void Profile(LauncherPaths paths, string id, object profile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(paths.VersionJson(id))!);
        File.WriteAllText(paths.VersionJson(id), JsonSerializer.Serialize(profile));
    }

    /// <summary>
    /// Builds a library entry from a group:artifact:version name and its rules; with no rules
    /// given, rules is an empty array.
    /// </summary>
    private static object Library(string name, params object[] rules) => new { name, rules };

    [Fact]
    public async Task PrintLaunchCommandWritesTheInventoryTheFourChecksAndTheJavaCommandLine()
    {
        using var host = new Harness(config => config.PatchManifestUrl = Harness.MirrorManifest);
        host.Server.ServeMirror(Harness.Game);
        Assert.Null(await host.Get<RuntimeInstaller>().EnsureInstalledAsync(null, CancellationToken.None));
        Assert.True(await StartupDiagnostics.TryRunAsync(host.Services, ["--print-launch-command"]));

        var report = host.Log("launch-command.txt");
        Assert.Contains("1.21.1.json: yes  1.21.1.jar: yes", report);
        // A missing neoforge jar is listed as "no", yet the next assertion expects the neoforge
        // check to pass.
        Assert.Contains("neoforge-21.1.77.json: yes  neoforge-21.1.77.jar: no", report);
        // Line endings are normalised so that this multi-line match holds on every platform.
        Assert.Contains("java     : OK\nminecraft: OK\nneoforge : OK\nmod      : OK", report.ReplaceLineEndings("\n"));
        Assert.Contains("main class      : net.neoforged.Launcher", report);
        // The heap options follow the Java path, each on its own line indented by two spaces.
        Assert.Contains(host.Paths.JavaExecutable + Environment.NewLine + "  -Xms2048M" + Environment.NewLine + "  -Xmx4096M", report);
        Assert.Contains("  -DlibraryDirectory=" + host.Paths.LibrariesDirectory, report);
        Assert.Contains("  --username" + Environment.NewLine + "  DiagnosticUser", report);
    }

    [Fact]
    public async Task AuthSelfTestWritesTheConfiguredBackendsAnswersWithoutTheTokens()
    {
        using var host = new Harness();
        await StartupDiagnostics.TryRunAsync(host.Services, ["--auth-selftest", "Steve", Harness.Password]);
        var report = host.Log("auth-selftest.txt");
        Assert.Contains("provider  : DravaRaApi\napi url   : http://api.test/", report.ReplaceLineEndings("\n"));
        Assert.Contains("server online: True\nlogin: SUCCEEDED", report.ReplaceLineEndings("\n"));
        // The refresh token is reported only by its length; "refresh-1" has 9 characters and must
        // not appear itself.
        Assert.Contains("refreshToken : present (9 chars)", report);
        Assert.DoesNotContain("refresh-1", report);

        // A wrong password must give FAILED together with the server's error code.
        await StartupDiagnostics.TryRunAsync(host.Services, ["--auth-selftest", "Steve", "wrong"]);
        Assert.Contains("login: FAILED\n  code    : invalid_credentials", host.Log("auth-selftest.txt").ReplaceLineEndings("\n"));
    }

    [Fact]
    public void ThePlanFollowsTheChainChildFirstAppliesTheRulesAndFillsTheTokens()
    {
        using var host = new Harness();
        var paths = host.Paths;
        // Rules built with the current OS name match this machine, while "no-such-os" and
        // "no-such-arch" match none.
        var os = PlatformInfo.MojangOsName;
        // pinned has no rules and is kept; elsewhere is allowed only on another OS and is dropped;
        // here is disallowed only for an arch that does not exist and is kept; not-here is
        // disallowed on this OS and is dropped.
        Profile(paths, "1.21.1", new
        {
            id = "1.21.1",
            mainClass = "net.minecraft.client.main.Main",
            assetIndex = new { id = "17" },
            javaVersion = new { majorVersion = 21 },
            libraries = new[]
            {
                Library("org.example:pinned:1.0"),
                Library("org.example:elsewhere:1.0", new { action = "allow", os = new { name = "no-such-os" } }),
                Library("org.example:here:1.0", new { action = "allow" }, new { action = "disallow", os = new { name = os, arch = "no-such-arch" } }),
                Library("org.example:not-here:1.0", new { action = "allow" }, new { action = "disallow", os = new { name = os } }),
            },
            arguments = new
            {
                jvm = new object[] { "-cp", "${classpath}" },
                game = new object[]
                {
                    "--assetIndex", "${assets_index_name}", "--keep", "${no_such_token}",
                    new { rules = new[] { new { action = "allow", features = new { is_demo_user = true } } }, value = "--demo" },
                    new { rules = new[] { new { action = "allow", os = new { name = os } } }, value = new[] { "--on", "${auth_player_name}" } },
                },
            },
        });
        // The child lists pinned 2.0, which takes the place of the parent's pinned 1.0 because the
        // chain is read child first.
        Profile(paths, "child", new { id = "child", inheritsFrom = "1.21.1", libraries = new[] { Library("org.example:pinned:2.0") } });
        Directory.CreateDirectory(Path.GetDirectoryName(paths.VersionJar("1.21.1"))!);
        // The client jar must exist on disk, since the expected classpath ends with it.
        File.WriteAllText(paths.VersionJar("1.21.1"), "client");

        var plan = host.Get<LaunchPlanner>().Create("child", LaunchIdentity.Offline("Steve"));
        var library = (string name) => Path.Combine(paths.LibrariesDirectory, "org", "example", name, "1.0", name + "-1.0.jar");
        var classpath = string.Join(Path.PathSeparator,
            Path.Combine(paths.LibrariesDirectory, "org", "example", "pinned", "2.0", "pinned-2.0.jar"), library("here"), paths.VersionJar("1.21.1"));
        // The demo flag needs the is_demo_user feature, which an offline identity lacks, so it is
        // left out; "--on Steve" passes its OS rule, and the unknown token stays as written.
        Assert.Equal(["-cp", classpath, "net.minecraft.client.main.Main", "--assetIndex", "17", "--keep", "${no_such_token}", "--on", "Steve"],
            plan.Arguments.SkipWhile(a => a != "-cp"));
        // The child has no javaVersion of its own, so 21 comes from its parent.
        Assert.Equal(21, plan.RequiredJavaMajorVersion);
    }

    [Fact]
    public void AnOldProfileGetsAnExplicitClasspathAndItsSpaceSeparatedArguments()
    {
        using var host = new Harness();
        Profile(host.Paths, "old", new { id = "old", mainClass = "Main", minecraftArguments = "--username ${auth_player_name} --uuid ${auth_uuid}" });
        var identity = LaunchIdentity.Offline("Steve");
        var plan = host.Get<LaunchPlanner>().Create("old", identity);
        // A profile with neither libraries nor a client jar on disk gets an explicit empty
        // classpath.
        Assert.Equal(["-cp", string.Empty, "Main", "--username", "Steve", "--uuid", identity.Uuid], plan.Arguments.SkipWhile(a => a != "-cp"));
        // The offline UUID is the dashed form with its dashes removed.
        Assert.Equal(LaunchIdentity.OfflineUuidDashed("Steve").Replace("-", string.Empty), identity.Uuid);

        // A loader's own string takes the place of its parent's.
        Profile(host.Paths, "loader", new { id = "loader", inheritsFrom = "old", minecraftArguments = "--username ${auth_player_name} --tweakClass Loader" });
        // The main class comes from the parent, while --uuid is gone because the loader's string
        // replaces the parent's.
        Assert.Equal(["Main", "--username", "Steve", "--tweakClass", "Loader"], host.Get<LaunchPlanner>().Create("loader", identity).Arguments.SkipWhile(a => a != "Main"));
    }
}
