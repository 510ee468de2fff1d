namespace DravaRa.Launcher.Launch;

/// <summary>
/// The launcher side of the game handoff.
/// </summary>
public sealed record GameSessionHandoff(
    string SessionId,
    string GameToken,
    string PlayerName,
    string ApiBaseUrl);
