using System.Threading;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Models;
using DravaRa.Launcher.Security;

namespace DravaRa.Launcher.Services;

/// <summary>
/// Knows who is signed in and keeps them that way, across restarts.
///
/// With a backend that renews its own tokens, only the long-lived refresh
/// token is persisted (see <see cref="TokenStorage"/>) and the short access
/// token lives in memory, renewed on demand. With a backend that has no
/// renewal, the login details are kept instead, the password protected with
/// Windows DPAPI, and used to sign in again on the next launch.
/// </summary>
public sealed class AuthenticationService
{
    private readonly IAuthBackend api;
    private readonly TokenStorage storage;
    private readonly LauncherConfig config;
    private readonly LauncherPaths paths;
    private readonly LauncherLog log;

    private string? accessToken;
    private string? refreshToken;
    private DateTimeOffset accessTokenExpiresAt;
    private bool isSignedIn;

    public AuthenticationService(IAuthBackend api, TokenStorage storage, LauncherConfig config, LauncherPaths paths, LauncherLog log)
    {
        this.api = api;
        this.storage = storage;
        this.config = config;
        this.paths = paths;
        this.log = log;
    }

    /// <summary>Raised when the session is ended by a failed refresh or logout.</summary>
    public event EventHandler? SessionEnded;

    /// <summary>The signed-in player, or null when not signed in.</summary>
    public PlayerInfo? Player { get; private set; }

    /// <summary>
    /// Both must hold: isSignedIn alone could be true while Player is null if a backend returned no
    /// player.
    /// </summary>
    public bool IsAuthenticated => isSignedIn && Player is not null;

    /// <summary>
    /// True when the active backend has no refresh capability, so the launcher
    /// must keep the login details somewhere to re-authenticate on its own.
    /// The password is then protected with Windows DPAPI (<see cref="TokenStorage.ProtectString"/>),
    /// never written in the clear.
    /// </summary>
    public bool StoresPasswordToRemember => !api.SupportsPersistentSession;

    /// <summary>
    /// False when the active backend's token is not a game session.
    /// </summary>
    public bool SupportsGameSession => api.SupportsGameSession;

    /// <summary>Signs in. Returns a failed result and keeps no session on failure.</summary>
    public async Task<ApiResult<PlayerInfo>> LoginAsync(string username, string password, bool rememberMe, CancellationToken ct)
    {
        log.Event("LoginAttempt", $"username={username}");

        ApiResult<AuthResponse> result = await api.LoginAsync(username, password, ct);
        if (!result.Succeeded)
        {
            log.Event("LoginFailed", $"code={result.Error!.Code}");
            return new ApiResult<PlayerInfo>(default, result.Error);
        }

        Adopt(result.Value!, rememberMe);
        RememberCredentials(username, password, rememberMe);
        log.Event("LoginSuccess", $"player={result.Value!.Player.Username}");
        return ApiResult<PlayerInfo>.Ok(result.Value!.Player);
    }

    /// <summary>
    /// Creates an account. This is *not* signed in afterwards: the player
    /// still has to log in, which keeps register and login as two clearly
    /// separate actions.
    /// </summary>
    public async Task<ApiResult<PlayerInfo>> RegisterAsync(string username, string password, string confirmPassword, CancellationToken ct)
    {
        log.Event("RegisterAttempt", $"username={username}");

        ApiResult<AuthResponse> result = await api.RegisterAsync(username, password, confirmPassword, ct);
        if (!result.Succeeded)
        {
            log.Event("RegisterFailed", $"code={result.Error!.Code}");
            return new ApiResult<PlayerInfo>(default, result.Error);
        }

        log.Event("RegisterSuccess", $"player={result.Value!.Player.Username}");
        return ApiResult<PlayerInfo>.Ok(result.Value!.Player);
    }

    /// <summary>
    /// Called once at startup. Returns true when a previous session was
    /// restored; the caller can then go straight to the hub.
    /// </summary>
    public async Task<bool> TryResumeAsync(CancellationToken ct)
    {
        // The stored-login path always wipes the credential file first, so a token file can never
        // coexist with a resumed password login.
        if (!api.SupportsPersistentSession)
        {
            // No refresh here: re-authenticate with the stored login instead,
            // and drop any refresh token left over from a previous build.
            storage.Clear(paths.CredentialFile);
            return await TryResumeWithCredentialsAsync(ct);
        }

        string? saved = storage.Read(paths.CredentialFile);
        if (saved is null)
        {
            return false;
        }

        ApiResult<AuthResponse> result = await api.RefreshAsync(saved, ct);
        // On any refresh failure the file is cleared, so the next launch starts at login instead
        // of retrying the same token.
        if (!result.Succeeded)
        {
            // Token is invalid/expired/revoked. Never retry the old token:
            log.Event("TokenRefreshFailed", $"code={result.Error!.Code}");
            storage.Clear(paths.CredentialFile);
            return false;
        }

        // A resumed session is, by definition, a remembered one.
        Adopt(result.Value!, rememberMe: true);
        log.Event("TokenRefreshSuccess", $"player={result.Value!.Player.Username}");
        return true;
    }

    /// <summary>
    /// A valid access token, refreshing first if it is close to expiry.
    /// Returns null when the session can no longer be refreshed.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct)
    {
        // Checked before the backend capability, so a signed-out caller always gets null even on a
        // backend without refresh.
        if (!isSignedIn)
        {
            return null;
        }

        // Without refresh the access token is the whole session, so never
        // try to renew it.
        if (!api.SupportsPersistentSession)
        {
            return accessToken;
        }

        if (refreshToken is null)
        {
            return null;
        }

        // Keep a little margin so the token cannot expire in flight.
        if (accessToken is not null && DateTimeOffset.UtcNow < accessTokenExpiresAt.AddSeconds(-30))
        {
            return accessToken;
        }

        ApiResult<AuthResponse> result = await api.RefreshAsync(refreshToken, ct);
        if (!result.Succeeded)
        {
            log.Event("TokenRefreshFailed", $"code={result.Error!.Code}");
            // A failed renewal ends the whole session and raises SessionEnded, which the shell
            // turns into the login page.
            EndSession();
            return null;
        }

        // Keeps the remember choice made at sign-in, so a renewal never starts or stops persisting
        // the refresh token on its own.
        Adopt(result.Value!, RememberMe);
        log.Event("TokenRefreshSuccess");
        return accessToken;
    }

    /// <summary>Ends the session locally and, where possible, on the server.</summary>
    public async Task LogoutAsync(CancellationToken ct)
    {
        // Captured before ClearLocalSession nulls the fields, since the server logout still needs
        // them.
        string? token = refreshToken;
        string? access = accessToken;

        ClearLocalSession();
        storage.Clear(paths.CredentialFile);
        // Wipes the remembered username and protected password too, so the next launch cannot sign
        // back in automatically.
        RememberCredentials(string.Empty, string.Empty, remember: false);

        // Best effort: the local session is already gone either way.
        if (token is not null)
        {
            await api.LogoutAsync(access, token, ct);
        }

        log.Event("Logout");
        SessionEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// For backends without a refresh token: sign in again with the login
    /// details kept locally. The saved login is wiped when that fails.
    /// </summary>
    private async Task<bool> TryResumeWithCredentialsAsync(CancellationToken ct)
    {
        string username = config.RememberedUsername;
        string? password = storage.UnprotectString(config.ProtectedPassword);

        // An empty username or a password that cannot be unprotected means nothing usable was
        // saved; that is a quiet false, not a failure.
        if (username.Length == 0 || password is null)
        {
            return false;
        }

        // Goes through LoginAsync, so a success re-saves the credentials and logs the attempt like
        // a manual sign-in.
        ApiResult<PlayerInfo> result = await LoginAsync(username, password, rememberMe: true, ct);
        if (!result.Succeeded)
        {
            log.Event("LoginFailed", "resume with saved credentials failed");
            // Forgets the saved login so a rejected password is not retried on every launch.
            RememberCredentials(string.Empty, string.Empty, remember: false);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Stores the login for the next launch, or forgets it. The password is
    /// only kept, DPAPI-protected, when the backend cannot renew a session.
    /// </summary>
    private void RememberCredentials(string username, string password, bool remember)
    {
        string wantedUsername = remember ? username.Trim() : string.Empty;
        // A password is only protected and kept when remembering, the backend cannot renew, and
        // the password is not empty; otherwise it becomes empty.
        string wantedPassword = remember && StoresPasswordToRemember && password.Length > 0
            ? storage.ProtectString(password)
            : string.Empty;

        // Skips the config write when nothing would change, counting any non-empty protected
        // password as a change since fresh protection differs from the stored value.
        if (wantedUsername == config.RememberedUsername && wantedPassword.Length == 0 && config.ProtectedPassword.Length == 0)
        {
            return;
        }

        config.RememberedUsername = wantedUsername;
        config.ProtectedPassword = wantedPassword;
        try
        {
            LauncherConfig.Save(paths.Root, config);
        }
        catch (System.IO.IOException)
        {
            // Not saving a convenience must never break signing in.
        }
    }

    private bool RememberMe { get; set; }

    private void Adopt(AuthResponse response, bool rememberMe)
    {
        // A backend without refresh returns no refresh token: keep the access
        // token as the whole session instead of discarding it for that reason.
        accessToken = string.IsNullOrEmpty(response.AccessToken) ? null : response.AccessToken;
        refreshToken = string.IsNullOrEmpty(response.RefreshToken) ? null : response.RefreshToken;
        // ExpiresIn is in seconds from now: a value of 900 gives an expiry 15 minutes after this
        // call.
        accessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(response.ExpiresIn);
        Player = response.Player;
        isSignedIn = true;
        // Remembering needs a refresh token; without one there is nothing to persist, so the flag
        // is false and the file is cleared.
        RememberMe = rememberMe && refreshToken is not null;

        if (RememberMe && refreshToken is not null)
        {
            storage.Save(paths.CredentialFile, refreshToken);
        }
        else
        {
            storage.Clear(paths.CredentialFile);
        }
    }

    private void EndSession()
    {
        ClearLocalSession();
        storage.Clear(paths.CredentialFile);
        SessionEnded?.Invoke(this, EventArgs.Empty);
    }

    private void ClearLocalSession()
    {
        isSignedIn = false;
        accessToken = null;
        refreshToken = null;
        accessTokenExpiresAt = default;
        Player = null;
        RememberMe = false;
    }
}
