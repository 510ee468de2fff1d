using System.Text.Json;
using System.Text.Json.Serialization;

namespace DravaRa.Launcher.Config;

/// <summary>
/// The settings file (settings.json) in the launcher's root. A missing file gives the defaults:
/// the development environment, with every backend on the local API.
/// </summary>
public sealed class LauncherConfig
{
    public const string FileName = "settings.json";

    private const string LocalApiUrl = "http://localhost:5000/";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public LauncherEnvironment Environment { get; set; } = LauncherEnvironment.Development;

    public AuthProvider AuthProvider { get; set; } = AuthProvider.DrataZaInternal;

    public string DevelopmentApiUrl { get; set; } = LocalApiUrl;

    public string ProductionApiUrl { get; set; } = LocalApiUrl;

    /// <summary>The development backend's auth endpoints (auth/register, auth/game-login).</summary>
    public string DrataZaApiUrl { get; set; } = LocalApiUrl;

    /// <summary>
    /// The API of <see cref="Environment"/> as it stood at load, so a change in the settings
    /// takes effect after a restart.
    /// </summary>
    [JsonIgnore]
    public string ApiBaseUrl { get; private set; } = LocalApiUrl;

    /// <summary>The address of the backend that issues the game token.</summary>
    [JsonIgnore]
    public string GameApiBaseUrl => AuthProvider == AuthProvider.DravaRaApi ? ApiBaseUrl : DrataZaApiUrl;

    /// <summary>DRAVARA's own files (mod, NeoForge profile, configs); empty means no patch source.</summary>
    public string PatchManifestUrl { get; set; } = LocalApiUrl + "mirror/dravara/manifest.json";

    public string VersionManifestUrl { get; set; } = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

    public string AssetResourcesUrl { get; set; } = "https://resources.download.minecraft.net/";

    public string JavaRuntimeIndexUrl { get; set; } =
        "https://piston-meta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";

    public string MinecraftVersion { get; set; } = "1.21.1";

    public string NeoForgeVersion { get; set; } = "21.1.77";

    public string ModId { get; set; } = "dravara";

    /// <summary>Empty means the default under the launcher's root.</summary>
    public string GameDirectory { get; set; } = string.Empty;

    /// <summary>Empty means the default under the launcher's root.</summary>
    public string JavaDirectory { get; set; } = string.Empty;

    public int MinRamMb { get; set; } = 2048;

    public int MaxRamMb { get; set; } = 4096;

    public bool CloseLauncherOnLaunch { get; set; }

    public bool AutoPatchOnPlay { get; set; } = true;

    /// <summary>Empty hides the link.</summary>
    public string DiscordUrl { get; set; } = string.Empty;

    /// <summary>Empty hides the link.</summary>
    public string WebsiteUrl { get; set; } = string.Empty;

    /// <summary>Empty hides the video.</summary>
    public string YouTubeUrl { get; set; } = string.Empty;

    public string RememberedUsername { get; set; } = string.Empty;

    /// <summary>The remembered password, protected for this user (TokenStorage.ProtectString).</summary>
    public string ProtectedPassword { get; set; } = string.Empty;

    public static LauncherConfig Load(string root)
    {
        var path = Path.Combine(root, FileName);
        var config = File.Exists(path)
            ? JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), JsonOptions) ?? new LauncherConfig()
            : new LauncherConfig();
        config.ApiBaseUrl = config.Environment == LauncherEnvironment.Production
            ? config.ProductionApiUrl
            : config.DevelopmentApiUrl;
        return config;
    }

    public static void Save(string root, LauncherConfig config)
    {
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, FileName), JsonSerializer.Serialize(config, JsonOptions));
    }
}
