/*
 * Shows the patch notes feed, the mirror of the news filter. Only articles whose category equals
 * Patch Notes, ignoring case, are kept, so articles with no category are dropped.
 */
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Models;
using DravaRa.Launcher.Services;

namespace DravaRa.Launcher.ViewModels;

public sealed class PatchNotesViewModel : ArticleFeedViewModel
{
    public PatchNotesViewModel(NewsService news, LauncherConfig config) : base(news, config)
    {
    }

    protected override bool Keep(NewsArticle article) =>
        string.Equals(article.Category, "Patch Notes", StringComparison.OrdinalIgnoreCase);

    protected override string NothingToShowMessage => "No patch notes have been published yet.";
}
