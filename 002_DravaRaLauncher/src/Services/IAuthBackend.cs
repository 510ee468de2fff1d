using DravaRa.Launcher.Models;

namespace DravaRa.Launcher.Services;

/// <summary>
/// The backend the launcher talks to for authentication. The DrataZa dev backend and
/// the official one both implement this; the ViewModel depends only on the interface
/// (LLD-01, <c>IAuthBackend</c>).
/// </summary>
public interface IAuthBackend
{
    /// <summary>The selected provider can keep a launcher session (refresh token).</summary>
    bool SupportsPersistentSession { get; }

    /// <summary>The selected provider allows launching the game right now.</summary>
    bool SupportsGameSession { get; }

    /// <summary>
    /// confirmPassword is passed through so a provider can check it against password.
    /// </summary>
    Task<ApiResult<AuthResponse>> RegisterAsync(
        string username, string password, string confirmPassword, CancellationToken ct);

    Task<ApiResult<AuthResponse>> LoginAsync(string username, string password, CancellationToken ct);

    /// <summary>
    /// This takes the refresh token from an earlier AuthResponse and only helps when
    /// SupportsPersistentSession is true.
    /// </summary>
    Task<ApiResult<AuthResponse>> RefreshAsync(string refreshToken, CancellationToken ct);

    /// <summary>
    /// Check SupportsGameSession before calling; the access token comes from login or refresh.
    /// </summary>
    Task<ApiResult<GameSessionResponse>> CreateGameSessionAsync(string accessToken, CancellationToken ct);

    /// <summary>Best-effort logout: failures are the backend's business, never thrown.</summary>
    Task LogoutAsync(string accessToken, string refreshToken, CancellationToken ct);

    /// <summary>
    /// Whether the provider currently considers itself online. Unsupported providers
    /// answer <c>false</c>, so probing never throws into the launcher (LLD-07:
    /// «Сервер-заглушка» ↔ «Сервер: В сети»).
    /// </summary>
    Task<bool> IsServerOnlineAsync(CancellationToken ct);
}
