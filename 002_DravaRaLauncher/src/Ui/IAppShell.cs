namespace DravaRa.Launcher.Ui;

/// <summary>
/// The window-level actions a ViewModel can ask for, without depending on WPF.
/// Implemented in the app project; fakeable in tests.
/// </summary>
public interface IAppShell
{
    /// <summary>Close the launcher window and exit the process.</summary>
    void Shutdown();

    /// <summary>Minimize the launcher window.</summary>
    void Minimize();

    /// <summary>Run an action on the UI thread (no-op when there is no dispatcher).</summary>
    void Post(Action action);
}
