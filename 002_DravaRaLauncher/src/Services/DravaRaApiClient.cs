/*
 * Implements the auth backend against a token-issuing JSON API. Register, login and refresh return
 * access and refresh tokens, game sessions are requested with the access token as a bearer header,
 * and logout posts the refresh token. Every call goes through PostAsync. It turns transport
 * failures into Offline results and malformed or incomplete success bodies into bad_response.
 * Error statuses become an ApiError read from the body or, failing that, derived from the status
 * code.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Models;

namespace DravaRa.Launcher.Services;

public sealed class DravaRaApiClient : IAuthBackend
{
    // Web-default options: camelCase matches the API while accepting PascalCase responses too.
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http;

    public DravaRaApiClient(HttpClient http, LauncherConfig config)
    {
        this.http = http;
        // The trailing slash keeps relative paths such as "api/auth/login" under the configured
        // base path instead of replacing its last segment.
        this.http.BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/");
        this.http.Timeout = TimeSpan.FromSeconds(20);
    }

    public bool SupportsPersistentSession => true;

    public bool SupportsGameSession => true;

    public Task<ApiResult<AuthResponse>> RegisterAsync(string username, string password, string confirmPassword, CancellationToken ct)
        => PostAsync<AuthResponse>("api/auth/register", new { username, password, confirmPassword }, null, ct);

    public Task<ApiResult<AuthResponse>> LoginAsync(string username, string password, CancellationToken ct)
        => PostAsync<AuthResponse>("api/auth/login", new { username, password }, null, ct);

    public Task<ApiResult<AuthResponse>> RefreshAsync(string refreshToken, CancellationToken ct)
        => PostAsync<AuthResponse>("api/auth/refresh", new { refreshToken }, null, ct);

    public Task<ApiResult<GameSessionResponse>> CreateGameSessionAsync(string accessToken, CancellationToken ct)
        => PostAsync<GameSessionResponse>("api/game/session", new { }, accessToken, ct);

    public async Task LogoutAsync(string accessToken, string refreshToken, CancellationToken ct)
    {
        try
        {
            // The result is discarded. The catch also absorbs a cancellation by the caller, which
            // PostAsync rethrows, so logout never fails on cancellation or on transport errors.
            await PostAsync<object>("api/auth/logout", new { refreshToken }, accessToken, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Best effort.
        }
    }

    public async Task<bool> IsServerOnlineAsync(CancellationToken ct)
    {
        try
        {
            using var response = await http.GetAsync("api/health", ct);
            // Only a 2xx health response counts as online; any other status or a transport failure
            // gives false.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    private async Task<ApiResult<T>> PostAsync<T>(string path, object body, string? accessToken, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = JsonContent.Create(body, options: JsonOptions)
            };
            if (!string.IsNullOrEmpty(accessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }

            using var response = await http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
            {
                // For T = object or a 204 response, no body is read and Ok carries a default, null
                // payload.
                if (typeof(T) == typeof(object) || response.StatusCode == HttpStatusCode.NoContent)
                {
                    return ApiResult<T>.Ok(default);
                }

                var payload = await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct);
                // A body that deserializes but lacks the required fields, for example an
                // AuthResponse with a null refreshToken, becomes bad_response instead of a
                // success.
                return payload is not null && IsUsable(payload)
                    ? ApiResult<T>.Ok(payload)
                    : ApiResult<T>.Fail("bad_response", "Unexpected response from DRAVARA servers.");
            }

            var error = await ReadErrorAsync(response, ct);
            // The error result is built directly so that an ApiError parsed from the server body
            // keeps its own code and message.
            return new ApiResult<T>(default, error);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return ApiResult<T>.Offline();
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            return ApiResult<T>.Fail("bad_response", "Unexpected response from DRAVARA servers.");
        }
    }

    /// <summary>
    /// Required fields per type: tokens and a player username for AuthResponse, and session id and
    /// game token for GameSessionResponse. Any other type passes.
    /// </summary>
    private static bool IsUsable<T>(T value) => value switch
    {
        AuthResponse authResponse => authResponse.AccessToken is not null
                                     && authResponse.RefreshToken is not null
                                     && authResponse.Player is { Username: not null },
        GameSessionResponse gameSession => gameSession.SessionId is not null && gameSession.GameToken is not null,
        _ => true
    };

    private static async Task<ApiError> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var apiError = await response.Content.ReadFromJsonAsync<ApiError>(JsonOptions, ct);
            // A JSON error with a non-empty code is used as is. Otherwise the status decides: a
            // 401 with an HTML body, for example, becomes invalid_credentials.
            if (apiError?.Code is { Length: > 0 })
            {
                return apiError;
            }
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Non-JSON error body: fall through to the status-based message.
        }

        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new ApiError("invalid_credentials", "Incorrect player name or password."),
            HttpStatusCode.Forbidden => new ApiError("account_suspended", "Your account has been suspended."),
            HttpStatusCode.TooManyRequests => new ApiError("too_many_attempts", "Too many attempts. Please wait and try again."),
            _ => new ApiError("server_error", "Unable to connect to DRAVARA servers.")
        };
    }
}
