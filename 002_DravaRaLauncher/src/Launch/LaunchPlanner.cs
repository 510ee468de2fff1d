/*
 * Turns an installed version profile and a session identity into a full java command line. Create
 * loads the profile chain from the selected profile up through each inheritsFrom parent. It takes
 * the main class, asset index and Java version from the first profile that sets each, and builds
 * the classpath and a token table. It then emits fixed JVM flags, platform extras, the profiles'
 * JVM arguments, the main class and the game arguments, in that order. Library and argument rules
 * are checked through RuleEvaluator.
 */
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Platform;
using System.Text.Json;

namespace DravaRa.Launcher.Launch;

/// <summary>
/// Builds the exact java command line from the version profile chain
/// (selected profile → … → vanilla).
/// </summary>
public sealed class LaunchPlanner
{
    /// <summary>
    /// Supplies the heap sizes and the fallback asset index name.
    /// </summary>
    private readonly LauncherConfig config;
    /// <summary>
    /// Resolves the on-disk locations: version JSON and jar files, libraries, assets, natives, the
    /// game directory and the Java executable.
    /// </summary>
    private readonly LauncherPaths paths;

    public LaunchPlanner(LauncherConfig config, LauncherPaths paths)
    {
        this.config = config;
        this.paths = paths;
    }

    /// <summary>
    /// Create a launch plan for the given version profile and session identity.
    /// </summary>
    public LaunchPlan Create(string versionId, LaunchIdentity identity)
    {
        // LoadProfileChain either returns at least one profile or throws, so chain[0] and
        // chain[^1] are always valid; with a single profile, leaf and resolved are the same entry.
        var chain = LoadProfileChain(versionId);
        var leaf = chain[0];                       // the selected profile (version name and type)
        var resolved = chain[^1];                  // the vanilla foundation in the chain (provides the client jar)

        // The search runs leaf first, so a child profile that names its own main class overrides
        // the one its vanilla parent declares.
        var mainClass = chain.Select(p => p.MainClass)
                             .FirstOrDefault(m => !string.IsNullOrEmpty(m))
            ?? throw new InvalidDataException("No mainClass in the version profile chain.");

        // Within each profile the modern assetIndex.id is preferred over the older assets field;
        // if no profile sets either, the configured Minecraft version name is used.
        var assetIndex = chain.Select(p => p.AssetIndex?.Id ?? p.Assets)
                              .FirstOrDefault(a => !string.IsNullOrEmpty(a))
            ?? config.MinecraftVersion;

        // Zero means no profile in the chain states a Java major version.
        var requiredJava = (int)chain.Select(p => p.JavaVersion?.MajorVersion ?? 0).FirstOrDefault(v => v > 0);

        var classpath = BuildClasspath(chain, resolved.Id, mainClass);

        // Keys match the ${name} placeholders in profile arguments. Auth values come from the
        // identity, with an empty xuid and client id and a legacy user type.
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["auth_player_name"] = identity.PlayerName,
            ["auth_uuid"] = identity.Uuid,
            ["auth_access_token"] = identity.AccessToken,
            ["auth_xuid"] = string.Empty,
            ["clientid"] = string.Empty,
            ["user_type"] = "legacy",
            ["user_properties"] = "{}",
            ["version_name"] = leaf.Id,
            ["version_type"] = leaf.Type ?? "release",
            ["game_directory"] = paths.GameDirectory,
            ["assets_root"] = paths.AssetsDirectory,
            ["game_assets"] = paths.AssetsDirectory,
            ["assets_index_name"] = assetIndex,
            ["natives_directory"] = paths.NativesDirectory,
            ["launcher_name"] = "DravaRa",
            ["launcher_version"] = "1.0.0",
            ["library_directory"] = paths.LibrariesDirectory,
            ["classpath_separator"] = Path.PathSeparator.ToString(),
            ["classpath"] = string.Join(Path.PathSeparator, classpath),
        };

        // Fixed JVM options come first, so the profile-supplied JVM arguments appended later
        // follow them on the command line.
        var arguments = new List<string>
        {
            $"-Xms{config.MinRamMb}M",
            $"-Xmx{config.MaxRamMb}M",
            "-Dfile.encoding=UTF-8",
            "-Dstdout.encoding=UTF-8",
            "-Dstderr.encoding=UTF-8",
            $"-Djava.library.path={paths.NativesDirectory}",
            "-XX:+UnlockExperimentalVMOptions",
            "-XX:+UseG1GC",
        };
        arguments.AddRange(PlatformInfo.ExtraJvmArguments);

        var jvm = chain.Where(p => p.Arguments is not null)
                       .SelectMany(p => Expand(p.Arguments!.Jvm, tokens))
                       .ToList();
        // Profiles that only use the legacy minecraftArguments string yield no JVM arguments, so
        // the classpath is passed explicitly; without it the main class could not be found.
        if (jvm.Count == 0)
        {
            jvm.Add("-cp");
            jvm.Add(tokens["classpath"]);
        }
        arguments.AddRange(jvm);
        // The main class separates JVM options from game arguments; everything after it goes to
        // the game.
        arguments.Add(mainClass);

        // Modern game arguments take priority; the legacy space-separated minecraftArguments
        // string, the first non-empty one so a child's overrides its parent's, is used only when
        // no profile yields any.
        var game = chain.Where(p => p.Arguments is not null)
                        .SelectMany(p => Expand(p.Arguments!.Game, tokens))
                        .ToList();
        if (game.Count == 0)
        {
            game.AddRange((chain.Select(p => p.MinecraftArguments).FirstOrDefault(a => !string.IsNullOrEmpty(a)) ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(a => Substitute(a, tokens)));
        }
        arguments.AddRange(game);

        // The game directory becomes the working directory, and a required Java version of zero is
        // passed through unchanged.
        return new LaunchPlan(paths.JavaExecutable, paths.GameDirectory, arguments, mainClass, requiredJava);
    }

    /// <summary>
    /// Load the chain <c>selected → … → vanilla</c> by following each profile's
    /// <c>inheritsFrom</c>.
    /// </summary>
    internal List<VersionManifest> LoadProfileChain(string versionId)
    {
        var chain = new List<VersionManifest>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? current = versionId;

        // The seen set, compared case-insensitively, ends the walk when a profile inherits from
        // one already loaded, so a cycle stops instead of looping.
        while (current is not null && seen.Add(current))
        {
            var json = paths.VersionJson(current);
            if (!File.Exists(json))
            {
                // The error lists the installed version folder names, or (none) when the versions
                // directory is missing, so a valid id can be picked.
                var existing = Directory.Exists(paths.VersionsDirectory)
                    ? string.Join(", ", Directory
                        .EnumerateDirectories(paths.VersionsDirectory)
                        .Select(Path.GetFileName))
                    : "(none)";
                throw new FileNotFoundException(
                    $"Version profile '{current}' not found at {json}. " +
                    $"Installed profiles: {existing}", json);
            }

            var profile = VersionManifest.Parse(File.ReadAllText(json));
            chain.Add(profile);
            // A null inheritsFrom ends the loop at the root profile.
            current = profile.InheritsFrom;
        }

        return chain;
    }

    /// <summary>
    /// JVM classpath: &lt;library&gt; list from every profile plus the vanilla client jar.
    /// The client jar is left out when the main class is the BootstrapLauncher or a
    /// library already provides a <c>client-*</c> artifact.
    /// </summary>
    private List<string> BuildClasspath(List<VersionManifest> profiles, string vanillaVersionId, string mainClass)
    {
        var cp = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Profiles are walked leaf first, so a child's libraries come before, and by the key check
        // below displace, the same artifact declared by a parent.
        foreach (var library in profiles.SelectMany(p => p.Libraries))
        {
            if (!RuleEvaluator.Allows(library.Rules))
            {
                continue;
            }

            if (library.Natives is not null && library.Downloads?.Artifact is null)
            {
                // Only artifact-style native entries ride the classpath.
                continue;
            }

            // Libraries without a download path fall back to the path built from their Maven
            // coordinate; a coordinate with fewer than three parts yields null and is skipped.
            var artifactPath = library.Downloads?.Artifact?.Path ?? MavenPath(library.Name);
            if (artifactPath is null)
            {
                continue;
            }

            // The first declaration of an artifact wins.
            if (seen.Add(ArtifactKey(library.Name)))
            {
                // Repository paths use forward slashes and are converted to the local separator
                // under the libraries directory.
                cp.Add(Path.Combine(paths.LibrariesDirectory,
                    artifactPath.Replace('/', Path.DirectorySeparatorChar)));
            }
        }

        var isBootstrap = mainClass.Equals("cpw.mods.bootstraplauncher.BootstrapLauncher", StringComparison.Ordinal);
        var hasClientArtifact = cp.Any(p =>
            Path.GetFileName(p).StartsWith("client-", StringComparison.OrdinalIgnoreCase));

        if (!isBootstrap && !hasClientArtifact)
        {
            // The vanilla jar is appended last and only when it exists on disk, so a missing jar
            // is left out here rather than raising an error.
            var vanillaJar = paths.VersionJar(vanillaVersionId);
            if (File.Exists(vanillaJar))
            {
                cp.Add(vanillaJar);
            }
        }

        return cp;
    }

    /// <summary>
    /// Group+artifact (and classifier) identity of a Maven coordinate, ignoring the version.
    /// </summary>
    private static string ArtifactKey(string mavenName)
    {
        // Example: org.lwjgl:lwjgl:3.3.1:natives-linux gives org.lwjgl:lwjgl:natives-linux and
        // com.x:y:2.0 gives com.x:y, so two versions of one artifact share a key while different
        // classifiers stay distinct. A name with fewer than two parts is returned unchanged.
        var parts = mavenName.Split(':');
        if (parts.Length < 2)
        {
            return mavenName;
        }
        var ga = parts[0] + ":" + parts[1];
        if (parts.Length <= 3)
        {
            return ga;
        }
        // Any @extension suffix is dropped from the classifier.
        var classifier = parts[3].Split('@')[0];
        return ga + ":" + classifier;
    }

    /// <summary>
    /// Convert a Maven coordinate (group:artifact:version[:classifier][@ext]) to a repo path.
    /// </summary>
    internal static string? MavenPath(string mavenName)
    {
        // Example: com.example:lib:1.0:natives@zip gives com/example/lib/1.0/lib-1.0-natives.zip,
        // and com.example:lib:1.0 gives com/example/lib/1.0/lib-1.0.jar.
        var parts = mavenName.Split(':');
        if (parts.Length < 3)
        {
            return null;
        }

        var group = parts[0].Replace('.', '/');
        var artifact = parts[1];
        var version = parts[2];
        var extension = "jar";

        // An @ext on the version part, as in a:b:1.0@zip, sets the extension when no classifier
        // carries one.
        var at = version.IndexOf('@');
        if (at >= 0)
        {
            extension = version[(at + 1)..];
            version = version[..at];
        }

        var classifier = parts.Length > 3 ? "-" + parts[3].Split('@')[0] : string.Empty;
        // An @ext on the classifier overrides any extension taken from the version part.
        if (parts.Length > 3 && parts[3].Contains('@'))
        {
            extension = parts[3].Split('@')[1];
        }

        return $"{group}/{artifact}/{version}/{artifact}-{version}{classifier}.{extension}";
    }

    /// <summary>
    /// Yields the substituted strings of one profile's jvm or game list in order. Plain strings are
    /// always emitted, while objects are emitted only when their rules allow, from value or values
    /// as a single string or an array of strings. Other element kinds and non-string array items
    /// are skipped.
    /// </summary>
    private static IEnumerable<string> Expand(List<JsonElement> arguments, Dictionary<string, string> tokens)
    {
        foreach (var element in arguments)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                {
                    yield return Substitute(element.GetString()!, tokens);
                    break;
                }

                case JsonValueKind.Object:
                    // An object without rules is unconditional, since Allows treats a null list as
                    // allowed.
                    var conditional = element.TryGetProperty("rules", out var rules)
                        ? JsonSerializer.Deserialize<List<RuleInfo>>(rules.GetRawText(), VersionManifest.Options)
                        : null;
                    if (!RuleEvaluator.Allows(conditional))
                    {
                        break;
                    }

                    if (element.TryGetProperty("value", out var value) || element.TryGetProperty("values", out value))
                    {
                        if (value.ValueKind == JsonValueKind.String)
                        {
                            yield return Substitute(value.GetString()!, tokens);
                        }
                        else if (value.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var part in value.EnumerateArray())
                            {
                                if (part.ValueKind == JsonValueKind.String)
                                {
                                    yield return Substitute(part.GetString()!, tokens);
                                }
                            }
                        }
                    }

                    break;
            }
        }
    }

    private static string Substitute(string argument, Dictionary<string, string> tokens)
    {
        // Arguments without ${ are returned untouched, skipping the walk over every token.
        if (!argument.Contains("${", StringComparison.Ordinal))
        {
            return argument;
        }

        // Each token is replaced ordinally and case-sensitively; a placeholder with no matching
        // key, such as ${unknown}, is left as written.
        foreach (var (name, value) in tokens)
        {
            argument = argument.Replace("${" + name + "}", value, StringComparison.Ordinal);
        }

        return argument;
    }
}
