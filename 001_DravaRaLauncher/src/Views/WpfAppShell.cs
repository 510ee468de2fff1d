/*
 * Implements the shell over the current WPF application: shutdown, minimizing the main window if
 * one exists, and running actions on the UI thread.
 */
using DravaRa.Launcher.Ui;

namespace DravaRa.Launcher.Views;

public sealed class WpfAppShell : IAppShell
{
    public void Shutdown() => System.Windows.Application.Current.Shutdown();

    public void Minimize()
    {
        var main = System.Windows.Application.Current.MainWindow;
        if (main is not null)
        {
            main.WindowState = System.Windows.WindowState.Minimized;
        }
    }

    public void Post(Action action)
    {
        // Invoke is synchronous, so Post blocks its caller until the action finishes.
        System.Windows.Application.Current.Dispatcher.Invoke(action);
    }
}
