using System.Text;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Platform;
using Microsoft.Extensions.DependencyInjection;

namespace DravaRa.Launcher.Launch;

/// <summary>
/// Writes the exact Java command line to a file for diagnosis.
/// </summary>
/// <remarks>
/// Producing it on demand rather than from whatever launch last happened means
/// the file always reflects the current configuration, even if nothing has been
/// played since the configuration last changed.
/// </remarks>
public static class LaunchCommandDump
{
    public static void Write(IServiceProvider services)
    {
        var config = services.GetRequiredService<LauncherConfig>();
        var paths = services.GetRequiredService<LauncherPaths>();
        var validator = services.GetRequiredService<GameValidationService>();
        var planner = services.GetRequiredService<LaunchPlanner>();

        var report = new StringBuilder();
        report.AppendLine("DRAVARA launch diagnostic");
        // Only the first architecture alias is shown.
        report.AppendLine($"platform        : {PlatformInfo.MojangOsName} {PlatformInfo.MojangArchAliases[0]}");
        report.AppendLine($"root            : {paths.Root}");
        report.AppendLine($"game directory  : {paths.GameDirectory}");
        report.AppendLine($"java            : {paths.JavaExecutable}");
        report.AppendLine($"version profile : {paths.NeoForgeVersionId(config)}");
        report.AppendLine();

        // Every version directory present, with the files each id expects. A
        // wrong id in a profile json shows up here as a directory without its
        // own name's files. Deliberately shallow: this only lists what is there.
        report.AppendLine("versions/ inventory:");
        if (!Directory.Exists(paths.VersionsDirectory))
        {
            report.AppendLine($"  (no versions directory at {paths.VersionsDirectory})");
        }
        else
        {
            foreach (var directory in Directory.EnumerateDirectories(paths.VersionsDirectory))
            {
                var id = Path.GetFileName(directory);
                var json = paths.VersionJson(id);
                var jar = paths.VersionJar(id);
                // A missing json is shouted as "NO" because a profile cannot work without it; a
                // missing jar is lower-case "no" because some profiles have none.
                report.AppendLine($"  {id,-24} {id}.json: {(File.Exists(json) ? "yes" : "NO")}  {id}.jar: {(File.Exists(jar) ? "yes" : "no")}");

                // Any differently-named profile json in the directory.
                var others = Directory.EnumerateFiles(directory, "*.json")
                    .Select(Path.GetFileName)
                    .Where(name => !string.Equals(name, id + ".json", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (others.Count > 0)
                {
                    report.AppendLine($"  {string.Empty,-24} other json here: {string.Join(", ", others)}");
                }
            }
        }

        report.AppendLine();
        // The checks are run one by one so each line states its own result, unlike the combined
        // Validate message.
        report.AppendLine($"java     : {Describe(validator.ValidateJava())}");
        report.AppendLine($"minecraft: {Describe(validator.ValidateMinecraft())}");
        report.AppendLine($"neoforge : {Describe(validator.ValidateNeoForge())}");
        report.AppendLine($"mod      : {Describe(validator.ValidateMod())}");
        report.AppendLine();

        try
        {
            // An offline identity with a fixed name, so the dump never needs a signed-in player or
            // a real token.
            var plan = planner.Create(paths.NeoForgeVersionId(config), LaunchIdentity.Offline("DiagnosticUser"));
            report.AppendLine($"main class      : {plan.MainClass}");
            report.AppendLine($"required java   : {plan.RequiredJavaMajorVersion}");
            report.AppendLine($"argument count  : {plan.Arguments.Count}");
            report.AppendLine();
            report.AppendLine(plan.JavaExecutable);
            foreach (var argument in plan.Arguments)
            {
                report.AppendLine("  " + argument);
            }
        }
        catch (Exception exception)
        {
            report.AppendLine("Could not build a launch plan:");
            report.AppendLine(exception.ToString());
        }

        // Creating the log directory first means the write does not fail on a fresh install.
        Directory.CreateDirectory(paths.LogDirectory);
        File.WriteAllText(Path.Combine(paths.LogDirectory, "launch-command.txt"), report.ToString());
    }

    private static string Describe(ValidationResult result) => result.IsValid ? "OK" : result.FailureMessage!;
}
