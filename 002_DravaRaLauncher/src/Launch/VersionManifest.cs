using System.Text.Json;

namespace DravaRa.Launcher.Launch;

/// <summary>
/// A version profile (versions/&lt;id&gt;/&lt;id&gt;.json): the vanilla game's, or a loader's
/// that inherits from it.
/// </summary>
public sealed class VersionManifest
{
    /// <summary>Profiles use camelCase names.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public string Id { get; init; } = string.Empty;

    public string? Type { get; init; }

    public string? MainClass { get; init; }

    public string? InheritsFrom { get; init; }

    public string? Assets { get; init; }

    public AssetIndexInfo? AssetIndex { get; init; }

    public JavaVersionInfo? JavaVersion { get; init; }

    public ArgumentsInfo? Arguments { get; init; }

    /// <summary>The space-separated game arguments of older profiles.</summary>
    public string? MinecraftArguments { get; init; }

    public List<LibraryInfo> Libraries { get; init; } = [];

    public DownloadsInfo? Downloads { get; init; }

    /// <exception cref="InvalidDataException">The text is JSON but not a profile.</exception>
    public static VersionManifest Parse(string json) =>
        JsonSerializer.Deserialize<VersionManifest>(json, Options)
        ?? throw new InvalidDataException("The version profile is empty.");

    public sealed class AssetIndexInfo : DownloadInfo
    {
        public string Id { get; init; } = string.Empty;
    }

    public sealed class JavaVersionInfo
    {
        public string? Component { get; init; }

        public int MajorVersion { get; init; }
    }

    /// <summary>Each entry is a string, or an object with rules and a value or values.</summary>
    public sealed class ArgumentsInfo
    {
        public List<JsonElement> Jvm { get; init; } = [];

        public List<JsonElement> Game { get; init; } = [];
    }

    public sealed class DownloadsInfo
    {
        public DownloadInfo? Client { get; init; }
    }

    public sealed class LibraryInfo
    {
        public string Name { get; init; } = string.Empty;

        public List<RuleInfo>? Rules { get; init; }

        public Dictionary<string, string>? Natives { get; init; }

        public LibraryDownloadsInfo? Downloads { get; init; }
    }

    public sealed class LibraryDownloadsInfo
    {
        public ArtifactInfo? Artifact { get; init; }
    }

    public sealed class ArtifactInfo : DownloadInfo
    {
        /// <summary>The path under libraries/.</summary>
        public string? Path { get; init; }
    }

    public class DownloadInfo
    {
        public string Url { get; init; } = string.Empty;

        public string Sha1 { get; init; } = string.Empty;

        public long Size { get; init; }
    }
}

/// <summary>One allow or disallow rule of a library or a conditional argument.</summary>
public sealed class RuleInfo
{
    public string Action { get; init; } = "allow";

    public OsInfo? Os { get; init; }

    /// <summary>Launcher features the rule asks for (demo, custom resolution, …).</summary>
    public Dictionary<string, bool>? Features { get; init; }

    public sealed class OsInfo
    {
        public string? Name { get; init; }

        public string? Arch { get; init; }
    }
}
