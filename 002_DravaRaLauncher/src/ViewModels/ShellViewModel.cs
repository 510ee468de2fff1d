using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravaRa.Launcher.Services;
using DravaRa.Launcher.Ui;

namespace DravaRa.Launcher.ViewModels;

/// <summary>
/// Owns the chrome-less window and decides which page is shown.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly AuthenticationService auth;
    private readonly IAppShell shell;
    private readonly LoginViewModel login;
    private readonly RegisterViewModel register;
    private readonly HubViewModel hub;

    [ObservableProperty]
    private ObservableObject currentViewModel;

    [ObservableProperty]
    private bool isCheckingSavedSession = true;

    public ShellViewModel(
        AuthenticationService auth,
        LoginViewModel login,
        RegisterViewModel register,
        HubViewModel hub,
        IAppShell shell)
    {
        this.auth = auth;
        this.shell = shell;
        this.login = login;
        this.register = register;
        this.hub = hub;

        // Login is the starting page, so the window shows it while InitializeAsync is still
        // checking for a saved session, with the remembered player name filled in.
        login.Reset();
        currentViewModel = login;

        login.LoginSucceeded += (_, _) => ShowHub();
        login.RegisterRequested += (_, _) => ShowRegister();

        register.Finished += (_, _) => ShowLogin();
        // Logging out of the game goes back to login directly; the hub is never shown without an
        // authenticated player.
        hub.Game.LogoutRequested += (_, _) => ShowLogin();

        // The session can also end outside this view model, on a path
        // that has no UI context of its own.
        auth.SessionEnded += (_, _) => shell.Post(ShowLogin);
    }

    /// <summary>
    /// Tried exactly once, before the user can interact. If it finds a stored
    /// session the player lands straight on the hub.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        try
        {
            if (await auth.TryResumeAsync(ct))
            {
                ShowHub();
            }
        }
        finally
        {
            // Cleared in finally so a cancelled or failed resume never leaves the window stuck in
            // its checking state.
            IsCheckingSavedSession = false;
        }
    }

    [RelayCommand]
    private void Exit() => shell.Shutdown();

    [RelayCommand]
    private void Minimize() => shell.Minimize();

    private void ShowLogin()
    {
        // The video stops the moment login is showing - note this also
        // runs when the session ends without the user asking for it.
        hub.Game.StopVideo();
        // Reset before showing, so a returning user never sees the previous attempt's input or
        // errors.
        login.Reset();
        CurrentViewModel = login;
    }

    private void ShowRegister()
    {
        register.Reset();
        CurrentViewModel = register;
    }

    private void ShowHub()
    {
        // Guards against a stale LoginSucceeded or resume result after the session has already
        // ended; the hub is only activated for a signed-in player.
        if (!auth.IsAuthenticated)
        {
            ShowLogin();
            return;
        }

        hub.Activate();
        CurrentViewModel = hub;
    }
}
