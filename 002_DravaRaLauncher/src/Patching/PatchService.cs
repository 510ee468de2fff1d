using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Models;
using DravaRa.Launcher.Services;

namespace DravaRa.Launcher.Patching;

/// <summary>The patch manifest: DRAVARA's own files that the launcher keeps current in the game directory.</summary>
public sealed record PatchManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("files")] IReadOnlyList<ManifestFile> Files);

/// <summary>One manifest entry that needs download, and why.</summary>
public sealed record PatchItem(ManifestFile File, PatchReason Reason);

/// <summary>Where an apply stands: file FileIndex of FileCount, and the whole apply's percent.</summary>
public sealed record PatchProgress(int FileIndex, int FileCount, string FileName, double Percent);

/// <summary>What a check found: the entries to download, and the files the manifest does not list.</summary>
public sealed record PatchPlan(PatchManifest Manifest, IReadOnlyList<PatchItem> Items, IReadOnlyList<string> UnknownFiles)
{
    public bool IsUpToDate => Items.Count == 0;

    /// <summary>The one status line of the game panel.</summary>
    public string Describe()
    {
        var missing = Items.Count(i => i.Reason == PatchReason.Missing);
        return $"Update available: {Items.Count} of {Manifest.Files.Count} files ({missing} missing, {Items.Count - missing} changed).";
    }
}

/// <summary>
/// Compares the self-hosted patch manifest with the game directory and downloads what is missing
/// or changed.
/// </summary>
public sealed class PatchService
{
    private readonly HttpClient http;
    private readonly LauncherConfig config;
    private readonly LauncherPaths paths;
    private readonly FileVerificationService verification;
    private readonly DownloadService downloads;
    private readonly LauncherLog log;

    public PatchService(HttpClient http, LauncherConfig config, LauncherPaths paths, FileVerificationService verification, DownloadService downloads, LauncherLog log)
    {
        this.http = http;
        this.config = config;
        this.paths = paths;
        this.verification = verification;
        this.downloads = downloads;
        this.log = log;
    }

    /// <summary>False when the settings name no patch manifest.</summary>
    public bool IsConfigured => config.PatchManifestUrl.Length > 0;

    /// <summary>The plan, or null when the manifest cannot be fetched or read.</summary>
    public async Task<PatchPlan?> CheckAsync(CancellationToken ct)
    {
        PatchManifest? manifest;
        try
        {
            manifest = await http.GetFromJsonAsync<PatchManifest>(config.PatchManifestUrl, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or InvalidOperationException)
        {
            log.Warn("PatchCheckFailed", ex.Message);
            return null;
        }

        if (manifest?.Files is null)
        {
            log.Warn("PatchCheckFailed", "the manifest lists no files");
            return null;
        }

        var items = new List<PatchItem>();
        foreach (var file in manifest.Files)
        {
            var target = Target(file);
            if (!File.Exists(target))
            {
                items.Add(new PatchItem(file, PatchReason.Missing));
            }
            else if (!await verification.MatchesAsync(target, file.Size, file.Sha256, ct))
            {
                items.Add(new PatchItem(file, PatchReason.Changed));
            }
        }

        // The files in the folders the manifest delivers into that it does not list.
        var listed = manifest.Files.Select(Target).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unknown = listed.Select(Path.GetDirectoryName).Distinct().Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder!))
            .Where(file => !listed.Contains(file))
            .Select(file => Path.GetRelativePath(paths.GameDirectory, file))
            .ToList();

        log.Event("PatchChecked", $"version={manifest.Version} items={items.Count} unknown={unknown.Count}");
        return new PatchPlan(manifest, items, unknown);
    }

    /// <summary>
    /// Downloads each item into place. Returns null on success, else the message for the player;
    /// a file that fails leaves the one on disk as it was.
    /// </summary>
    public async Task<string?> ApplyAsync(PatchPlan plan, IProgress<PatchProgress>? progress, CancellationToken ct)
    {
        log.Event("PatchStarted", $"version={plan.Manifest.Version} files={plan.Items.Count}");
        var manifestUri = new Uri(config.PatchManifestUrl);
        var total = Math.Max(1, plan.Items.Sum(i => i.File.Size));
        long done = 0;
        for (var index = 0; index < plan.Items.Count; index++)
        {
            var file = plan.Items[index].File;
            var name = Path.GetFileName(file.Path);
            void Report() => progress?.Report(new PatchProgress(index + 1, plan.Items.Count, name, Math.Min(100, 100.0 * done / total)));

            Report();
            try
            {
                // An entry without a url lies at its path relative to the manifest.
                var uri = new Uri(manifestUri, file.Url.Length > 0 ? file.Url : file.Path);
                await downloads.DownloadAsync(http, uri, Target(file), file.Sha256, bytes => { done += bytes; Report(); }, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested
                                       && ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or TaskCanceledException)
            {
                log.Error("PatchFailed", file.Path, ex);
                return $"Update failed: {name} could not be downloaded.";
            }
        }

        log.Event("PatchCompleted", $"version={plan.Manifest.Version}");
        return null;
    }

    private string Target(ManifestFile file) =>
        Path.GetFullPath(Path.Combine(paths.GameDirectory, file.Path.Replace('/', Path.DirectorySeparatorChar)));
}
