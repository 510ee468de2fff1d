/*
 * Switches one visible panel among four child view-models: the game panel, news, patch notes and
 * settings. Content holds the current panel, and the Is*Tab flags compare it by reference. Every
 * switch goes through a Show* method, which stops the game video, prepares the target and then
 * assigns Content. The game panel raises events to request the other tabs, and closing settings
 * returns to the game panel.
 */
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DravaRa.Launcher.ViewModels;

/// <summary>
/// The logged-in surface: the game panel plus news, patch notes and settings as tabs. Switching
/// tabs stops the game panel's video and brings the chosen view to the front.
/// </summary>
public sealed partial class HubViewModel : ObservableObject
{
	/// <summary>
	/// Every Is*Tab flag is computed from Content. These attributes raise change notifications for
	/// all four whenever Content is assigned.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsGameTab))]
	[NotifyPropertyChangedFor(nameof(IsNewsTab))]
	[NotifyPropertyChangedFor(nameof(IsPatchNotesTab))]
	[NotifyPropertyChangedFor(nameof(IsSettingsTab))]
	private ObservableObject content;

	private readonly LauncherViewModel game;
	private readonly NewsViewModel news;
	private readonly PatchNotesViewModel patchNotes;
	private readonly SettingsViewModel settings;
	private readonly LauncherConfig config;
	private readonly LauncherLog log;

	public HubViewModel(
		LauncherViewModel game,
		NewsViewModel news,
		PatchNotesViewModel patchNotes,
		SettingsViewModel settings,
		LauncherConfig config,
		LauncherLog log)
	{
		this.game = game;
		this.news = news;
		this.patchNotes = patchNotes;
		this.settings = settings;
		this.config = config;
		this.log = log;
		// Content starts on the game panel, but the game panel is only prepared when Activate is
		// called.
		content = game;

		// These handlers stay attached for the life of both objects.
		game.NewsRequested += (_, _) => ShowNews();
		game.PatchNotesRequested += (_, _) => ShowPatchNotes();
		game.SettingsRequested += (_, _) => ShowSettings();
		settings.Closed += (_, _) => ShowGame();
	}

	public LauncherViewModel Game => game;

	public bool IsGameTab => ReferenceEquals(Content, game);

	public bool IsNewsTab => ReferenceEquals(Content, news);

	public bool IsPatchNotesTab => ReferenceEquals(Content, patchNotes);

	public bool IsSettingsTab => ReferenceEquals(Content, settings);

	/// <summary>
	/// An empty URL yields false.
	/// </summary>
	public bool HasDiscordLink => config.DiscordUrl.Length > 0;

	public bool HasWebsiteLink => config.WebsiteUrl.Length > 0;

	/// <summary>Activates the game panel and brings it to the front.</summary>
	public void Activate()
	{
		// The game panel is activated before ShowGame brings it to the front.
		game.Activate();
		ShowGame();
	}

	[RelayCommand]
	private void ShowGame()
	{
		// The video is stopped even when the game panel is already showing.
		game.StopVideo();
		Content = game;
	}

	[RelayCommand]
	private void ShowNews()
	{
		game.StopVideo();
		// Activate returns before the feed has loaded, so the tab appears at once in its loading
		// state. While a load is running, Activate ignores repeat calls.
		news.Activate();
		Content = news;
	}

	[RelayCommand]
	private void ShowPatchNotes()
	{
		game.StopVideo();
		patchNotes.Activate();
		Content = patchNotes;
	}

	[RelayCommand]
	private void ShowSettings()
	{
		game.StopVideo();
		// Settings are reloaded on every visit, before the view becomes Content.
		settings.Load();
		Content = settings;
	}

	[RelayCommand]
	private void OpenDiscord() => LauncherLinks.Open(config.DiscordUrl, log);

	[RelayCommand]
	private void OpenWebsite() => LauncherLinks.Open(config.WebsiteUrl, log);
}
