/*
 * Shows the general news feed on the shared article feed base. It keeps each article whose
 * category is not Patch Notes, compared ignoring case, so articles with no category are kept too.
 */
using DravaRa.Launcher.Config;
using DravaRa.Launcher.Models;
using DravaRa.Launcher.Services;

namespace DravaRa.Launcher.ViewModels;

public sealed class NewsViewModel : ArticleFeedViewModel
{
    public NewsViewModel(NewsService news, LauncherConfig config) : base(news, config)
    {
    }

    protected override bool Keep(NewsArticle article) =>
        !string.Equals(article.Category, "Patch Notes", StringComparison.OrdinalIgnoreCase);

    protected override string NothingToShowMessage => "No news right now. Check back later.";
}
