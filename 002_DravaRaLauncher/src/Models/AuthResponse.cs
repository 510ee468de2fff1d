namespace DravaRa.Launcher.Models;

/// <summary>A signed-in session. ExpiresIn is the access token's lifetime in seconds.</summary>
public sealed record AuthResponse(string AccessToken, string RefreshToken, int ExpiresIn, PlayerInfo Player);

public sealed record PlayerInfo(string Uuid, string Username, string DisplayName);

/// <summary>The one-time game token for a launch. ExpiresIn is in seconds.</summary>
public sealed record GameSessionResponse(string SessionId, string GameToken, int ExpiresIn);
