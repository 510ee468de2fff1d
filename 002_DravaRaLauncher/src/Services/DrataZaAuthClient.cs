/*
 * Implements the auth backend against a service whose register and game-login endpoints issue no
 * tokens. A successful login keeps the username and password in memory, and CreateGameSessionAsync
 * replays them to game-login to get a game token from the response body. Every request goes
 * through SendAsync, which turns transport failures and timeouts into status 0. Each method then
 * maps status codes to ApiResult outcomes, where 0 means offline. RefreshAsync always fails and
 * LogoutAsync only clears the stored pair.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Launch;
using DravaRa.Launcher.Models;

namespace DravaRa.Launcher.Services;

/// <summary>
/// Maps the launcher's chosen username/password onto DrataZa's auth endpoints:
/// <list type="bullet">
/// <item><description><c>POST auth/register</c> — <c>{uuid, name, password}</c></description></item>
/// <item><description><c>POST auth/game-login</c> — <c>{username, password}</c></description></item>
/// </list>
/// The registered UUID is the dashed offline-mode UUID derived from the username.
/// </summary>
public sealed class DrataZaAuthClient : IAuthBackend
{
    // Constant for both wrong-password and unknown-username outcomes.
    private const string GenericLoginFailure = "Incorrect player name or password.";

    /// <summary>
    /// Web defaults serialize the anonymous request objects with camelCase names such as uuid,
    /// name, username and password.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http;
    private readonly LauncherConfig config;

    // The backend keeps no login token: the session is the validated credential pair itself.
    private string? sessionUsername;
    private string? sessionPassword;

    public DrataZaAuthClient(HttpClient http, LauncherConfig config)
    {
        this.http = http;
        this.config = config;
        this.http.BaseAddress = new Uri(config.DrataZaApiUrl.TrimEnd('/') + "/");
        // BaseAddress and Timeout are set on the injected HttpClient itself; HttpClient refuses
        // changes to these once it has sent a request, so the instance must not have been used
        // yet.
        this.http.Timeout = TimeSpan.FromSeconds(20);
    }

    /// <summary>
    /// Nothing outlives this instance's memory, with no refresh token and no saved credentials, so
    /// persistent sessions are reported as unsupported.
    /// </summary>
    public bool SupportsPersistentSession => false;

    // DrataZa's game-login doubles as the game session: the credentials are the session,
    // and there are no expiring tokens to refresh — expiry surfaces as a re-login prompt.
    public bool SupportsGameSession => true;

    public async Task<ApiResult<AuthResponse>> RegisterAsync(string username, string password, string confirmPassword, CancellationToken ct)
    {
        // Validation runs before any network call, and its failure result is returned unchanged.
        var invalid = Validate(username, password);
        if (invalid is not null)
        {
            return invalid.Value;
        }

        // The comparison is ordinal, so the two entries must match exactly, including letter case.
        if (!string.Equals(password, confirmPassword, StringComparison.Ordinal))
        {
            return ApiResult<AuthResponse>.Fail("password_mismatch", "Passwords do not match.");
        }

        // The UUID depends only on the trimmed username, so the same name always registers with the
        // same UUID.
        username = username.Trim();
        var uuid = LaunchIdentity.OfflineUuidDashed(username);
        // The request is sent as {uuid, name, password} with the trimmed name; a transport failure
        // comes back as status 0 with a null body.
        var (status, body) = await SendAsync("auth/register", new { uuid, name = username, password }, ct);

        // Both 200 and 201 count as success. Registering does not store credentials, so
        // CreateGameSessionAsync reports session_expired until LoginAsync succeeds.
        return status switch
        {
            HttpStatusCode.OK or HttpStatusCode.Created
                => ApiResult<AuthResponse>.Ok(BuildSession(username, uuid)),
            HttpStatusCode.Conflict
                => ApiResult<AuthResponse>.Fail("username_taken", "That player name is already taken."),
            HttpStatusCode.BadRequest
                => ApiResult<AuthResponse>.Fail("invalid_request", "That player name or password is not allowed."),
            HttpStatusCode.Forbidden
                => ForbiddenResult(body),
            (HttpStatusCode)0
                => ApiResult<AuthResponse>.Offline(),
            _ => ApiResult<AuthResponse>.Fail("server_error", "Unable to connect to DRAVARA servers.")
        };
    }

    public async Task<ApiResult<AuthResponse>> LoginAsync(string username, string password, CancellationToken ct)
    {
        var uuid = LaunchIdentity.OfflineUuidDashed(username);
        var request = new { username, password };
        var (status, body) = await SendAsync("auth/game-login", request, ct);
        if (status == HttpStatusCode.OK)
        {
            // Credentials are stored only on 200; a failed attempt leaves any earlier stored pair
            // in place.
            sessionUsername = username;
            sessionPassword = password;
            return ApiResult<AuthResponse>.Ok(BuildSession(username, uuid));
        }

        // 400 joins 401 and 404 in returning the same generic message, so a malformed request is
        // also reported as wrong credentials.
        return status switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.NotFound
                => ApiResult<AuthResponse>.Fail("invalid_credentials", GenericLoginFailure),
            HttpStatusCode.BadRequest
                => ApiResult<AuthResponse>.Fail("invalid_credentials", GenericLoginFailure),
            HttpStatusCode.Forbidden
                => ForbiddenResult(body),
            HttpStatusCode.TooManyRequests
                => ApiResult<AuthResponse>.Fail("too_many_attempts", "Too many attempts. Please wait and try again."),
            (HttpStatusCode)0
                => ApiResult<AuthResponse>.Offline(),
            _ => ApiResult<AuthResponse>.Fail("server_error", "Unable to connect to DRAVARA servers.")
        };
    }

    /// <summary>
    /// There is no refresh token to exchange, so this always reports session_expired and the user
    /// must log in again.
    /// </summary>
    public Task<ApiResult<AuthResponse>> RefreshAsync(string refreshToken, CancellationToken ct)
        => Task.FromResult(ApiResult<AuthResponse>.Fail("session_expired", "Session expired. Please login again."));

    public async Task<ApiResult<GameSessionResponse>> CreateGameSessionAsync(string accessToken, CancellationToken ct)
    {
        // The pair exists only between a successful LoginAsync and LogoutAsync; the accessToken
        // argument is not consulted.
        if (sessionUsername is null || sessionPassword is null)
        {
            return ApiResult<GameSessionResponse>.Fail("session_expired", "Session expired. Please login again.");
        }

        var uuid = LaunchIdentity.OfflineUuidDashed(sessionUsername);
        var request = new { username = sessionUsername, password = sessionPassword };
        // The same game-login call as LoginAsync is repeated, and the body of its 200 response is
        // expected to carry the game token.
        var (status, body) = await SendAsync("auth/game-login", request, ct);
        if (status != HttpStatusCode.OK)
        {
            // Unlike LoginAsync, a 400 here means session_expired, and a 403 maps to
            // account_not_active without inspecting the body.
            return status switch
            {
                HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.NotFound
                    => ApiResult<GameSessionResponse>.Fail("session_expired", "Session expired. Please login again."),
                HttpStatusCode.Forbidden
                    => ApiResult<GameSessionResponse>.Fail("account_not_active", "Your account is not allowed to play right now."),
                (HttpStatusCode)0
                    => ApiResult<GameSessionResponse>.Offline(),
                _ => ApiResult<GameSessionResponse>.Fail("server_error", "Unable to connect to DRAVARA servers.")
            };
        }

        // A 200 whose body has no usable gameToken is reported as not_supported rather than as a
        // server error.
        var gameSession = ReadGameSession(body);
        return gameSession is null
            ? ApiResult<GameSessionResponse>.Fail("not_supported", "This backend does not issue game sessions.")
            : ApiResult<GameSessionResponse>.Ok(gameSession);
    }

    public Task LogoutAsync(string accessToken, string refreshToken, CancellationToken ct)
    {
        sessionUsername = null;
        sessionPassword = null;
        return Task.CompletedTask;
    }

    // A game token is mandatory; the session id and expiry are optional.
    private static GameSessionResponse? ReadGameSession(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // For example, {"gameToken":"abc","expiresIn":300} gives an empty session id and 300.
            // A missing, empty or non-string gameToken, or a non-object root, gives null.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("gameToken", out var token)
                || token.ValueKind != JsonValueKind.String
                || token.GetString() is not { Length: > 0 } gameToken)
            {
                return null;
            }

            var sessionId = root.TryGetProperty("sessionId", out var sessionProp) && sessionProp.ValueKind == JsonValueKind.String
                ? sessionProp.GetString() ?? string.Empty
                : string.Empty;
            var expiresIn = root.TryGetProperty("expiresIn", out var expiresProp) && expiresProp.ValueKind == JsonValueKind.Number
                ? expiresProp.GetInt32()
                : 0;
            return new GameSessionResponse(sessionId, gameToken, expiresIn);
        }
        catch (JsonException)
        {
            // A body that is not valid JSON, such as plain text on a 200, is treated the same as
            // one with no token.
            return null;
        }
    }

    public async Task<bool> IsServerOnlineAsync(CancellationToken ct)
    {
        // Any HTTP response at all proves the server is reachable; the status code is not checked.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "auth/game-login");
            using var response = await http.SendAsync(request, ct);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when both values pass. For example, "  Ab_1  " trims to "Ab_1" and passes, "ab"
    /// is too short, and "ab-cd" fails on the hyphen. Non-ASCII letters such as é are rejected. The
    /// password length counts its characters untrimmed.
    /// </summary>
    private static ApiResult<AuthResponse>? Validate(string username, string password)
    {
        var trimmed = username.Trim();
        if (trimmed.Length < 3 || trimmed.Length > 16)
        {
            return ApiResult<AuthResponse>.Fail("invalid_username", "Player name must be 3-16 characters.");
        }

        if (!trimmed.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
        {
            return ApiResult<AuthResponse>.Fail("invalid_username", "Player name may only contain letters, numbers and underscore.");
        }

        if (password.Length < 8)
        {
            return ApiResult<AuthResponse>.Fail("invalid_password", "Password must be at least 8 characters.");
        }

        return null;
    }

    // A 403 whose body mentions a restriction maps to a suspended account; the raw body is never surfaced.
    private static ApiResult<AuthResponse> ForbiddenResult(string? body)
    {
        // The match is a case-insensitive substring test, so a body containing "Suspended" or
        // "BANNED" maps to a suspended account. A null or unrelated body gives server_error.
        var text = body ?? string.Empty;
        if (text.Contains("disabled", StringComparison.OrdinalIgnoreCase)
            || text.Contains("inactive", StringComparison.OrdinalIgnoreCase)
            || text.Contains("banned", StringComparison.OrdinalIgnoreCase)
            || text.Contains("suspend", StringComparison.OrdinalIgnoreCase))
        {
            return ApiResult<AuthResponse>.Fail("account_suspended", "Your account has been suspended.");
        }

        return ApiResult<AuthResponse>.Fail("server_error", "DRAVARA servers refused the request. Please try again later.");
    }

    private static AuthResponse BuildSession(string username, string uuid)
    {
        // The username is trimmed here; the UUID comes from the name as passed in.
        var player = new PlayerInfo(Uuid: uuid, Username: username.Trim(), DisplayName: username.Trim());
        // Tokens are empty and ExpiresIn is 0 because this backend issues no tokens; the player's
        // identity is the only content.
        return new AuthResponse(AccessToken: string.Empty, RefreshToken: string.Empty, ExpiresIn: 0, Player: player);
    }

    /// <summary>
    /// Every HTTP response, error statuses included, returns its status and body.
    /// HttpRequestException, or a TaskCanceledException while ct is not cancelled (a timeout),
    /// becomes (0, null). Cancellation by the caller still propagates.
    /// </summary>
    private async Task<(HttpStatusCode StatusCode, string? Body)> SendAsync(string path, object body, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = JsonContent.Create(body, options: JsonOptions)
            };
            using var response = await http.SendAsync(request, ct);
            // The body is read for every status so that ForbiddenResult and ReadGameSession can
            // inspect it.
            var content = await response.Content.ReadAsStringAsync(ct);
            return (response.StatusCode, content);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return ((HttpStatusCode)0, null);
        }
    }
}
