/*
 * Brings the game and Java directories to a runnable state in one pass of EnsureInstalledAsync. It
 * first applies the patch files, when a patch source is set and the NeoForge profile or the mod
 * fails validation. It then fetches the vanilla profile and client jar, the libraries of the
 * profile chain, the asset index and its objects, and the Java runtime when its executable is
 * absent. Every file goes through FetchAsync, which hashes what is on disk and downloads only on a
 * mismatch, so a rerun mostly costs hashing. Progress climbs through fixed bands: 0 for patching,
 * 10 for the profile, 25 to 45 for libraries, 45 to 80 for assets, 80 for Java and 100 at the end.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Launch;
using DravaRa.Launcher.Patching;
using DravaRa.Launcher.Platform;
using DravaRa.Launcher.Services;

namespace DravaRa.Launcher.Install;

/// <summary>One step of an install, as the game panel shows it.</summary>
public sealed record InstallStep(string Description, double Percent);

/// <summary>
/// Installs the game runtime into the game and Java directories: DRAVARA's own files, the vanilla
/// profile and client, libraries, assets and the managed Java runtime. Only what is missing or
/// fails its hash is downloaded. A relative URL in a downloaded document resolves against that
/// document's address, so one mirror can serve them all.
/// </summary>
public sealed class RuntimeInstaller
{
    private readonly HttpClient http;
    private readonly LauncherConfig config;
    private readonly LauncherPaths paths;
    private readonly PatchService patching;
    private readonly GameValidationService validation;
    private readonly LaunchPlanner planner;
    private readonly DownloadService downloads;
    private readonly LauncherLog log;

    public RuntimeInstaller(
        HttpClient http,
        LauncherConfig config,
        LauncherPaths paths,
        PatchService patching,
        GameValidationService validation,
        LaunchPlanner planner,
        DownloadService downloads,
        LauncherLog log)
    {
        this.http = http;
        this.config = config;
        this.paths = paths;
        this.patching = patching;
        this.validation = validation;
        this.planner = planner;
        this.downloads = downloads;
        this.log = log;
    }

    /// <summary>
    /// Returns null once the installation is complete, else the message for the player. Network,
    /// hash and file errors end in that message; only cancellation throws.
    /// </summary>
    public async Task<string?> EnsureInstalledAsync(IProgress<InstallStep>? progress, CancellationToken ct)
    {
        log.Event("RuntimeInstallStarted", $"minecraft={config.MinecraftVersion} neoforge={config.NeoForgeVersion}");
        try
        {
            // Patching runs before the chain is chosen below, so a NeoForge profile that the patch
            // delivers can already count as usable there; when both checks pass, no patch request
            // is made at all.
            if (patching.IsConfigured && (!validation.ValidateNeoForge().IsValid || !validation.ValidateMod().IsValid))
            {
                progress?.Report(new InstallStep("Downloading DRAVARA files...", 0));
                var plan = await patching.CheckAsync(ct);
                if (plan is null)
                {
                    // A null plan means the manifest could not be fetched or read, and the install
                    // stops before touching any vanilla file.
                    return "Could not reach the update server.";
                }

                // ApplyAsync gets no progress sink, so the panel stays at 0 percent while patch
                // files download.
                var failure = plan.IsUpToDate ? null : await patching.ApplyAsync(plan, null, ct);
                if (failure is not null)
                {
                    return failure;
                }
            }

            var versionId = config.MinecraftVersion;
            progress?.Report(new InstallStep($"Downloading Minecraft {versionId}...", 10));
            var versionsUri = new Uri(config.VersionManifestUrl);
            // The version is matched by exact id; a missing entry throws InvalidDataException,
            // which the catch below turns into the player's message.
            var entry = (await GetJsonAsync<VersionList>(versionsUri, ct)).Versions.FirstOrDefault(v => v.Id == versionId)
                ?? throw new InvalidDataException($"Minecraft {versionId} is not in the version manifest.");
            // A relative entry URL resolves against the version list's address, while an absolute
            // one replaces it.
            var profileUri = new Uri(versionsUri, entry.Url);
            await FetchAsync(profileUri, paths.VersionJson(versionId), entry.Sha1, ct);
            var vanilla = VersionManifest.Parse(await File.ReadAllTextAsync(paths.VersionJson(versionId), ct));
            // A profile that lists no client download leaves the jar untouched.
            if (vanilla.Downloads?.Client is { } client)
            {
                await FetchAsync(new Uri(profileUri, client.Url), paths.VersionJar(versionId), client.Sha1, ct);
            }

            // The NeoForge profile's chain once it is there, else the vanilla one alone. Relative
            // library and asset addresses resolve against the vanilla profile, the one document of
            // the chain that comes from the game's servers.
            var neoForgeId = paths.NeoForgeVersionId(config);
            // IsProfileUsable walks the whole inheritsFrom chain, so a NeoForge profile with any
            // missing or unreadable parent falls back to the vanilla chain alone.
            var chain = planner.LoadProfileChain(paths.IsProfileUsable(neoForgeId) ? neoForgeId : versionId);
            // Only libraries that carry a non-empty artifact URL and whose rules allow this
            // platform are kept. A library listed by two profiles of the chain is fetched once,
            // because the second FetchAsync finds the matching hash.
            var libraries = chain.SelectMany(p => p.Libraries)
                .Where(l => l.Downloads?.Artifact is { Url.Length: > 0 } && RuleEvaluator.Allows(l.Rules))
                .ToList();
            for (var i = 0; i < libraries.Count; i++)
            {
                var artifact = libraries[i].Downloads!.Artifact!;
                // The artifact's own path wins, with the Maven coordinate path as fallback; a
                // library for which neither gives a path is skipped without a download.
                var path = artifact.Path ?? LaunchPlanner.MavenPath(libraries[i].Name);
                if (path is null)
                {
                    continue;
                }

                // Libraries fill 25 to 45 percent, for example 10 libraries at i = 5 give 25 + 20
                // * 5 / 10 = 35.
                progress?.Report(new InstallStep($"Downloading libraries ({i + 1}/{libraries.Count})...", 25 + 20.0 * i / libraries.Count));
                await FetchAsync(new Uri(profileUri, artifact.Url), Path.Combine(paths.LibrariesDirectory, path), artifact.Sha1, ct);
            }

            log.Event("RuntimeLibrariesReady", $"libraries={libraries.Count}");

            // The first profile of the chain with a non-empty index URL supplies the asset index.
            var assetIndex = chain.Select(p => p.AssetIndex).FirstOrDefault(a => a is { Url.Length: > 0 });
            if (assetIndex is not null)
            {
                progress?.Report(new InstallStep("Downloading assets...", 45));
                var indexPath = Path.Combine(paths.AssetsDirectory, "indexes", assetIndex.Id + ".json");
                await FetchAsync(new Uri(profileUri, assetIndex.Url), indexPath, assetIndex.Sha1, ct);
                // An index without objects yields an empty map, so no object is fetched.
                var objects = JsonSerializer.Deserialize<AssetIndexFile>(await File.ReadAllTextAsync(indexPath, ct), VersionManifest.Options)?.Objects ?? [];
                // Trimming and re-adding the slash leaves exactly one trailing slash, so "a/b"
                // becomes "a/b/" and the relative object path appends instead of replacing the
                // last segment.
                var resources = new Uri(config.AssetResourcesUrl.TrimEnd('/') + "/");
                var done = 0;
                // Several asset names can share one hash, and Distinct downloads each hash once.
                foreach (var hash in objects.Values.Select(o => o.Hash).Distinct())
                {
                    progress?.Report(new InstallStep("Downloading assets...", 45 + 35.0 * done++ / objects.Count));
                    // An object lives under the first two characters of its hash, and the hash
                    // itself is the SHA-1 it is checked against.
                    await FetchAsync(new Uri(resources, $"{hash[..2]}/{hash}"), Path.Combine(paths.AssetsDirectory, "objects", hash[..2], hash), hash, ct);
                }

                log.Event("RuntimeAssetsReady", $"index={assetIndex.Id} objects={objects.Count}");
            }

            // Only the executable's presence is checked; the rest of an existing Java directory is
            // not verified.
            if (!File.Exists(paths.JavaExecutable))
            {
                await InstallJavaAsync(chain, progress, ct);
            }

            progress?.Report(new InstallStep("Installation complete.", 100));
            return null;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested
                                   && ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException
                                       or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // TaskCanceledException without a cancelled token is an HTTP timeout and becomes a
            // message, while a cancellation the caller requested still propagates.
            return "Installation failed: " + ex.Message;
        }
    }

    /// <summary>
    /// The managed runtime that the chain's javaVersion names, for this platform, from the game's
    /// Java-runtime index: each file of its manifest into the Java directory.
    /// </summary>
    private async Task InstallJavaAsync(List<VersionManifest> chain, IProgress<InstallStep>? progress, CancellationToken ct)
    {
        // The first non-empty javaVersion component along the chain is used.
        var component = chain.Select(p => p.JavaVersion?.Component).FirstOrDefault(c => !string.IsNullOrEmpty(c))
            ?? throw new InvalidDataException("The version profile names no Java runtime.");
        progress?.Report(new InstallStep("Downloading Java...", 80));
        var indexUri = new Uri(config.JavaRuntimeIndexUrl);
        // The index maps platform, then component, to a list of releases, and the first release of
        // that list is taken.
        var index = await GetJsonAsync<Dictionary<string, Dictionary<string, List<RuntimeRelease>>>>(indexUri, ct);
        var release = index.GetValueOrDefault(JavaPlatform)?.GetValueOrDefault(component)?.FirstOrDefault()
            ?? throw new InvalidDataException($"No Java runtime {component} is published for {JavaPlatform}.");
        var manifestUri = new Uri(indexUri, release.Manifest.Url);
        var runtime = await GetJsonAsync<RuntimeManifest>(manifestUri, ct);
        // Directory entries are created and file entries with a raw download are fetched; any
        // other entry type is skipped.
        foreach (var (name, entry) in runtime.Files)
        {
            var target = Path.Combine(paths.JavaDirectory, name);
            if (entry.Type == "directory")
            {
                Directory.CreateDirectory(target);
            }
            else if (entry is { Type: "file", Downloads.Raw: { } raw })
            {
                await FetchAsync(new Uri(manifestUri, raw.Url), target, raw.Sha1, ct);
                // Execute bits are added on top of the mode the file already has.
                if (entry.Executable && !OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(target, File.GetUnixFileMode(target)
                        | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                }
            }
        }
    }

    /// <summary>The runtime index's name for this OS and architecture.</summary>
    private static string JavaPlatform => (PlatformInfo.MojangOsName, RuntimeInformation.OSArchitecture) switch
    {
        ("windows", Architecture.X86) => "windows-x86",
        ("windows", Architecture.Arm64) => "windows-arm64",
        ("windows", _) => "windows-x64",
        ("osx", Architecture.Arm64) => "mac-os-arm64",
        ("osx", _) => "mac-os",
        (_, Architecture.X86) => "linux-i386",
        (_, Architecture.Arm64) => "linux-arm64",
        _ => "linux",
    };

    /// <summary>Downloads the file unless the one on disk already has the published SHA-1.</summary>
    private async Task FetchAsync(Uri uri, string target, string sha1, CancellationToken ct)
    {
        if (!await downloads.MatchesAsync(target, sha1, HashKind.Sha1, ct))
        {
            await downloads.DownloadAsync(http, uri, target, sha1, null, ct, HashKind.Sha1);
        }
    }

    /// <summary>
    /// A document that deserializes to null throws InvalidDataException, so the caller reports it
    /// like any other bad document.
    /// </summary>
    private async Task<T> GetJsonAsync<T>(Uri uri, CancellationToken ct) =>
        await http.GetFromJsonAsync<T>(uri, VersionManifest.Options, ct)
        ?? throw new InvalidDataException("Empty document at " + uri);

    /// <summary>
    /// These records mirror only the JSON members this class reads, and other members of each
    /// document are ignored.
    /// </summary>
    private sealed record VersionList(List<VersionEntry> Versions);

    private sealed record VersionEntry(string Id, string Url, string Sha1);

    private sealed record AssetIndexFile(Dictionary<string, AssetObject> Objects);

    private sealed record AssetObject(string Hash, long Size);

    private sealed record RuntimeRelease(VersionManifest.DownloadInfo Manifest);

    private sealed record RuntimeManifest(Dictionary<string, RuntimeFile> Files);

    /// <summary>
    /// Executable reads as false when the entry omits it.
    /// </summary>
    private sealed record RuntimeFile(string Type, bool Executable, RuntimeDownloads? Downloads);

    private sealed record RuntimeDownloads(VersionManifest.DownloadInfo? Raw);
}
