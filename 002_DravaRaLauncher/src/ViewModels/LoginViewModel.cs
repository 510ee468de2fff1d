/*
 * Drives the sign-in form. Reset fills it from the saved launcher settings. LoginCommand reads the
 * password from the passed IPasswordBox and hands the name, password and RememberMe to the
 * authentication service. LoginSucceeded or RegisterRequested tell the owner which screen comes
 * next.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Services;
using DravaRa.Launcher.Ui;

namespace DravaRa.Launcher.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    private readonly AuthenticationService _auth;
    private readonly LauncherConfig _config;

    /// <summary>
    /// Each change to the name re-evaluates CanLogin, so the login button is enabled only while the
    /// trimmed name is non-empty.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string username;

    [ObservableProperty]
    private bool rememberMe;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>
    /// IsBusy also gates LoginCommand. Setting it true for the duration of the call blocks a second
    /// submit until the finally block clears it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private bool isBusy;

    public LoginViewModel(AuthenticationService auth, LauncherConfig config)
    {
        _auth = auth;
        _config = config;
        username = string.Empty;
    }

    public string RememberMeHint => _auth.StoresPasswordToRemember
        ? "Saves your player name and password on this computer, encrypted for your user account."
        : "Stay signed in on this computer.";

    public event EventHandler? LoginSucceeded;
    public event EventHandler? RegisterRequested;

    public void Reset()
    {
        ErrorMessage = null;
        IsBusy = false;

        // Only a stored name pre-fills the form; without one the previous name and RememberMe are
        // cleared.
        Username = _config.RememberedUsername;
        RememberMe = _config.RememberedUsername.Length > 0;
    }

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync(object? passwordBox)
    {
        // The password is read from the control when the form is submitted, not bound. A null
        // argument, or one that is not an IPasswordBox, counts as an empty password and only shows
        // the prompt, without calling the service.
        var password = (passwordBox as IPasswordBox)?.Password ?? string.Empty;
        if (password.Length == 0)
        {
            ErrorMessage = "Enter your password.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // Spaces around the name are trimmed, but the password is sent exactly as typed.
            var result = await _auth.LoginAsync(Username.Trim(), password, RememberMe, CancellationToken.None);
            if (!result.Succeeded)
            {
                // On failure the password box keeps its content, so the user can retry without
                // retyping.
                ErrorMessage = result.Error.Message;
                return;
            }

            (passwordBox as IPasswordBox)?.Clear();
            LoginSucceeded?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanLogin() => !IsBusy && Username.Trim().Length > 0;

    [RelayCommand]
    private void ShowRegister() => RegisterRequested?.Invoke(this, EventArgs.Empty);
}
