using System.Linq;
using System.Web;

namespace DravaRa.Launcher.Services;

/// <summary>
/// Pulls a YouTube video id out of the places a promoted link can actually
/// live in. The promotions reference a raw
/// <c>https://www.youtube.com/watch?v=…</c> URL; WebView2 refuses to navigate
/// an embedded HTML string to it (it sends
/// <c>Referer: about:blank</c>, which YouTube answers with error 153 —
/// reproduced and observed), so callers embed the canonical
/// <c>/embed/&lt;id&gt;</c> URL with an explicit Referer instead.
/// </summary>
public static class YouTubeLink
{
    public static bool TryGetVideoId(string? url, out string videoId)
    {
        videoId = string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        var host = uri.Host.TrimStart("www.".ToCharArray());
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);

        string? candidate;
        if (host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase))
        {
            // youtu.be/<id>: the id is the first path segment, and there is no candidate if the
            // path is empty.
            candidate = segments.FirstOrDefault();
        }
        else if (segments is { Length: >= 2 } && segments[0] is "embed" or "shorts" or "live")
        {
            // /embed/<id>, /shorts/<id> and /live/<id> carry the id in the second segment. Any
            // other path falls back to the "v" query value.
            candidate = segments[1];
        }
        else
        {
            candidate = HttpUtility.ParseQueryString(uri.Query)["v"];
        }

        // A video id is short and URL-safe; reject anything else rather than
        // splice it into HTML.
        if (candidate is not { Length: > 0 } || !IsPlausibleId(candidate))
        {
            return false;
        }

        videoId = candidate;
        return true;
    }

    /// <summary>
    /// At most 20 characters, limited to ASCII letters, digits, '-' and '_'. This rejects anything
    /// that could break out of an HTML attribute.
    /// </summary>
    private static bool IsPlausibleId(string value) =>
        value.Length > 0 && value.Length <= 20 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
