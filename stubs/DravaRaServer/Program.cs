// Stand-in for the game's server, not the real one: the DRAVARA API (api/...) and the development
// backend's auth endpoints (auth/...), as DravaRaApiClient, DrataZaAuthClient and NewsService call
// them, for running the launcher's jobs on one machine. Accounts, tokens and game sessions live in
// memory and are gone when it stops; refused calls answer with the status codes and the
// {code, message} bodies that the clients map. It also serves stubs/mirror under /mirror.
// Start: dotnet run --project stubs/DravaRaServer -- --urls http://127.0.0.1:5000
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;

var app = WebApplication.CreateBuilder(args).Build();
var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var accessTokens = new ConcurrentDictionary<string, (Account Account, DateTimeOffset Expires)>();
var refreshTokens = new ConcurrentDictionary<string, Account>();
var gameSessions = new ConcurrentDictionary<string, (Account Account, string GameToken, DateTimeOffset Expires)>();
const int AccessLifetime = 900;
const int GameSessionLifetime = 300;

IResult Refuse(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

object Session(Account account)
{
    var access = NewToken();
    var refresh = NewToken();
    accessTokens[access] = (account, DateTimeOffset.UtcNow.AddSeconds(AccessLifetime));
    refreshTokens[refresh] = account;
    var player = new { uuid = account.Uuid, username = account.Name, displayName = account.Name };
    return new { accessToken = access, refreshToken = refresh, expiresIn = AccessLifetime, player };
}

object GameSession(Account account)
{
    var sessionId = Guid.NewGuid().ToString("N");
    var gameToken = NewToken();
    gameSessions[sessionId] = (account, gameToken, DateTimeOffset.UtcNow.AddSeconds(GameSessionLifetime));
    return new { sessionId, gameToken, expiresIn = GameSessionLifetime };
}

// The name and password rules; null when both pass.
IResult? Invalid(string? name, string? password) =>
    name is not { Length: >= 3 and <= 16 } || !name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
        ? Refuse(400, "invalid_username", "Player name must be 3-16 letters, numbers or underscores.")
        : password is not { Length: >= 8 }
            ? Refuse(400, "invalid_password", "Password must be at least 8 characters.")
            : null;

Account? SignedIn(Credentials body) =>
    accounts.TryGetValue(body.Username ?? string.Empty, out var account) && account.Password == body.Password ? account : null;

Account? Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal)
           && accessTokens.TryGetValue(header["Bearer ".Length..], out var token)
           && token.Expires > DateTimeOffset.UtcNow
        ? token.Account
        : null;
}

app.MapGet("/api/health", () => Results.Ok(new { status = "ok" }));

app.MapPost("/api/auth/register", (Credentials body) =>
{
    if (body.Password != body.ConfirmPassword)
    {
        return Refuse(400, "password_mismatch", "Passwords do not match.");
    }

    var account = new Account(body.Username?.Trim() ?? string.Empty, Guid.NewGuid().ToString("D"), body.Password ?? string.Empty);
    return Invalid(account.Name, body.Password)
        ?? (accounts.TryAdd(account.Name, account)
            ? Results.Ok(Session(account))
            : Refuse(409, "username_taken", "That player name is already taken."));
});

app.MapPost("/api/auth/login", (Credentials body) => SignedIn(body) is { } account
    ? Results.Ok(Session(account))
    : Refuse(401, "invalid_credentials", "Incorrect player name or password."));

// A refresh token is spent by its use: the answer carries the next one.
app.MapPost("/api/auth/refresh", (TokenBody body) => refreshTokens.TryRemove(body.RefreshToken ?? string.Empty, out var account)
    ? Results.Ok(Session(account))
    : Refuse(401, "session_expired", "Session expired. Please login again."));

app.MapPost("/api/auth/logout", (TokenBody body, HttpRequest request) =>
{
    refreshTokens.TryRemove(body.RefreshToken ?? string.Empty, out _);
    var header = request.Headers.Authorization.ToString();
    accessTokens.TryRemove(header.Replace("Bearer ", string.Empty), out _);
    return Results.NoContent();
});

app.MapPost("/api/game/session", (HttpRequest request) => Bearer(request) is { } account
    ? Results.Ok(GameSession(account))
    : Refuse(401, "session_expired", "Session expired. Please login again."));

app.MapGet("/api/news", () => Results.File(Path.Combine(AppContext.BaseDirectory, "news.json"), "application/json"));

app.MapPost("/auth/register", (DevRegistration body) =>
{
    var account = new Account(body.Name?.Trim() ?? string.Empty, body.Uuid ?? string.Empty, body.Password ?? string.Empty);
    return account.Uuid.Length == 0
        ? Refuse(400, "invalid_uuid", "A uuid is required.")
        : Invalid(account.Name, body.Password)
          ?? (accounts.TryAdd(account.Name, account)
              ? Results.Created("/auth/register", new { uuid = account.Uuid, name = account.Name })
              : Refuse(409, "username_taken", "That player name is already taken."));
});

app.MapPost("/auth/game-login", (Credentials body) => SignedIn(body) is { } account
    ? Results.Ok(GameSession(account))
    : Refuse(401, "invalid_credentials", "Incorrect player name or password."));

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "mirror")),
    RequestPath = "/mirror",
    ServeUnknownFileTypes = true,
});

app.Run();

internal sealed record Account(string Name, string Uuid, string Password);

internal sealed record Credentials(string? Username, string? Password, string? ConfirmPassword);

internal sealed record TokenBody(string? RefreshToken);

internal sealed record DevRegistration(string? Uuid, string? Name, string? Password);
