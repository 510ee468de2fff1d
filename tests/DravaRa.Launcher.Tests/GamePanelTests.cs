/*
 * Tests the hub after a sign-in: the game panel, the news and patch-notes pages, settings, the
 * video, outside links and the two log files. Most tests start from SignedIn, which signs Steve in
 * through AuthTests.SignIn, waits for the panel's background work and returns the Harness for the
 * test to dispose. The default FakeServer feed has five articles, index 1 under "Events" and the
 * rest under "Patch Notes", ordered newest first.
 */
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Services;
using DravaRa.Launcher.ViewModels;

namespace DravaRa.Launcher.Tests;

/// <summary>Jobs 5, 9, 10, 11, 13 and 18: the game panel, news, settings, links and video, crash reports, the log.</summary>
public sealed class GamePanelTests
{
    /// <summary>
    /// Waits until the health check shows ONLINE, three patch highlights are loaded and no install
    /// is running, so assertions never race the panel's own start-up work.
    /// </summary>
    private static async Task<(Harness Host, HubViewModel Hub, LauncherViewModel Game)> SignedIn(Action<LauncherConfig>? configure = null)
    {
        var host = new Harness(configure);
        Assert.Null(await AuthTests.SignIn(host, Harness.Password));
        var game = host.Get<LauncherViewModel>();
        await Harness.Until(() => game.ServerStatusText == "ONLINE" && game.PatchHighlights.Count == 3 && !game.IsInstalling);
        return (host, host.Get<HubViewModel>(), game);
    }

    [Fact]
    public async Task TheGamePanelShowsThePlayerServerVersionThreeNewestPatchNotesAndTheVideoThumbnail()
    {
        var (host, hub, game) = await SignedIn(config => config.YouTubeUrl = "https://youtu.be/abc123");
        // Disposing the host at the end of the test deletes its temporary home.
        using var _ = host;
        Assert.True(hub.IsGameTab);
        Assert.Equal("Steve", game.PlayerName);
        Assert.Equal("PRE-ALPHA · MC 1.21.1 · NeoForge 21.1.77", game.VersionText);
        // The three newest "Patch Notes" articles: the feed's categories by index are Patch Notes,
        // Events, Patch Notes, Patch Notes, Patch Notes, so index 1 is left out and index 4, the
        // oldest, is cut.
        Assert.Equal(["Patch Notes 0", "Patch Notes 2", "Patch Notes 3"], game.PatchHighlights.Select(a => a.Title));
        // The thumbnail is built from the id abc123 taken out of the youtu.be short link.
        Assert.Equal("https://img.youtube.com/vi/abc123/hqdefault.jpg", game.VideoThumbnailUrl);
        Assert.False(game.PlayCommand.CanExecute(null));
    }

    [Fact]
    public async Task NewsAndPatchNotesSplitTheFeedByCategoryAndSayWhenItIsEmpty()
    {
        var (host, hub, _) = await SignedIn();
        using var _ = host;
        hub.ShowNewsCommand.Execute(null);
        var news = Assert.IsType<NewsViewModel>(hub.Content);
        await Harness.Until(() => !news.IsLoading);
        // The news page keeps only the one "Events" article, while patch notes keep all four
        // others.
        Assert.Equal(["Events 1"], news.Articles.Select(a => a.Title));

        hub.ShowPatchNotesCommand.Execute(null);
        var notes = Assert.IsType<PatchNotesViewModel>(hub.Content);
        await Harness.Until(() => !notes.IsLoading);
        Assert.Equal(4, notes.Articles.Count);
        Assert.True(hub.IsPatchNotesTab);

        // An empty article list, loaded through a refresh, shows the page's empty message rather
        // than an empty list with no text.
        host.Server.Routes["/api/news"] = _ => FakeServer.Json(new { articles = Array.Empty<object>() });
        notes.RefreshCommand.Execute(null);
        await Harness.Until(() => !notes.IsLoading);
        Assert.Empty(notes.Articles);
        Assert.Equal("No patch notes have been published yet.", notes.EmptyMessage);
    }

    [Fact]
    public async Task SettingsAreClampedSavedToTheFileAndTheBackendChangesAfterARestart()
    {
        var (host, hub, _) = await SignedIn(config => config.ProductionApiUrl = "http://prod.test/");
        using var _ = host;
        hub.ShowSettingsCommand.Execute(null);
        var settings = Assert.IsType<SettingsViewModel>(hub.Content);
        // Until production is chosen, the URL shown is the development one that Harness points at
        // api.test.
        Assert.Equal("http://api.test/", settings.ApiUrlText);

        settings.UseProductionBackend = true;
        Assert.Equal("http://prod.test/", settings.ApiUrlText);
        settings.GameDirectory = Path.Combine(host.Root, "elsewhere");
        settings.CloseLauncherOnLaunch = true;
        settings.MinRamMb = 8192;
        settings.MaxRamMb = 4096;
        settings.SaveCommand.Execute(null);
        // A minimum above the maximum is lowered to the maximum: 8192 and 4096 save as 4096 and
        // 4096.
        Assert.Equal((4096, 4096), (settings.MinRamMb, settings.MaxRamMb));
        settings.MinRamMb = 256;
        settings.MaxRamMb = 65536;
        settings.SaveCommand.Execute(null);
        // Out-of-range values are clamped to the range 1024 to 32768 MB: 256 becomes 1024 and
        // 65536 becomes 32768.
        Assert.Equal((1024, 32768), (settings.MinRamMb, settings.MaxRamMb));
        Assert.Equal("Saved. Path and backend changes take effect after a restart.", settings.StatusMessage);
        // The running config keeps the old backend URL; the saved choice takes effect only after a
        // restart.
        Assert.Equal("http://api.test/", host.Get<LauncherConfig>().ApiBaseUrl);

        host.Restart();
        var saved = host.Get<LauncherConfig>();
        Assert.Equal(("http://prod.test/", 1024, 32768, true), (saved.ApiBaseUrl, saved.MinRamMb, saved.MaxRamMb, saved.CloseLauncherOnLaunch));
        // After the restart, the mods folder follows the new game directory.
        Assert.Equal(Path.Combine(host.Root, "elsewhere", "mods"), host.Paths.ModsDirectory);

        settings.CloseCommand.Execute(null);
        Assert.True(hub.IsGameTab);
    }

    [Fact]
    public async Task TheVideoStopsOnEveryTabSwitchAndOnTheLoginPageAndOnlyWebLinksOpen()
    {
        var (host, hub, game) = await SignedIn(config =>
        {
            config.YouTubeUrl = "https://www.youtube.com/watch?v=abc123";
            config.DiscordUrl = "file:///etc/passwd";
        });
        using var _ = host;
        game.PlayVideoCommand.Execute(null);
        // A watch?v= link becomes an embed URL with autoplay on.
        Assert.Equal("https://www.youtube.com/embed/abc123?rel=0&playsinline=1&autoplay=1", game.VideoEmbedUrl);
        hub.ShowSettingsCommand.Execute(null);
        Assert.False(game.IsVideoPlaying);

        hub.ShowGameCommand.Execute(null);
        game.PlayVideoCommand.Execute(null);
        // Signing out also stops a playing video.
        await game.LogoutCommand.ExecuteAsync(null);
        Assert.False(game.IsVideoPlaying);

        Assert.True(hub.HasDiscordLink);
        hub.OpenDiscordCommand.Execute(null);
        Assert.Contains("LinkOpenFailed not a web link: file:///etc/passwd", host.Log($"launcher{DateTime.Now:yyyyMMdd}.log"));
    }

    [Fact]
    public void ACrashGoesToCrashLogAndTheLauncherLog()
    {
        using var host = new Harness();
        // A crash writes crash.log with the source in brackets and the exception text, and it also
        // adds an UnhandledError event to the daily launcher log.
        CrashLog.Write(host.Get<LauncherLog>(), host.Paths.LogDirectory, new InvalidOperationException("boom"), "dispatcher");
        Assert.Contains("[dispatcher]", host.Log("crash.log"));
        Assert.Contains("System.InvalidOperationException: boom", host.Log("crash.log"));
        Assert.Contains("UnhandledError source=dispatcher type=InvalidOperationException", host.Log($"launcher{DateTime.Now:yyyyMMdd}.log"));
    }

    [Fact]
    public void TheLauncherLogIsOneFileADayInLogs()
    {
        using var host = new Harness();
        host.Get<LauncherLog>().Event("LauncherStarted");
        // After one event, the log directory holds exactly one file, named for today, with the
        // event written at [INF] level.
        Assert.Equal([$"launcher{DateTime.Now:yyyyMMdd}.log"], Directory.GetFiles(host.Paths.LogDirectory).Select(Path.GetFileName));
        Assert.Contains("[INF] LauncherStarted", host.Log($"launcher{DateTime.Now:yyyyMMdd}.log"));
    }
}
