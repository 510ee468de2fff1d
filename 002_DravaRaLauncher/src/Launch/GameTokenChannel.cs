using DravaRa.Launcher.Services;

namespace DravaRa.Launcher.Launch;

/// <summary>
/// Carries the game token from launcher to game over a private channel.
/// </summary>
public static class GameTokenChannel
{
    /// <summary>
    /// Property names under which the channel endpoint is passed to the game; Windows uses the pipe
    /// name, other systems the socket path.
    /// </summary>
    public const string PipeNameProperty = "dravara.session.pipe";
    public const string SocketPathProperty = "dravara.session.socket";

    /// <summary>
    /// Creates the channel for the current operating system: a named pipe on
    /// Windows, a Unix socket elsewhere.
    /// </summary>
    public static IGameTokenChannel Create(LauncherLog log) =>
        OperatingSystem.IsWindows()
            ? new NamedPipeGameTokenChannel(log)
            : new UnixSocketGameTokenChannel(log);

    /// <summary>
    /// Fixed text the game sends first when it connects to the channel.
    /// </summary>
    public const string ClientHello = "DRAVARA-HELLO";
}
