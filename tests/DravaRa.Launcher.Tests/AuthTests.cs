/*
 * Drives the launcher's sign-in flows end to end through Harness. Each test builds a fresh
 * launcher over a temporary root and the FakeServer, works the view-models as the window would,
 * and then checks the page the shell shows, the credential file and the settings file. SignIn and
 * Start are the shared steps, and GamePanelTests reuses SignIn. Restart between steps acts as a
 * new launch over the same files, so a test can see what one start leaves for the next. Tests
 * rewrite FakeServer.Routes to make the server refuse, or set Offline to make every request throw.
 */
using System.Net;
using System.Text;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Launch;
using DravaRa.Launcher.Services;
using DravaRa.Launcher.Ui;
using DravaRa.Launcher.ViewModels;

namespace DravaRa.Launcher.Tests;

/// <summary>Jobs 1-4 and 17: start and resume, sign in, create an account, sign out, backend choice.</summary>
public sealed class AuthTests
{
    /// <summary>
    /// Stands in for the window's password field and is handed to the login and register commands
    /// as their parameter; Clear empties the held text.
    /// </summary>
    public sealed class Box(string password) : IPasswordBox
    {
        public string Password { get; private set; } = password;

        public void Clear() => Password = string.Empty;
    }

    /// <summary>
    /// Fills in the login page and runs its command. The result is the page's error message, which
    /// is null when the sign-in passed, so tests write Assert.Null(await SignIn(...)) for a sign-in
    /// that must succeed.
    /// </summary>
    public static async Task<string?> SignIn(Harness host, string password, bool remember = true, string name = "Steve")
    {
        // The shell is what turns a sign-in into the hub.
        host.Get<ShellViewModel>();
        var login = host.Get<LoginViewModel>();
        login.Username = name;
        login.RememberMe = remember;
        await login.LoginCommand.ExecuteAsync(new Box(password));
        return login.ErrorMessage;
    }

    /// <summary>
    /// Runs the shell's start-up check of a saved session and returns the shell once everything has
    /// settled; Harness.Until fails the test if this takes more than 20 seconds.
    /// </summary>
    private static async Task<ShellViewModel> Start(Harness host)
    {
        var shell = host.Get<ShellViewModel>();
        await shell.InitializeAsync(CancellationToken.None);
        // The hub's game panel starts its own checks; they end before the test does.
        var game = host.Get<LauncherViewModel>();
        // The condition is an or, so on the login page the wait ends at once; on the hub it waits
        // for the game panel's install and server check to finish.
        await Harness.Until(() => shell.CurrentViewModel is not HubViewModel || (!game.IsInstalling && game.ServerStatusText != "CHECKING..."));
        return shell;
    }

    [Fact]
    public async Task StartShowsLoginWhileCheckingAndARememberedSessionGoesStraightToTheHub()
    {
        using var host = new Harness();
        var shell = host.Get<ShellViewModel>();
        // Before InitializeAsync runs, the shell already shows the login page with the checking
        // flag set, so there is a page on screen while the saved session is examined.
        Assert.IsType<LoginViewModel>(shell.CurrentViewModel);
        Assert.True(shell.IsCheckingSavedSession);
        await Start(host);
        Assert.IsType<LoginViewModel>(shell.CurrentViewModel);
        Assert.False(shell.IsCheckingSavedSession);

        Assert.Null(await SignIn(host, Harness.Password));
        Assert.IsType<HubViewModel>(shell.CurrentViewModel);
        // The fake server's refresh token "refresh-1" must not appear as readable text in the
        // saved credential file.
        Assert.DoesNotContain("refresh-1", Encoding.UTF8.GetString(File.ReadAllBytes(host.Paths.CredentialFile)));

        // The new container reads what the last start saved; the default /api/auth/refresh route
        // answers a body holding refresh-1 with a session, and the hub shows.
        host.Restart();
        Assert.IsType<HubViewModel>((await Start(host)).CurrentViewModel);
        Assert.Equal("Steve", host.Get<AuthenticationService>().Player?.DisplayName);

        // A session the server no longer renews leaves the login page with the name filled in.
        host.Server.Routes["/api/auth/refresh"] = _ => FakeServer.Json(new { code = "session_expired", message = "No." }, HttpStatusCode.Unauthorized);
        host.Restart();
        Assert.IsType<LoginViewModel>((await Start(host)).CurrentViewModel);
        // Name and remember flag are compared together as one tuple.
        Assert.Equal(("Steve", true), (host.Get<LoginViewModel>().Username, host.Get<LoginViewModel>().RememberMe));
    }

    [Fact]
    public async Task SignInReportsAnEmptyPasswordWrongCredentialsAndNoConnection()
    {
        using var host = new Harness();
        Assert.Equal("Enter your password.", await SignIn(host, string.Empty));
        // "wrong" does not contain Harness.Password, so the fake login route answers 401 with its
        // invalid_credentials body, and that message is shown unchanged.
        Assert.Equal("Incorrect player name or password.", await SignIn(host, "wrong"));
        // With Offline set, FakeServer.SendAsync throws HttpRequestException for every request,
        // and the page shows this as a connection failure rather than as a refusal.
        host.Server.Offline = true;
        Assert.Equal("Unable to connect to DRAVARA servers.", await SignIn(host, Harness.Password));
        Assert.False(host.Get<AuthenticationService>().IsAuthenticated);
        Assert.False(File.Exists(host.Paths.CredentialFile));
    }

    [Fact]
    public async Task WithoutRememberMeNothingIsKeptForTheNextStart()
    {
        using var host = new Harness();
        Assert.Null(await SignIn(host, Harness.Password, remember: false));
        // With remember off, nothing is written, and after a restart the settings hold an empty
        // remembered name.
        Assert.False(File.Exists(host.Paths.CredentialFile));
        host.Restart();
        Assert.IsType<LoginViewModel>((await Start(host)).CurrentViewModel);
        Assert.Equal(string.Empty, host.Get<LauncherConfig>().RememberedUsername);
    }

    [Fact]
    public async Task ABackendWithoutRefreshRemembersTheNameAndAProtectedPasswordAndSignsInAgain()
    {
        // The DrataZaInternal backend signs in through /auth/game-login, which the fake accepts
        // when the body contains Harness.Password.
        using var host = new Harness(config => config.AuthProvider = AuthProvider.DrataZaInternal);
        Assert.Null(await SignIn(host, Harness.Password));
        // The settings file in the root must hold the name, and must not hold the password as
        // plain text.
        var settings = File.ReadAllText(Path.Combine(host.Root, LauncherConfig.FileName));
        Assert.Contains("\"RememberedUsername\": \"Steve\"", settings);
        Assert.DoesNotContain(Harness.Password, settings);

        host.Restart();
        Assert.IsType<HubViewModel>((await Start(host)).CurrentViewModel);

        // A password the server now refuses is forgotten, not tried on every start.
        host.Server.Routes["/auth/game-login"] = _ => new HttpResponseMessage(HttpStatusCode.Unauthorized);
        host.Restart();
        Assert.IsType<LoginViewModel>((await Start(host)).CurrentViewModel);
        Assert.Equal(string.Empty, host.Get<LauncherConfig>().ProtectedPassword);
    }

    [Fact]
    public async Task ASavedTokenThatDoesNotDecryptReadsAsNoSessionAndIsRemoved()
    {
        using var host = new Harness();
        Directory.CreateDirectory(host.Root);
        // Bytes the launcher never wrote take the place of a saved token: they read as no session,
        // the file is deleted, and no refresh request is sent.
        File.WriteAllBytes(host.Paths.CredentialFile, new byte[64]);
        Assert.IsType<LoginViewModel>((await Start(host)).CurrentViewModel);
        Assert.False(File.Exists(host.Paths.CredentialFile));
        Assert.DoesNotContain("/api/auth/refresh", host.Server.Requests);
    }

    [Fact]
    public async Task CreateAccountChecksThePasswordsTheNameRulesAndTakenNamesThenGoesBackToLogin()
    {
        // FakeServer's /auth/register answers with a bare status and no body, so every message
        // checked below comes from the launcher itself; a 409 follows for any body containing
        // "Taken" as a JSON string.
        using var host = new Harness(config => config.AuthProvider = AuthProvider.DrataZaInternal);
        var shell = host.Get<ShellViewModel>();
        host.Get<LoginViewModel>().ShowRegisterCommand.Execute(null);
        var register = Assert.IsType<RegisterViewModel>(shell.CurrentViewModel);

        // Sets the name and runs the command with an object[] holding the password box and then
        // the confirmation box, returning the page's error.
        async Task<string?> Create(string name, string password, string confirm)
        {
            register.Username = name;
            await register.CreateAccountCommand.ExecuteAsync(new object[] { new Box(password), new Box(confirm) });
            return register.ErrorMessage;
        }

        Assert.Equal("Passwords do not match.", await Create("Alex", "password-1", "password-2"));
        Assert.Equal("Player name must be 3-16 characters.", await Create("Al", Harness.Password, Harness.Password));
        Assert.Equal("Player name may only contain letters, numbers and underscore.", await Create("Al ex", Harness.Password, Harness.Password));
        Assert.Equal("Password must be at least 8 characters.", await Create("Alex", "short", "short"));
        Assert.Equal("That player name is already taken.", await Create("Taken", Harness.Password, Harness.Password));
        // After every refusal the register page stays on screen; only the success below returns to
        // login.
        Assert.IsType<RegisterViewModel>(shell.CurrentViewModel);

        Assert.Null(await Create("Alex", Harness.Password, Harness.Password));
        Assert.IsType<LoginViewModel>(shell.CurrentViewModel);

        // A name with spaces around it is registered trimmed, with the trimmed name's UUID.
        var padded = await host.Get<AuthenticationService>().RegisterAsync(" Alex2 ", Harness.Password, Harness.Password, CancellationToken.None);
        Assert.Equal(LaunchIdentity.OfflineUuidDashed("Alex2"), padded.Value!.Uuid);

        // Opening the register page again and pressing back must also return to login.
        host.Get<LoginViewModel>().ShowRegisterCommand.Execute(null);
        register.BackCommand.Execute(null);
        Assert.IsType<LoginViewModel>(shell.CurrentViewModel);
    }

    [Fact]
    public async Task SignOutForgetsTheSessionAndShowsLogin()
    {
        using var host = new Harness();
        // Here the shell is started before the sign-in, unlike the first test, so the shell is
        // already settled when the hub appears.
        var shell = await Start(host);
        Assert.Null(await SignIn(host, Harness.Password));
        await host.Get<LauncherViewModel>().LogoutCommand.ExecuteAsync(null);
        Assert.IsType<LoginViewModel>(shell.CurrentViewModel);
        Assert.False(File.Exists(host.Paths.CredentialFile));
        Assert.False(host.Get<AuthenticationService>().IsAuthenticated);
    }

    [Fact]
    public async Task AFailedRenewalEndsTheSessionAndShowsLogin()
    {
        using var host = new Harness();
        var shell = await Start(host);
        // A session whose expiresIn is 0 and whose refresh token is "refresh-2". The default
        // refresh route refuses it because its body lacks "refresh-1", so the first request for an
        // access token cannot be renewed: it returns null and drops the shell to login with the
        // credential file removed.
        var expired = new { accessToken = "access-1", refreshToken = "refresh-2", expiresIn = 0, player = new { uuid = "u-1", username = "Steve", displayName = "Steve" } };
        host.Server.Routes["/api/auth/login"] = _ => FakeServer.Json(expired);
        Assert.Null(await SignIn(host, Harness.Password));

        Assert.Null(await host.Get<AuthenticationService>().GetAccessTokenAsync(CancellationToken.None));
        Assert.IsType<LoginViewModel>(shell.CurrentViewModel);
        Assert.False(File.Exists(host.Paths.CredentialFile));
    }

    /// <summary>
    /// The AuthProvider setting alone decides which IAuthBackend the container hands out.
    /// </summary>
    [Theory]
    [InlineData(AuthProvider.DravaRaApi, typeof(DravaRaApiClient))]
    [InlineData(AuthProvider.DrataZaInternal, typeof(DrataZaAuthClient))]
    public void TheSettingsPickTheBackend(AuthProvider provider, Type backend)
    {
        using var host = new Harness(config => config.AuthProvider = provider);
        Assert.IsType(backend, host.Get<IAuthBackend>());
    }
}
