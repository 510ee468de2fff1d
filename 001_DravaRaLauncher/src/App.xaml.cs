/*
 * Starts the launcher by building the service container and hooking crash reporting. It then
 * either exits, when startup diagnostics report they handled the command-line arguments, or shows
 * the main window and awaits the shell view model's initialization. The container is kept in a
 * field so that exit can dispose it.
 */
using System.Windows;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Services;
using DravaRa.Launcher.ViewModels;
using DravaRa.Launcher.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DravaRa.Launcher;

public partial class App : System.Windows.Application
{
    private ServiceProvider? serviceProvider;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        serviceProvider = Bootstrapper.BuildServices();
        var log = serviceProvider.GetRequiredService<LauncherLog>();
        var paths = serviceProvider.GetRequiredService<LauncherPaths>();

        // Installed once logging is available, so any later startup failure reaches the crash log.
        CrashReporter.Install(this, log, paths.LogDirectory);
        log.Event("LauncherStarted");

        if (await StartupDiagnostics.TryRunAsync(serviceProvider, e.Args))
        {
            Shutdown();
            return;
        }

        var window = serviceProvider.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();

        var shell = serviceProvider.GetRequiredService<ShellViewModel>();
        await shell.InitializeAsync(System.Threading.CancellationToken.None);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        serviceProvider?.Dispose();
        base.OnExit(e);
    }
}
