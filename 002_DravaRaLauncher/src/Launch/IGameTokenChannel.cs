namespace DravaRa.Launcher.Launch;

/// <summary>Hands the one-time game token to the mod outside the JVM arguments (ADR 0005).</summary>
/// <remarks>
/// Delivers the per-session auth token to the game without putting it anywhere
/// persistent (no file, no process argument, no environment block). Implementations
/// are single-use: the channel closes after one successful handoff, so a leaked
/// pipe name cannot be replayed.
/// </remarks>
public interface IGameTokenChannel : IDisposable
{
    /// <summary>The JVM argument pointing the mod at the channel (no token value).</summary>
    /// <remarks>The JVM argument introducing this channel to the mod.</remarks>
    string JvmArgument { get; }

    /// <summary>Starts the channel and writes the token when the mod connects. Returns false on timeout.</summary>
    /// <remarks>Start serving; completes when the token has been handed off or the
    /// timeout elapses. Safe to call before the game process exists.</remarks>
    Task<bool> StartAsync(GameSessionHandoff handoff, TimeSpan timeout, CancellationToken ct);
}
