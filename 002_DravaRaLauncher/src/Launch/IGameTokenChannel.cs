namespace DravaRa.Launcher.Launch;

/// <summary>Hands the one-time game token to the mod outside the JVM arguments (ADR 0005).</summary>
public interface IGameTokenChannel : IDisposable
{
    /// <summary>The JVM argument pointing the mod at the channel (no token value).</summary>
    string JvmArgument { get; }

    /// <summary>Starts the channel and writes the token when the mod connects. Returns false on timeout.</summary>
    Task<bool> StartAsync(GameSessionHandoff handoff, TimeSpan timeout, CancellationToken ct);
}
