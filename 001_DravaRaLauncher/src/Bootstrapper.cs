/*
 * Builds the launcher's dependency container: core services first, then the WPF shell and main
 * window, each registered as a single shared instance.
 */
using DravaRa.Launcher.Ui;
using DravaRa.Launcher.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DravaRa.Launcher;

public static class Bootstrapper
{
    public static ServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        CoreBootstrapper.AddLauncherCore(services);

        services.AddSingleton<IAppShell, WpfAppShell>();
        services.AddSingleton<MainWindow>();

        return services.BuildServiceProvider();
    }
}
