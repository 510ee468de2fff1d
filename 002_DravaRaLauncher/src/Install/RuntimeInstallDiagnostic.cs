using System.Text;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Launch;
using Microsoft.Extensions.DependencyInjection;

namespace DravaRa.Launcher.Install;

/// <summary>
/// The no-window install (<c>--install-runtime</c>): the same install as the game panel's, with
/// each step, the outcome and the validator's verdict written to logs/install-runtime.txt.
/// </summary>
public static class RuntimeInstallDiagnostic
{
    public static async Task RunAsync(IServiceProvider services)
    {
        var paths = services.GetRequiredService<LauncherPaths>();
        var installer = services.GetRequiredService<RuntimeInstaller>();
        var validator = services.GetRequiredService<GameValidationService>();

        var report = new StringBuilder();
        report.AppendLine("DRAVARA runtime install");
        report.AppendLine($"game directory : {paths.GameDirectory}");
        report.AppendLine($"java           : {paths.JavaExecutable}");
        report.AppendLine();

        var steps = new StepLog(report);
        var failure = await installer.EnsureInstalledAsync(steps, CancellationToken.None);
        report.AppendLine();
        report.AppendLine(failure is null ? "install: completed" : "install: FAILED - " + failure);

        var verdict = validator.Validate();
        report.AppendLine(verdict.IsValid ? "validation: OK" : "validation: " + verdict.FailureMessage);

        Directory.CreateDirectory(paths.LogDirectory);
        await File.WriteAllTextAsync(Path.Combine(paths.LogDirectory, "install-runtime.txt"), report.ToString());
    }

    /// <summary>
    /// Writes each new step as it is reported, on the reporting thread, so the report keeps the
    /// install's order.
    /// </summary>
    private sealed class StepLog(StringBuilder report) : IProgress<InstallStep>
    {
        private string last = string.Empty;

        public void Report(InstallStep value)
        {
            if (value.Description != last)
            {
                last = value.Description;
                report.AppendLine("step: " + value.Description);
            }
        }
    }
}
