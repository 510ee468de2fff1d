/*
 * Sends unhandled exceptions to the crash log through process-wide handlers and a UI-thread
 * handler. The UI-thread handler writes the log, marks the exception handled so WPF does not end
 * the application, and warns the user.
 */
using System.Windows;
using System.Windows.Threading;

namespace DravaRa.Launcher.Services;

public static class CrashReporter
{
    public static void Install(System.Windows.Application application, LauncherLog log, string logDirectory)
    {
        CrashLog.InstallProcessHandlers(log, logDirectory);

        application.DispatcherUnhandledException += (_, e) =>
        {
            CrashLog.Write(log, logDirectory, e.Exception, "dispatcher");
            e.Handled = true;
            System.Windows.MessageBox.Show(
                "Something went wrong.\n\n" + e.Exception.Message + "\n\nDetails were written to logs\\crash.log.",
                "DRAVARA",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        };
    }
}
