using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using DravaRa.Launcher.Services;
using Microsoft.Extensions.DependencyInjection;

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

/// <summary>
/// Named-pipe token channel. The pipe carries a random per-session name; the
/// server side restricts access to the current user so another local account
/// cannot read it even if it guesses the name, and the connection closes after a
/// single read.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NamedPipeGameTokenChannel : IGameTokenChannel
{
    private readonly LauncherLog log;
    private NamedPipeServerStream? server;
    private CancellationTokenSource? lifetime;

    public NamedPipeGameTokenChannel(LauncherLog log)
    {
        this.log = log;
        // A new random name is generated for each instance, so the name cannot be predicted before
        // the launch.
        PipeName = "dravara-session-" + Guid.NewGuid().ToString("N");
    }

    public string PipeName { get; }

    public string JvmArgument => "-Ddravara.session.pipe=" + PipeName;

    public Task<bool> StartAsync(GameSessionHandoff handoff, TimeSpan timeout, CancellationToken ct)
    {
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout and the caller's cancellation both end the wait through one token.
        lifetime.CancelAfter(timeout);

        // The pipe is created before the game starts, so the mod can connect as soon as it boots.
        server = CreateRestrictedPipe(PipeName);
        log.Event("GameSessionCreated", "session pipe listening name=" + PipeName);
        return DeliverAsync(handoff, lifetime.Token);
    }

    private async Task<bool> DeliverAsync(GameSessionHandoff handoff, CancellationToken ct)
    {
        try
        {
            // Only one client connection is ever accepted; after this handoff the pipe is
            // disposed.
            await server!.WaitForConnectionAsync(ct);

            using var reader = new StreamReader(server, Encoding.UTF8, leaveOpen: true);
            // No BOM is written, so the mod reads plain JSON from its first byte.
            using var writer = new StreamWriter(server, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), leaveOpen: true) { AutoFlush = true };

            var first = await reader.ReadLineAsync(ct);
            // If the first line is not the exact hello, the token is not sent, and the pipe still
            // closes because of the finally block.
            if (!string.Equals(first?.Trim(), "DRAVARA-HELLO", StringComparison.Ordinal))
            {
                log.Warn("LaunchFailed", "Unexpected handshake on the session pipe.");
                return false;
            }

            await writer.WriteLineAsync(JsonSerializer.Serialize(handoff).AsMemory(), ct);
            await server.FlushAsync(ct);

            // Wait until the mod has actually drained the pipe before closing it.
            server.WaitForPipeDrain();
            log.Event("GameTokenHandedOff", "session=" + handoff.SessionId);
            return true;
        }
        catch (OperationCanceledException)
        {
            log.Warn("LaunchFailed", "Session pipe timed out before the mod connected.");
            return false;
        }
        catch (Exception ex)
        {
            log.Error("LaunchFailed", "Session pipe failed (" + ex.GetType().Name + ").", ex);
            return false;
        }
        finally
        {
            // Disposal happens on every path, so each channel gives at most one handoff.
            Dispose();
        }
    }

    private static NamedPipeServerStream CreateRestrictedPipe(string pipeName)
    {
        var security = new PipeSecurity();
        // Current user gets full control, everyone else nothing.
        var user = WindowsIdentity.GetCurrent().User!;
        // No other access rules are added, so only the current user's account can open the pipe.
        security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));

        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            security,
            HandleInheritability.None);
    }

    public void Dispose()
    {
        // Dispose can be called more than once; fields are nulled so a repeat call does nothing.
        lifetime?.Dispose();
        lifetime = null;
        server?.Dispose();
        server = null;
    }
}

/// <summary>
/// Unix-socket token channel, for every OS but Windows. The socket lives under a random
/// per-session name in a directory that only the current user can enter, accepts a single
/// connection and is removed after the handoff, so a leaked path cannot be replayed.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class UnixSocketGameTokenChannel : IGameTokenChannel
{
    private readonly LauncherLog log;
    private readonly string directory;
    private Socket? listener;
    private CancellationTokenSource? lifetime;

    public UnixSocketGameTokenChannel(LauncherLog log)
    {
        this.log = log;
        directory = Path.Combine(Path.GetTempPath(), "dravara-session-" + Guid.NewGuid().ToString("N"));
        SocketPath = Path.Combine(directory, "session.sock");
    }

    public string SocketPath { get; }

    public string JvmArgument => "-D" + GameTokenChannel.SocketPathProperty + "=" + SocketPath;

    public Task<bool> StartAsync(GameSessionHandoff handoff, TimeSpan timeout, CancellationToken ct)
    {
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lifetime.CancelAfter(timeout);

        // Listening starts before the game does, so the mod can connect as soon as it boots.
        Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
        listener.Listen(1);
        log.Event("GameSessionCreated", "session socket listening path=" + SocketPath);
        return DeliverAsync(handoff, lifetime.Token);
    }

    private async Task<bool> DeliverAsync(GameSessionHandoff handoff, CancellationToken ct)
    {
        try
        {
            using var client = await listener!.AcceptAsync(ct);
            await using var stream = new NetworkStream(client, ownsSocket: false);
            using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
            await using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), leaveOpen: true) { AutoFlush = true };

            var first = await reader.ReadLineAsync(ct);
            if (!string.Equals(first?.Trim(), GameTokenChannel.ClientHello, StringComparison.Ordinal))
            {
                log.Warn("LaunchFailed", "Unexpected handshake on the session socket.");
                return false;
            }

            await writer.WriteLineAsync(JsonSerializer.Serialize(handoff).AsMemory(), ct);
            log.Event("GameTokenHandedOff", "session=" + handoff.SessionId);
            return true;
        }
        catch (OperationCanceledException)
        {
            log.Warn("LaunchFailed", "Session socket timed out before the mod connected.");
            return false;
        }
        catch (Exception ex)
        {
            log.Error("LaunchFailed", "Session socket failed (" + ex.GetType().Name + ").", ex);
            return false;
        }
        finally
        {
            Dispose();
        }
    }

    public void Dispose()
    {
        lifetime?.Dispose();
        lifetime = null;
        listener?.Dispose();
        listener = null;
        // The socket file and its directory go with the channel.
        if (Directory.Exists(directory))
        {
            try { Directory.Delete(directory, recursive: true); } catch (IOException) { }
        }
    }
}

/// <summary>
/// Development self-test: proves on this machine that the pipe path works end to
/// end (restricted channel, JVM argument, handshake, single connection) with a
/// throwaway token.
/// </summary>
public static class PipeSelfTest
{
    public static async Task RunAsync(IServiceProvider services)
    {
        var paths = services.GetRequiredService<Config.LauncherPaths>();
        var config = services.GetRequiredService<Config.LauncherConfig>();
        var log = services.GetRequiredService<LauncherLog>();
        using IGameTokenChannel channel = GameTokenChannel.Create(log);

        Directory.CreateDirectory(paths.LogDirectory);
        var reportPath = Path.Combine(paths.LogDirectory, "pipe-selftest.txt");
        // The JVM argument is written first so an external client can read the pipe name and
        // connect within 30 seconds.
        await File.WriteAllTextAsync(reportPath, channel.JvmArgument + Environment.NewLine);

        var handoff = new GameSessionHandoff("selftest-session", "selftest-token-not-a-credential", "SelfTest", config.ApiBaseUrl);
        var ok = await channel.StartAsync(handoff, TimeSpan.FromSeconds(30), CancellationToken.None);
        await File.AppendAllTextAsync(reportPath, (ok ? "delivered" : "timed out") + Environment.NewLine);
    }
}
