namespace DravaRa.Launcher.Models;

/// <summary>
/// One entry in DRAVARA's in-launcher news feed.
/// </summary>
public sealed record NewsArticle(
    string Category,
    string Date,
    string Title,
    string Summary,
    IReadOnlyList<string> Body)
{
    /// <summary>
    /// The one category the launcher treats as a patch note.
    /// </summary>
    public const string PatchCategory = "Patch Notes";

    /// <summary>
    /// The body paragraphs joined into one string.
    /// </summary>
    public string BodyText => string.Join("\n\n", Body);
}
