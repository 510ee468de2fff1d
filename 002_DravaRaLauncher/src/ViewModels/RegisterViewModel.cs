/*
 * Runs the account creation form. CreateAccountCommand takes the password and confirmation
 * controls as a two-element array, checks that they match, and passes the trimmed name and both
 * passwords to the authentication service. Finished is raised both after a successful registration
 * and by Back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravaRa.Launcher.Services;
using DravaRa.Launcher.Ui;

namespace DravaRa.Launcher.ViewModels;

public sealed partial class RegisterViewModel : ObservableObject
{
    private readonly AuthenticationService _auth;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateAccountCommand))]
    private string username;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private string? successMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateAccountCommand))]
    private bool isBusy;

    public RegisterViewModel(AuthenticationService auth)
    {
        _auth = auth;
        username = string.Empty;
    }

    public event EventHandler? Finished;

    public void Reset()
    {
        Username = string.Empty;
        ErrorMessage = null;
        SuccessMessage = null;
        IsBusy = false;
    }

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAccountAsync(object? parameter)
    {
        // Any other parameter shape, such as a single control or a wrong element type, makes the
        // command return silently, with no error message.
        if (parameter is not object[] { Length: 2 } pair
            || pair[0] is not IPasswordBox passwordBox
            || pair[1] is not IPasswordBox confirmBox)
        {
            return;
        }

        var password = passwordBox.Password;
        var confirm = confirmBox.Password;

        // Ordinal comparison makes the match case-sensitive and independent of culture. Two empty
        // entries match and are passed on to the service to judge.
        if (!string.Equals(password, confirm, StringComparison.Ordinal))
        {
            ErrorMessage = "Passwords do not match.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        SuccessMessage = null;

        try
        {
            var result = await _auth.RegisterAsync(Username.Trim(), password, confirm, CancellationToken.None);
            if (!result.Succeeded)
            {
                ErrorMessage = result.Error.Message;
                return;
            }

            // The controls are cleared only on success, so after a failed attempt the typed
            // passwords stay for correction.
            passwordBox.Clear();
            confirmBox.Clear();
            SuccessMessage = "Account created. You can now log in.";
            Finished?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanCreate() => !IsBusy && Username.Trim().Length > 0;

    [RelayCommand]
    private void Back() => Finished?.Invoke(this, EventArgs.Empty);
}
