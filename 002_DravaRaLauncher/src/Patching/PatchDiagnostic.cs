/*
 * Runs a patch check from the command line and writes what it finds to logs/update-check.txt. It
 * records the manifest version, each entry that needs a download with its reason, and the files
 * that sit in delivered folders without being listed. In repair mode it then applies the plan and
 * records the outcome.
 */
using System.Text;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DravaRa.Launcher.Patching;

/// <summary>
/// The no-window update check (<c>--check-updates</c>) and repair (<c>--repair</c>): what the patch
/// manifest says against the game directory, written to logs/update-check.txt.
/// </summary>
public static class PatchDiagnostic
{
    public static async Task RunAsync(IServiceProvider services, bool repair)
    {
        var paths = services.GetRequiredService<LauncherPaths>();
        var config = services.GetRequiredService<LauncherConfig>();
        var patching = services.GetRequiredService<PatchService>();

        var report = new StringBuilder();
        report.AppendLine(repair ? "DRAVARA repair" : "DRAVARA update check");
        report.AppendLine($"manifest       : {config.PatchManifestUrl}");
        report.AppendLine($"game directory : {paths.GameDirectory}");
        report.AppendLine();

        // Without a patch source no request is made, and the report says so instead.
        var plan = patching.IsConfigured ? await patching.CheckAsync(CancellationToken.None) : null;
        if (!patching.IsConfigured)
        {
            report.AppendLine("No patch manifest is configured.");
        }
        else if (plan is null)
        {
            report.AppendLine("Could not reach the update server.");
        }
        else
        {
            report.AppendLine($"version : {plan.Manifest.Version}");
            report.AppendLine(plan.IsUpToDate ? "Up to date." : plan.Describe());
            foreach (var item in plan.Items)
            {
                // The reason is padded to eight characters so that the paths line up.
                report.AppendLine($"  {item.Reason,-8} {item.File.Path}");
            }

            report.AppendLine($"unknown files: {plan.UnknownFiles.Count}");
            foreach (var file in plan.UnknownFiles)
            {
                report.AppendLine($"  {file}");
            }

            if (repair)
            {
                report.AppendLine();
                // An up-to-date plan reports completion without calling ApplyAsync, and unknown
                // files are listed but never removed.
                var failure = plan.IsUpToDate ? null : await patching.ApplyAsync(plan, null, CancellationToken.None);
                report.AppendLine(failure is null ? "repair: completed" : "repair: FAILED - " + failure);
            }
        }

        // The log folder is created first so that the write cannot fail on a fresh root.
        Directory.CreateDirectory(paths.LogDirectory);
        await File.WriteAllTextAsync(Path.Combine(paths.LogDirectory, "update-check.txt"), report.ToString());
    }
}
