using System.ComponentModel;
using System.Diagnostics;

using DravaRa.Launcher.Config;
using DravaRa.Launcher.Launch;
using DravaRa.Launcher.Models;
using DravaRa.Launcher.Patching;

namespace DravaRa.Launcher.Services;

/// <summary>
/// Outcome of starting the game. Failure carries the message the UI shows.
/// </summary>
public sealed record LaunchOutcome(bool Started, string? FailureMessage)
{
    public static readonly LaunchOutcome Success = new(true, null);

    public static LaunchOutcome Fail(string message) => new(false, message);

    /// <summary>The game token's handoff to the mod, when the launch has one; true once delivered.</summary>
    public Task<bool>? TokenDelivery { get; init; }
}

/// <summary>
/// Orchestrates a single PLAY press: check the session, optionally patch,
/// validate the installation, build the launch command and start Minecraft.
///
/// Validation and command building are delegated to <see cref="GameValidationService"/>
/// and <see cref="LaunchPlanner"/> respectively so this class stays a thin
/// coordinator and the interesting logic remains independently testable.
/// </summary>
public sealed class GameLaunchService
{
    private readonly LauncherConfig _config;
    private readonly LauncherPaths _paths;
    private readonly GameValidationService _validation;
    private readonly LaunchPlanner _planner;
    private readonly PatchService _patching;
    private readonly IAuthBackend _api;
    private readonly AuthenticationService _auth;
    private readonly LauncherLog _log;

    public GameLaunchService(
        LauncherConfig config,
        LauncherPaths paths,
        GameValidationService validation,
        LaunchPlanner planner,
        PatchService patching,
        IAuthBackend api,
        AuthenticationService auth,
        LauncherLog log)
    {
        _config = config;
        _paths = paths;
        _validation = validation;
        _planner = planner;
        _patching = patching;
        _api = api;
        _auth = auth;
        _log = log;
    }

    /// <summary>
    /// Fires when the game that was started exits — the launcher's signal to
    /// restore itself. Called on a thread-pool thread.
    /// </summary>
    public event EventHandler<int>? GameExited;

    /// <summary>
    /// Runs the PLAY steps in a fixed order: local session, optional patch, file validation, game
    /// session, launch command, then the process. Any step that fails returns a failure message and
    /// skips the rest, so the game never starts from a half-checked state.
    /// </summary>
    public async Task<LaunchOutcome> LaunchAsync(
        IProgress<string> progress,
        IProgress<PatchProgress> patchProgress,
        CancellationToken ct)
    {
        _log.Event("PlayPressed");

        // Check only the local session here.
        if (!_auth.IsAuthenticated || _auth.Player is null)
        {
            return LaunchOutcome.Fail("Session expired. Please login again.");
        }

        if (_config.AutoPatchOnPlay && _patching.IsConfigured)
        {
            var patchFailure = await PatchAsync(progress, patchProgress, ct);
            if (patchFailure is not null)
            {
                return LaunchOutcome.Fail(patchFailure);
            }
        }

        progress.Report("Validating game files...");
        var validation = _validation.Validate();
        if (!validation.IsValid)
        {
            _log.Warn("LaunchFailed", validation.FailureMessage!);
            return LaunchOutcome.Fail(validation.FailureMessage!);
        }

        GameSessionResponse? gameSession = null;
        if (_api.SupportsGameSession)
        {
            progress.Report("Creating game session...");
            // A missing access token is sent as an empty string, so the backend answers with its
            // own error code instead of this call throwing.
            var accessToken = await _auth.GetAccessTokenAsync(ct) ?? string.Empty;
            var session = await _api.CreateGameSessionAsync(accessToken, ct);
            // "not_supported" means the server issues no game token, so the launch goes on without
            // a channel, the same as when the backend has no game sessions at all.
            if (!session.Succeeded && session.Error.Code == "not_supported")
            {
                _log.Event("GameSessionSkipped", "server issued no game token");
            }
            else if (!session.Succeeded)
            {
                _log.Warn("LaunchFailed", "code=" + session.Error.Code);
                var message = session.Error.Code switch
                {
                    "offline" => "Unable to connect to DRAVARA servers.",
                    "session_expired" => "Session expired. Please login again.",
                    "account_not_active" => "Your account is not allowed to play right now.",
                    _ => "Unable to create game session.",
                };
                return LaunchOutcome.Fail(message);
            }
            else
            {
                gameSession = session.Value;
                _log.Event("GameSessionCreated", "session=" + gameSession.SessionId);
            }
        }
        else
        {
            _log.Event("GameSessionSkipped", "backend issues no game sessions");
        }

        LaunchPlan plan;
        try
        {
            // Player was null-checked at the start, and nothing in this method clears it before
            // this point.
            plan = _planner.Create(
                _paths.NeoForgeVersionId(_config),
                LaunchIdentity.Offline(_auth.Player.DisplayName));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            _log.Error("LaunchFailed", "Could not build the launch command.", ex);
            return LaunchOutcome.Fail("NeoForge installation is incomplete." + Environment.NewLine + ex.Message);
        }

        IGameTokenChannel? channel = null;
        Task<bool>? delivery = null;
        if (gameSession is not null)
        {
            // The token leaves this process only through the channel — never
            // through argv, the environment block or a file (MD-06). The mod
            // connects back within its own wait; the timeout bounds ours, so a
            // mod that never asks still lets the launcher restore itself.
            channel = GameTokenChannel.Create(_log);
            var handoff = new GameSessionHandoff(
                gameSession.SessionId,
                gameSession.GameToken,
                _auth.Player.DisplayName,
                _config.GameApiBaseUrl);
            // The delivery task is not awaited here. MonitorAsync only checks it after the game
            // has exited.
            delivery = channel.StartAsync(handoff, TimeSpan.FromMinutes(5), ct);
        }

        progress.Report("Starting Minecraft...");
        try
        {
            var process = StartProcess(plan, channel?.JvmArgument);
            _log.Event("MinecraftStarted", $"pid={process.Id} version={plan.MainClass}");
            // Fire-and-forget: LaunchAsync returns as soon as the process has started, and
            // GameExited reports the end of the game later.
            _ = MonitorAsync(process, delivery);
            return LaunchOutcome.Success with { TokenDelivery = delivery };
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // The channel is disposed only when the start fails. On success MonitorAsync awaits
            // its delivery instead.
            channel?.Dispose();
            _log.Error("LaunchFailed", "Minecraft failed to start.", ex);
            return LaunchOutcome.Fail("Minecraft failed to start.");
        }
    }

    private async Task<string?> PatchAsync(
        IProgress<string> progress,
        IProgress<PatchProgress> patchProgress,
        CancellationToken ct)
    {
        progress.Report("Checking for updates...");
        var plan = await _patching.CheckAsync(ct);
        if (plan is null)
        {
            // Cannot check -> play anyway with what is installed.
            progress.Report("Could not check for updates. Continuing.");
            return null;
        }

        if (plan.IsUpToDate)
        {
            return null;
        }

        progress.Report("Updating: " + plan.Describe());
        return await _patching.ApplyAsync(plan, patchProgress, ct);
    }

    private Process StartProcess(LaunchPlan plan, string? channelArgument)
    {
        // Minecraft and NeoForge create relative paths (logs, config) inside the
        // working directory, so it must exist even on a first launch.
        Directory.CreateDirectory(plan.WorkingDirectory);
        Directory.CreateDirectory(_paths.NativesDirectory);

        var startInfo = new ProcessStartInfo
        {
            FileName = plan.JavaExecutable,
            WorkingDirectory = plan.WorkingDirectory,
            UseShellExecute = false,
        };

        // Each argument goes in ArgumentList as-is; .NET applies the Windows
        // quoting rules only where needed and never where it would break one.
        if (channelArgument is not null)
        {
            // The channel argument goes before the plan's arguments so that it lands among the JVM
            // options, ahead of anything the plan appends.
            startInfo.ArgumentList.Add(channelArgument);
        }

        foreach (var argument in plan.Arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        var process = Process.Start(startInfo);
        if (process is null)
        {
            throw new InvalidOperationException("Minecraft failed to start.");
        }

        // This is needed for the Exited notification that WaitForExitAsync relies on.
        process.EnableRaisingEvents = true;
        return process;
    }

    /// <summary>
    /// Waits for Minecraft to end and tells the UI, so the launcher shows its
    /// own running state instead of leaving the window hidden forever. Also
    /// surfaces a token-delivery failure, which the mod can only log.
    /// </summary>
    private async Task MonitorAsync(Process process, Task<bool>? delivery)
    {
        await process.WaitForExitAsync();
        _log.Event("MinecraftExited", $"exitCode={process.ExitCode}");

        // The delivery is only awaited after exit. A five-minute timeout bounds the wait, so
        // GameExited still fires if the mod never connected.
        if (delivery is not null && !await delivery)
        {
            _log.Warn("LaunchFailed", "The mod never collected the game token.");
        }

        GameExited?.Invoke(this, process.ExitCode);
        process.Dispose();
    }
}
