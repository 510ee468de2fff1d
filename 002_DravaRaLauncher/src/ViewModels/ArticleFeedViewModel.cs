using System.Collections.ObjectModel;
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Models;
using DravaRa.Launcher.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DravaRa.Launcher.ViewModels;

/// <summary>
/// Base for news-shaped tabs: fetches the configured feed and lets a tag rule decide which
/// articles belong here. Nothing here knows a UI framework.
/// </summary>
public abstract partial class ArticleFeedViewModel : ObservableObject
{
	private readonly NewsService news;
	private readonly LauncherConfig config;

	protected ArticleFeedViewModel(NewsService news, LauncherConfig config)
	{
		this.news = news;
		this.config = config;
		emptyMessage = string.Empty;
		Articles = new ObservableCollection<NewsArticle>();
	}

	public ObservableCollection<NewsArticle> Articles { get; }

	[ObservableProperty] private bool isLoading;
	[ObservableProperty] private string emptyMessage;

	public event EventHandler? Closed;

	/// <summary>True if <paramref name="article"/> belongs in this feed.</summary>
	protected abstract bool Keep(NewsArticle article);

	/// <summary>Shown when the feed loads but nothing matches the rule.</summary>
	protected abstract string NothingToShowMessage { get; }

	/// <summary>Loads the feed. Called each time the tab is shown, which doubles as a refresh.</summary>
	public async void Activate()
	{
		// A second call while a load is in flight is dropped, not queued, so Refresh during
		// loading does nothing.
		if (IsLoading)
			return;
		IsLoading = true;
		EmptyMessage = string.Empty;
		try
		{
			var feed = new Uri(new Uri(config.ApiBaseUrl.TrimEnd('/') + "/"), "api/news");
			var all = await news.GetNewsAsync(feed, CancellationToken.None);
			// Cleared only after the fetch returns, so the old list stays visible while loading; a
			// failed fetch leaves it untouched.
			Articles.Clear();
			foreach (var article in all.Where(Keep))
				Articles.Add(article);
			EmptyMessage = Articles.Count == 0 ? NothingToShowMessage : string.Empty;
		}
		finally
		{
			// Reset in finally so a failed fetch does not block every later Activate.
			IsLoading = false;
		}
	}

	[RelayCommand]
	private void Close() => Closed?.Invoke(this, EventArgs.Empty);

	[RelayCommand]
	private void Refresh() => Activate();
}
