using System.Text.Json;
using DravaRa.Launcher.Launch;

namespace DravaRa.Launcher.Config;

/// <summary>
/// Where the launcher keeps its files: settings, logs and the saved session in the root, the game
/// and the Java runtime in their own directories (the settings, or defaults under the root).
/// </summary>
public sealed class LauncherPaths
{
    public LauncherPaths(LauncherConfig config, string root)
    {
        Root = root;
        LogDirectory = Path.Combine(root, "logs");
        CredentialFile = Path.Combine(root, "session.dat");
        GameDirectory = config.GameDirectory.Length > 0 ? config.GameDirectory : Path.Combine(root, "game");
        VersionsDirectory = Path.Combine(GameDirectory, "versions");
        LibrariesDirectory = Path.Combine(GameDirectory, "libraries");
        AssetsDirectory = Path.Combine(GameDirectory, "assets");
        ModsDirectory = Path.Combine(GameDirectory, "mods");
        NativesDirectory = Path.Combine(GameDirectory, "natives");
        JavaDirectory = config.JavaDirectory.Length > 0 ? config.JavaDirectory : Path.Combine(root, "java");
        JavaExecutable = Path.Combine(JavaDirectory, "bin", OperatingSystem.IsWindows() ? "javaw.exe" : "java");
    }

    public string Root { get; }

    public string LogDirectory { get; }

    /// <summary>The protected refresh token of a remembered session.</summary>
    public string CredentialFile { get; }

    public string GameDirectory { get; }

    public string VersionsDirectory { get; }

    public string LibrariesDirectory { get; }

    public string AssetsDirectory { get; }

    public string ModsDirectory { get; }

    public string NativesDirectory { get; }

    public string JavaDirectory { get; }

    public string JavaExecutable { get; }

    /// <summary>The launcher's folder under the user's local application data.</summary>
    public static string ResolveRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "DravaRaLauncher");

    public string VersionJson(string id) => Path.Combine(VersionsDirectory, id, id + ".json");

    public string VersionJar(string id) => Path.Combine(VersionsDirectory, id, id + ".jar");

    /// <summary>The profile id that a NeoForge install of the configured version makes.</summary>
    public string NeoForgeVersionId(LauncherConfig config) => "neoforge-" + config.NeoForgeVersion;

    /// <summary>
    /// True when the profile's json reads as a version profile and every profile it inherits from
    /// is present and reads too.
    /// </summary>
    public bool IsProfileUsable(string id)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (string? current = id; current is not null && seen.Add(current);)
        {
            var json = VersionJson(current);
            if (!File.Exists(json))
            {
                return false;
            }

            try
            {
                current = VersionManifest.Parse(File.ReadAllText(json)).InheritsFrom;
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException)
            {
                return false;
            }
        }

        return true;
    }
}
