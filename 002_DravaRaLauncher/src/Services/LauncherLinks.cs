using System.ComponentModel;
using System.Diagnostics;

namespace DravaRa.Launcher.Services;

/// <summary>
/// The one place the launcher hands a URL to the operating system.
///
/// Several views used to call <see cref="Process.Start"/> with
/// <c>UseShellExecute</c>, and a link a panel rendered from a string in the
/// manifest — which anyone positioned to touch that manifest chooses — became
/// whatever the shell was asked to run. Only web URLs leave the process now.
/// </summary>
public static class LauncherLinks
{
    /// <summary>
    /// Anything that is not an absolute http or https URL is logged and dropped, so a file path,
    /// custom scheme or relative string never reaches the shell.
    /// </summary>
    public static void Open(string url, LauncherLog log)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            log.Warn("LinkOpenFailed", "not a web link: " + url);
            return;
        }

        try
        {
            // The normalized AbsoluteUri is passed instead of the raw string, so the shell gets
            // only what Uri parsed.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            log.Warn("LinkOpenFailed", ex.Message);
        }
    }
}
