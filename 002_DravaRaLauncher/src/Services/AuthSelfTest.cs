/*
 * Runs one login attempt through the registered auth backend without any window and writes a
 * plain-text report into the log directory. RunAsync resolves paths, config and backend from the
 * service provider, takes credentials from the arguments, records provider, endpoint and server
 * reachability, then reports a success, a failure code and message, or the full exception. Token
 * values are never written; Describe reports only whether each exists and its length.
 */
using System.Text;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using DravaRa.Launcher.Models;
using DravaRa.Launcher.Config;

namespace DravaRa.Launcher.Services;

/// <summary>
/// A no-window login probe (<c>--auth-selftest</c>).
///
/// This exercises the same <see cref="IAuthBackend"/> path the login screen
/// uses, under the same DI container, but writes the outcome to a file
/// instead of showing a window - so the GUI process can stay windowless.
/// </summary>
public static class AuthSelfTest
{
    public static async Task RunAsync(IServiceProvider services, string[] args)
    {
        LauncherPaths paths = services.GetRequiredService<LauncherPaths>();
        LauncherConfig config = services.GetRequiredService<LauncherConfig>();
        IAuthBackend api = services.GetRequiredService<IAuthBackend>();

        // Arguments starting with "--" are skipped, so "--auth-selftest alice pw" gives username
        // "alice" and password "pw"; with no others, both fixed defaults apply.
        var positional = args.Where(a => !a.StartsWith("--", System.StringComparison.Ordinal)).ToArray();
        string username = positional.ElementAtOrDefault(0) ?? "selftest";
        string password = positional.ElementAtOrDefault(1) ?? "selftest-password";

        var report = new StringBuilder();
        report.AppendLine("DRAVARA auth diagnostic");
        report.AppendLine($"provider  : {config.AuthProvider}");
        // Only DravaRaApi reports ApiBaseUrl; every other provider reports DrataZaApiUrl.
        report.AppendLine($"api url   : {(config.AuthProvider == AuthProvider.DravaRaApi ? config.ApiBaseUrl : config.DrataZaApiUrl)}");
        report.AppendLine($"username  : {username}");
        report.AppendLine();

        // This call is outside the try, so an exception here escapes RunAsync and no report file
        // is written.
        report.AppendLine($"server online: {await api.IsServerOnlineAsync(CancellationToken.None)}");

        try
        {
            ApiResult<AuthResponse> result = await api.LoginAsync(username, password, CancellationToken.None);
            if (result.Succeeded)
            {
                AuthResponse response = result.Value!;
                report.AppendLine("login: SUCCEEDED");
                report.AppendLine($"  accessToken  : {Describe(response.AccessToken)}");
                report.AppendLine($"  refreshToken : {Describe(response.RefreshToken)}");
                report.AppendLine($"  expiresIn    : {response.ExpiresIn}");
                report.AppendLine($"  player       : {response.Player?.Username ?? "(null)"}");
            }
            else
            {
                report.AppendLine("login: FAILED");
                report.AppendLine($"  code    : {result.Error!.Code}");
                report.AppendLine($"  message : {result.Error.Message}");
            }
        }
        catch (System.Exception ex)
        {
            // Exactly the crash this exists to expose.
            report.AppendLine("login: THREW - this is what would crash the launcher");
            report.AppendLine(ex.ToString());
        }

        // CreateDirectory does nothing if the folder exists; WriteAllTextAsync replaces any
        // earlier report.
        Directory.CreateDirectory(paths.LogDirectory);
        await File.WriteAllTextAsync(
            Path.Combine(paths.LogDirectory, "auth-selftest.txt"),
            report.ToString());
    }

    /// <summary>
    /// A 40-character token appears as "present (40 chars)".
    /// </summary>
    private static string Describe(string? token) =>
        token is null ? "(null)" : token.Length == 0 ? "(empty)" : $"present ({token.Length} chars)";
}
