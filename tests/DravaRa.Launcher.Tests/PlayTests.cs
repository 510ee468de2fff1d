/*
 * Tests Play from the patch to the game's exit, the messages GameLaunchService gives when a game
 * session cannot be had, and the private channel that passes the game token to the mod over a Unix
 * domain socket. Collect acts as the mod's side of that channel. The token has to travel only
 * through the socket: the tests check that it never appears in the launched command line, that a
 * wrong hello gets no reply, and that a channel with no client times out and removes its socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DravaRa.Launcher.Install;
using DravaRa.Launcher.Launch;
using DravaRa.Launcher.Patching;
using DravaRa.Launcher.Services;
using DravaRa.Launcher.ViewModels;

namespace DravaRa.Launcher.Tests;

/// <summary>Job 8, Play, and job 16, --pipe-selftest: the game token over the private channel.</summary>
public sealed class PlayTests
{
    /// <summary>Plays the mod's side of the channel: says <paramref name="hello"/>, returns the line it gets.</summary>
    private static async Task<string?> Collect(string socketPath, string hello)
    {
        // The socket file appears only once the channel is listening, so connecting any earlier
        // would fail.
        await Harness.Until(() => File.Exists(socketPath));
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath));
        using var stream = new NetworkStream(socket);
        // The hello ends with a newline because the exchange is line-based; the reply is read the
        // same way.
        await stream.WriteAsync(Encoding.UTF8.GetBytes(hello + "\n"));
        // Returns null when the channel closes without replying, which is what the wrong-hello
        // test expects.
        return await new StreamReader(stream).ReadLineAsync();
    }

    [Fact]
    public async Task PlayPatchesStartsJavaHandsTheTokenOverAndShowsTheExitCode()
    {
        using var host = new Harness(config =>
        {
            config.PatchManifestUrl = Harness.MirrorManifest;
            config.CloseLauncherOnLaunch = true;
        });
        host.Server.ServeMirror(Harness.Game);
        Assert.Null(await AuthTests.SignIn(host, Harness.Password));
        var game = host.Get<LauncherViewModel>();
        await Harness.Until(() => game.PlayCommand.CanExecute(null) && game.UpdateStatusText.StartsWith("Ready to play ·"));
        var mod = Path.Combine(host.Paths.ModsDirectory, "dravara-1.0.0.jar");
        // A stale mod lets the test confirm that Play patches before launching.
        File.WriteAllText(mod, "old");

        // The launcher closes only once the game has its token: the channel closes with it.
        host.Shell.OnShutdown = () => Assert.Contains("GameTokenHandedOff", host.Log($"launcher{DateTime.Now:yyyyMMdd}.log"));
        // While this file exists the launched game is expected to keep running, which lets the
        // test see Play disabled; deleting it lets the game end with code 3.
        var hold = Path.Combine(host.Paths.GameDirectory, "hold");
        File.WriteAllText(hold, string.Empty);
        await game.PlayCommand.ExecuteAsync(null);
        Assert.Null(game.ErrorMessage);
        Assert.Equal("mod", File.ReadAllText(mod));
        Assert.Equal(1, host.Shell.Shutdowns);
        // Play stays off while the game runs, and comes back when it ends.
        Assert.False(game.PlayCommand.CanExecute(null));
        File.Delete(hold);
        await Harness.Until(() => game.StatusText == "Minecraft exited with code 3.");
        Assert.True(game.PlayCommand.CanExecute(null));

        var handoff = File.ReadAllLines(Path.Combine(host.Paths.GameDirectory, "handoff.txt"));
        // The first line of handoff.txt holds the JSON the game received over the channel; the
        // remaining lines are its arguments.
        Assert.Equal("{\"SessionId\":\"session-1\",\"GameToken\":\"game-token-1\",\"PlayerName\":\"Steve\",\"ApiBaseUrl\":\"http://api.test/\"}", handoff[0]);
        Assert.StartsWith("-Ddravara.session.socket=", handoff[1]);
        Assert.Equal(["net.neoforged.Launcher", "--version", "neoforge-21.1.77", "--username", "Steve"], handoff[^5..]);
        // The token must appear in none of the arguments, only in the channel's JSON.
        Assert.DoesNotContain(handoff[1..], argument => argument.Contains("game-token-1"));
    }

    [Fact]
    public async Task PlayStopsWithoutASignInAndAtAGameSessionTheServerRefusesOrCannotGive()
    {
        using var host = new Harness(config => config.PatchManifestUrl = Harness.MirrorManifest);
        host.Server.ServeMirror(Harness.Game);
        Assert.Null(await host.Get<RuntimeInstaller>().EnsureInstalledAsync(null, CancellationToken.None));
        var launch = host.Get<GameLaunchService>();
        // Reduces each launch to its failure message.
        async Task<string?> Play() => (await launch.LaunchAsync(new Progress<string>(), new Progress<PatchProgress>(), CancellationToken.None)).FailureMessage;

        // Before any login, there is no session to use.
        Assert.Equal("Session expired. Please login again.", await Play());
        await host.Get<AuthenticationService>().LoginAsync("Steve", Harness.Password, rememberMe: false, CancellationToken.None);
        // A 403 with account_not_active must give the account message, not the connection message.
        host.Server.Routes["/api/game/session"] = _ => FakeServer.Json(new { code = "account_not_active", message = "No." }, HttpStatusCode.Forbidden);
        Assert.Equal("Your account is not allowed to play right now.", await Play());
        host.Server.Offline = true;
        Assert.Equal("Unable to connect to DRAVARA servers.", await Play());
    }

    [Fact]
    public async Task PipeSelfTestDeliversToAClientThatSaysTheHello()
    {
        using var host = new Harness();
        // Left unawaited, because the self-test waits for a client that this test plays.
        var run = StartupDiagnostics.TryRunAsync(host.Services, ["--pipe-selftest"]);
        var report = Path.Combine(host.Paths.LogDirectory, "pipe-selftest.txt");
        // Waits until the report's first line, the socket argument, is complete.
        await Harness.Until(() => File.Exists(report) && Harness.ReadShared(report).Contains('\n'));
        var argument = Harness.ReadShared(report).Trim();
        Assert.StartsWith("-Ddravara.session.socket=", argument);

        // Splitting at the first '=' only keeps any '=' inside the path.
        var line = await Collect(argument.Split('=', 2)[1], GameTokenChannel.ClientHello);
        Assert.Contains("\"GameToken\":\"selftest-token-not-a-credential\"", line);
        Assert.True(await run);
        Assert.EndsWith("delivered", Harness.ReadShared(report).Trim());
    }

    [Fact]
    public async Task TheChannelRefusesAWrongHelloTimesOutWithoutAClientAndRemovesItsSocket()
    {
        using var host = new Harness();
        var handoff = new GameSessionHandoff("s", "secret-token", "Steve", "http://api.test/");
        var channel = GameTokenChannel.Create(host.Get<LauncherLog>());
        var socketPath = channel.JvmArgument.Split('=', 2)[1];
        // The 20-second timeout is long enough that the refusal, not a timeout, decides the
        // result.
        var delivery = channel.StartAsync(handoff, TimeSpan.FromSeconds(20), CancellationToken.None);
        Assert.Null(await Collect(socketPath, "HELLO?"));
        // A refused hello ends the delivery as failed, and the socket file is gone afterwards.
        Assert.False(await delivery);
        Assert.False(File.Exists(socketPath));

        using var idle = GameTokenChannel.Create(host.Get<LauncherLog>());
        // With no client within 100 ms, the delivery returns false.
        Assert.False(await idle.StartAsync(handoff, TimeSpan.FromMilliseconds(100), CancellationToken.None));
        var log = host.Log($"launcher{DateTime.Now:yyyyMMdd}.log");
        Assert.Contains("Unexpected handshake on the session socket.", log);
        Assert.Contains("Session socket timed out before the mod connected.", log);
    }
}
