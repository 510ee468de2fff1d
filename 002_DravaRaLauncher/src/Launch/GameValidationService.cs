using System.IO.Compression;
using System.Linq;
using System.Text;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Services;

namespace DravaRa.Launcher.Launch;

public sealed record ValidationResult(bool IsValid, string? FailureMessage)
{
    public static readonly ValidationResult Success = new(true, null);

    public static ValidationResult Fail(string message) => new(false, message);

    /// <summary>
    /// The path goes on its own line below the message, so the reader sees what is missing and
    /// where to look.
    /// </summary>
    public static ValidationResult Fail(string message, string path) =>
        new(false, message + Environment.NewLine + path);
}

/// <summary>
/// Checks that everything a launch needs is installed before Java is asked to start.
/// </summary>
public sealed class GameValidationService
{
    private readonly LauncherConfig config;
    private readonly LauncherPaths paths;
    private readonly LauncherLog log;

    public GameValidationService(LauncherConfig config, LauncherPaths paths, LauncherLog log)
    {
        this.config = config;
        this.paths = paths;
        this.log = log;
    }

    /// <summary>
    /// Everything a launch depends on, in one call.
    /// </summary>
    public ValidationResult Validate()
    {
        // All four checks always run, so one report lists every missing piece instead of stopping
        // at the first.
        var failures = new[] { ValidateJava(), ValidateMinecraft(), ValidateNeoForge(), ValidateMod() }
            .Where(result => !result.IsValid)
            .Select(result => result.FailureMessage!)
            .ToList();

        // Failures are separated by a blank line; each failure already holds its message and path
        // on two lines.
        return failures.Count == 0
            ? ValidationResult.Success
            : ValidationResult.Fail(string.Join(Environment.NewLine + Environment.NewLine, failures));
    }

    public ValidationResult ValidateJava()
    {
        if (!File.Exists(paths.JavaExecutable))
        {
            return ValidationResult.Fail("Java runtime is missing.", paths.JavaExecutable);
        }

        log.Event("JavaFound", paths.JavaExecutable);
        return ValidationResult.Success;
    }

    public ValidationResult ValidateMinecraft()
    {
        var version = config.MinecraftVersion;

        // Either the vanilla profile with its jar, or a jar under the NeoForge
        // profile, is enough.
        var vanillaInstalled = File.Exists(paths.VersionJson(version)) && File.Exists(paths.VersionJar(version));
        // A jar under the NeoForge profile id counts even when the vanilla json or jar is absent.
        var neoForgeJar = File.Exists(paths.VersionJar(paths.NeoForgeVersionId(config)));
        if (!vanillaInstalled && !neoForgeJar)
        {
            return ValidationResult.Fail(
                $"Minecraft {version} installation is incomplete.",
                paths.VersionsDirectory);
        }

        return ValidationResult.Success;
    }

    public ValidationResult ValidateNeoForge()
    {
        var version = paths.NeoForgeVersionId(config);
        if (!paths.IsProfileUsable(version))
        {
            return ValidationResult.Fail($"NeoForge installation is incomplete.", paths.VersionJson(version));
        }

        log.Event("NeoForgeValidated", version);
        return ValidationResult.Success;
    }

    public ValidationResult ValidateMod()
    {
        if (!Directory.Exists(paths.ModsDirectory))
        {
            return ValidationResult.Fail(
                "DRAVARA mod is missing.",
                paths.ModsDirectory);
        }

        // Only the top level of the mods directory is searched; the first jar that passes is
        // enough, and an empty directory fails the same way as a missing one.
        var candidate = Directory.EnumerateFiles(paths.ModsDirectory, "*.jar", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(IsDravaRaMod);

        if (candidate is null)
        {
            return ValidationResult.Fail("DRAVARA mod is missing.", paths.ModsDirectory);
        }

        log.Event("DravaRaModFound", Path.GetFileName(candidate));
        return ValidationResult.Success;
    }

    private bool IsDravaRaMod(string path)
    {
        // Two separate questions, deliberately tried independently. A mod is
        // its metadata, not its filename - someone who renames the jar still
        // gets in. A jar whose identity we could not read gets in as long as
        // the name still says so.
        return NameLooksRight(path) || DeclaresModId(path);
    }

    private bool NameLooksRight(string path)
    {
        // Squash both sides so "DravaRa-Mod_1.2.jar" becomes "dravaramod12" and still matches
        // "dravara".
        var name = Squash(Path.GetFileNameWithoutExtension(path));
        return name.Contains(Squash(config.ModId), StringComparison.Ordinal)
            || name.Contains("dravara", StringComparison.Ordinal);
    }

    /// <summary>
    /// A jar's neoforge.mods.toml has a modId entry, which is the stronger test.
    /// </summary>
    private bool DeclaresModId(string path)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            // The NeoForge file name is preferred; the older mods.toml is the fallback.
            var metadata = archive.GetEntry("META-INF/neoforge.mods.toml")
                ?? archive.GetEntry("META-INF/mods.toml");
            if (metadata is null)
            {
                return false;
            }

            // Read line by line rather than deserialising the whole file.
            using var reader = new StreamReader(metadata.Open());
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                var trimmed = line.TrimStart();
                // The id must appear in double quotes on a line starting with modId, compared
                // without case; a single-quoted value or a line that only mentions the id
                // elsewhere does not match.
                if (trimmed.StartsWith("modId", StringComparison.OrdinalIgnoreCase)
                    && trimmed.Contains("\"" + config.ModId + "\"", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Not ours to open is the same as not being the mod.
        }

        return false;
    }

    /// <summary>
    /// Removes everything a filename might be hiding, so that a check survives renaming.
    /// </summary>
    private static string Squash(string value)
    {
        // Only letters and digits survive, lower-cased invariantly, so spaces, dashes, dots and
        // underscores never affect a match; an empty input gives an empty string.
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        return builder.ToString();
    }
}
