/*
 * Drives the launcher's main screen. Activate resets the view, validates the installation, and
 * starts the server-status and patch-notes refreshes without awaiting them, then either installs
 * the runtime or checks for updates. Play is gated by CanPlay, which combines authentication,
 * server status, a valid installation, and no launch or install in progress. After a successful
 * start, PlayAsync leaves IsLaunching set, and OnGameExited clears it later on the UI thread.
 * Install and patch progress share one bar and label through computed properties. The remaining
 * commands raise navigation events or open configured links.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Install;
using DravaRa.Launcher.Launch;
using DravaRa.Launcher.Patching;
using DravaRa.Launcher.Services;
using DravaRa.Launcher.Ui;
using DravaRa.Launcher.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DravaRa.Launcher.ViewModels;

/// <summary>
/// The main window: news feed, server status and the Play flow.
/// </summary>
public sealed partial class LauncherViewModel : ObservableObject
{
    private readonly AuthenticationService auth;
    private readonly IAuthBackend api;
    private readonly GameValidationService validation;
    private readonly GameLaunchService launch;
    private readonly PatchService patching;
    /// <summary>
    /// Read for the version text, the link visibility flags, the video id, the news API base and
    /// the close-on-launch choice.
    /// </summary>
    private readonly LauncherConfig config;
    private readonly RuntimeInstaller runtimeInstaller;
    private readonly NewsService news;
    private readonly LauncherLog log;
    private readonly IAppShell shell;

    [ObservableProperty]
    private string playerName = "Operator";

    [ObservableProperty]
    private string serverStatusText = "CHECKING...";

    [ObservableProperty]
    private bool isServerOnline;

    [ObservableProperty]
    private string versionText = "PRE-ALPHA";

    /// <summary>
    /// A non-empty StatusText outranks both install and update text in ProgressLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressLabel))]
    private string statusText = string.Empty;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>
    /// Stays true for the whole time the game runs, not only during the launch call, which keeps
    /// Play disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    private bool isLaunching;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    private bool isInstallationValid;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressPercent))]
    private double patchPercent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProgressVisible))]
    [NotifyPropertyChangedFor(nameof(ProgressPercent))]
    private bool isPatching;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressLabel))]
    private string updateStatusText = "Ready to play.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressLabel))]
    private string installStatusText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressPercent))]
    private double installPercent;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    [NotifyPropertyChangedFor(nameof(IsProgressVisible))]
    [NotifyPropertyChangedFor(nameof(ProgressPercent))]
    private bool isInstalling;

    /// <summary>
    /// The shared progress bar is shown while either patching or installing.
    /// </summary>
    public bool IsProgressVisible => IsPatching || IsInstalling;

    /// <summary>
    /// Install progress wins when both are active, because IsInstalling is tested first.
    /// </summary>
    public double ProgressPercent => IsInstalling ? InstallPercent : PatchPercent;

    /// <summary>
    /// Picks the first non-empty text in priority order. For example, with StatusText empty and
    /// InstallStatusText "Preparing installation...", the label shows the install text instead of
    /// "Ready to play.".
    /// </summary>
    public string ProgressLabel => StatusText.Length > 0
        ? StatusText
        : (InstallStatusText.Length > 0 ? InstallStatusText : UpdateStatusText);

    /// <summary>
    /// Raised when the user wants to return to the login screen.
    /// </summary>
    public event EventHandler? LogoutRequested;
    /// <summary>
    /// These are raised by the Open commands below and carry no data; subscribers decide what to
    /// show.
    /// </summary>
    public event EventHandler? SettingsRequested;
    public event EventHandler? NewsRequested;
    public event EventHandler? PatchNotesRequested;

    /// <summary>
    /// Holds at most three articles, refilled on each activation by RefreshHighlightsAsync.
    /// </summary>
    public ObservableCollection<NewsArticle> PatchHighlights { get; } = new();

    [ObservableProperty]
    private string patchHighlightsMessage = string.Empty;

    [ObservableProperty]
    private string videoThumbnailUrl = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVideoPlaying))]
    private string videoEmbedUrl = string.Empty;

    /// <summary>
    /// Becomes true once PlayVideo sets an embed URL, and false again after StopVideo clears it.
    /// </summary>
    public bool IsVideoPlaying => VideoEmbedUrl.Length > 0;

    /// <summary>
    /// Re-parses the configured URL on every read, so it is false whenever no video id can be
    /// extracted.
    /// </summary>
    public bool HasVideo => YouTubeLink.TryGetVideoId(config.YouTubeUrl, out _);

    public bool HasWebsiteLink => config.WebsiteUrl.Length > 0;

    public bool HasDiscordLink => config.DiscordUrl.Length > 0;

    public bool HasYouTubeLink => config.YouTubeUrl.Length > 0;

    public LauncherViewModel(
        AuthenticationService auth,
        IAuthBackend api,
        GameValidationService validation,
        GameLaunchService launch,
        PatchService patching,
        LauncherConfig config,
        RuntimeInstaller runtimeInstaller,
        NewsService news,
        LauncherLog log,
        IAppShell shell)
    {
        this.auth = auth;
        this.api = api;
        this.validation = validation;
        this.launch = launch;
        this.patching = patching;
        this.config = config;
        this.runtimeInstaller = runtimeInstaller;
        this.news = news;
        this.log = log;
        this.shell = shell;

        this.VersionText =
            $"PRE-ALPHA · MC {config.MinecraftVersion} · NeoForge {config.NeoForgeVersion}";

        // The game-exit notification is the only place that clears IsLaunching after a successful
        // start.
        this.launch.GameExited += OnGameExited;

        // If no id parses, the thumbnail URL stays empty.
        if (YouTubeLink.TryGetVideoId(config.YouTubeUrl, out var videoId))
        {
            this.VideoThumbnailUrl = $"https://img.youtube.com/vi/{videoId}/hqdefault.jpg";
        }
    }

    // -------------------------------------------------------------------------
    // Activation
    // -------------------------------------------------------------------------

    /// <summary>
    /// Called each time the launcher screen becomes visible: refreshes the
    /// server status, the installation state and the news feed.
    /// </summary>
    public async void Activate()
    {
        // Falls back to the same default name when no player is signed in.
        this.PlayerName = this.auth.Player?.DisplayName ?? "Operator";
        this.ErrorMessage = null;
        this.StatusText = string.Empty;

        // Runs synchronously first, because the branch below reads IsInstallationValid, which this
        // call sets.
        this.RefreshInstallation();

        // Both refreshes run in the background so the screen does not wait for the network.
        _ = this.RefreshServerStatusAsync();
        _ = this.RefreshHighlightsAsync();

        // Runs only one of the two paths; after a successful install, InstallRuntimeAsync starts
        // the update check itself.
        if (!this.IsInstallationValid)
        {
            await this.InstallRuntimeAsync();
        }
        else
        {
            _ = this.CheckForUpdatesAsync();
        }
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // Without a patch source there is nothing to check, so the bar is shown full and the user
        // can play.
        if (!this.patching.IsConfigured)
        {
            this.UpdateStatusText = "Ready to play.";
            this.PatchPercent = 100;
            return;
        }

        this.UpdateStatusText = "Checking for updates...";

        // A null plan is treated as the update server being unreachable.
        var plan = await this.patching.CheckAsync(CancellationToken.None);
        if (plan is null)
        {
            this.UpdateStatusText = "Could not reach the update server.";
            this.PatchPercent = 0;
            return;
        }

        this.UpdateStatusText = plan.IsUpToDate
            ? $"Ready to play · {plan.Manifest.Version}"
            : plan.Describe();

        // Extra files are only reported here and do not count against being up to date.
        if (plan.UnknownFiles.Count > 0)
        {
            this.UpdateStatusText += $" {plan.UnknownFiles.Count} extra file(s) present.";
        }

        this.PatchPercent = plan.IsUpToDate ? 100 : 0;
    }

    private void RefreshInstallation()
    {
        // ErrorMessage is only set on failure and never cleared here, so callers clear it
        // beforehand.
        var result = this.validation.Validate();
        this.IsInstallationValid = result.IsValid;

        if (!result.IsValid)
        {
            this.ErrorMessage = result.FailureMessage;
        }
    }

    /// <summary>
    /// Installs the game runtime. Runs automatically when the launcher finds
    /// the installation invalid.
    /// </summary>
    private async Task InstallRuntimeAsync()
    {
        // Guards against a second install starting while one is already running.
        if (this.IsInstalling)
        {
            return;
        }

        this.IsInstalling = true;
        this.ErrorMessage = null;
        this.InstallStatusText = "Preparing installation...";
        this.InstallPercent = 0;

        try
        {
            var lastStep = string.Empty;
            // Progress<T> posts callbacks to the context captured at construction, so these
            // property updates happen on the thread that created it. The label only changes when
            // the description changes, while the percent updates on every report.
            IProgress<InstallStep> progress = new Progress<InstallStep>(step =>
            {
                if (step.Description != lastStep)
                {
                    lastStep = step.Description;
                    this.InstallStatusText = step.Description;
                }

                this.InstallPercent = step.Percent;
            });

            // A null result means success; otherwise it is a message shown to the user.
            var failure = await this.runtimeInstaller.EnsureInstalledAsync(
                progress, CancellationToken.None);

            // Validation is run again even after a reported success, so Play is only enabled by
            // the validator, not by the installer's own result. It runs first, so an installer
            // failure below keeps its own message.
            this.RefreshInstallation();

            if (failure is not null)
            {
                this.ErrorMessage = failure;
                this.InstallStatusText = string.Empty;
                this.log.Warn("RuntimeInstallFailed", failure);
            }
            else
            {
                this.InstallStatusText = "Installation complete.";
                this.InstallPercent = 100;
                this.log.Event("RuntimeInstallCompleted");
            }

            // Once the validator accepts the install, the install label is cleared so
            // ProgressLabel falls back to the update text, and the update check starts.
            if (this.IsInstallationValid)
            {
                this.InstallStatusText = string.Empty;
                _ = this.CheckForUpdatesAsync();
            }
        }
        catch (OperationCanceledException)
        {
            this.InstallStatusText = "Installation cancelled.";
        }
        catch (Exception exception)
        {
            this.ErrorMessage = $"Installation failed: {exception.Message}";
            this.InstallStatusText = string.Empty;
            this.log.Error("RuntimeInstallFailed", exception.Message, exception);
        }
        finally
        {
            // Clearing this re-raises CanExecute for Play, since IsInstalling is one of its
            // conditions.
            this.IsInstalling = false;
        }
    }

    private async Task RefreshServerStatusAsync()
    {
        // IsServerOnline has no CanExecute notification attached, hence the explicit
        // NotifyCanExecuteChanged call below.
        this.IsServerOnline = await this.api.IsServerOnlineAsync(CancellationToken.None);
        this.ServerStatusText = this.IsServerOnline ? "ONLINE" : "OFFLINE";
        this.PlayCommand.NotifyCanExecuteChanged();
    }

    // -------------------------------------------------------------------------
    // Play flow
    // -------------------------------------------------------------------------

    private bool CanPlay() => !this.IsLaunching
        && !this.IsInstalling
        && this.auth.IsAuthenticated
        && this.IsServerOnline
        && this.IsInstallationValid;

    [RelayCommand(CanExecute = nameof(CanPlay))]
    private async Task PlayAsync()
    {
        // Setting this first disables Play at once, so a double click cannot start two launches.
        this.IsLaunching = true;
        this.ErrorMessage = null;
        var started = false;

        try
        {
            // Launch messages go to StatusText, which takes over ProgressLabel while it is
            // non-empty.
            IProgress<string> progress = new Progress<string>(message =>
            {
                this.StatusText = message;
            });

            // The first patch report switches the bar to patch mode. For example, FileIndex 3 and
            // FileCount 10 for a file named a.jar gives "(3/10) a.jar".
            IProgress<PatchProgress>? patchProgress = new Progress<PatchProgress>(p =>
            {
                this.IsPatching = true;
                this.PatchPercent = p.Percent;
                this.UpdateStatusText = $"({p.FileIndex}/{p.FileCount}) {p.FileName}";
            });

            var outcome = await this.launch.LaunchAsync(progress, patchProgress, CancellationToken.None);
            // The bar is hidden as soon as the launch call returns, whether or not the game
            // started.
            this.IsPatching = false;

            if (!outcome.Started)
            {
                this.ErrorMessage = outcome.FailureMessage;
                this.StatusText = string.Empty;
                // Re-validates so Play stays disabled if the installation no longer passes after
                // the failed launch.
                this.RefreshInstallation();
                return;
            }

            started = true;
            this.StatusText = "Minecraft is running.";
            this.PatchPercent = 100;

            if (this.config.CloseLauncherOnLaunch)
            {
                // Shuts the launcher down right after a successful start when the config asks for
                // it, once the game token is handed over: the channel closes with the launcher.
                if (outcome.TokenDelivery is not null)
                {
                    // The shutdown waits for the token handover to finish before the launcher
                    // closes.
                    await outcome.TokenDelivery;
                }

                this.shell.Shutdown();
            }
        }
        finally
        {
            // Play is enabled again here only when the game did not start; a running game keeps
            // it off until OnGameExited clears the flag.
            if (!started)
            {
                this.IsLaunching = false;
            }

            // Also runs when LaunchAsync throws, so the bar never stays visible after an error.
            this.IsPatching = false;
        }
    }

    // -------------------------------------------------------------------------
    // Other commands
    // -------------------------------------------------------------------------

    [RelayCommand]
    private void OpenSettings() => SettingsRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenNews() => NewsRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenPatchNotes() => PatchNotesRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Both link commands pass the configured URL as is; an empty value is what hides their
    /// buttons.
    /// </summary>
    [RelayCommand]
    private void OpenWebsite() => LauncherLinks.Open(config.WebsiteUrl, log);

    [RelayCommand]
    private void OpenDiscord() => LauncherLinks.Open(config.DiscordUrl, log);

    [RelayCommand]
    private void PlayVideo()
    {
        if (YouTubeLink.TryGetVideoId(config.YouTubeUrl, out var videoId))
        {
            // Setting the embed URL makes IsVideoPlaying true, which the view can use to swap the
            // thumbnail for the player.
            VideoEmbedUrl = $"https://www.youtube.com/embed/{videoId}?rel=0&playsinline=1&autoplay=1";
        }
    }

    public void StopVideo() => VideoEmbedUrl = string.Empty;

    [RelayCommand]
    private void OpenVideoInBrowser() => LauncherLinks.Open(config.YouTubeUrl, log);

    private async Task RefreshHighlightsAsync()
    {
        // Forces a trailing slash so the relative path is appended rather than replacing the last
        // segment. For example, a base ending in /v1 becomes /v1/api/news instead of /api/news.
        var newsUri = new Uri(new Uri(config.ApiBaseUrl.TrimEnd('/') + "/"), "api/news");
        var articles = await this.news.GetNewsAsync(newsUri, CancellationToken.None);

        // Keeps the first three case-insensitive "Patch Notes" articles in the order the service
        // returned them.
        this.PatchHighlights.Clear();
        foreach (var article in articles
                     .Where(a => string.Equals(a.Category, "Patch Notes", StringComparison.OrdinalIgnoreCase))
                     .Take(3))
        {
            this.PatchHighlights.Add(article);
        }

        this.PatchHighlightsMessage = this.PatchHighlights.Count == 0
            ? "No patch notes have been published yet."
            : string.Empty;
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // Logout completes before the event fires, so the login screen sees the signed-out state.
        await this.auth.LogoutAsync(CancellationToken.None);
        this.LogoutRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Exit() => this.shell.Shutdown();

    private void OnGameExited(object? sender, int exitCode)
    {
        // This event is raised off the UI thread.
        this.shell.Post(() =>
        {
            // A zero exit code clears the label; any other code is shown, for example "Minecraft
            // exited with code 1.".
            this.StatusText = exitCode == 0
                ? string.Empty
                : $"Minecraft exited with code {exitCode}.";

            // Re-enables Play, provided the other CanPlay conditions still hold.
            this.IsLaunching = false;
        });
    }
}
