/*
 * Holds the audit log's event codes as public string constants, grouped by area: startup, login,
 * registration, token refresh, patching, game session, Java runtime, mod checks, game launch and
 * errors. Each value equals its constant's name, so a code read in the log maps straight back to
 * its constant.
 */
namespace DravaRa.Launcher.Services;

/// <summary>Event codes the launcher writes to the audit log (LLD-08).</summary>
public static class LogEvents
{
    public const string LauncherStarted = "LauncherStarted";

    /// <summary>
    /// Login and registration each use an attempt code followed by a success or failed code, so
    /// each attempt can be paired with its outcome.
    /// </summary>
    public const string LoginAttempt = "LoginAttempt";
    public const string LoginSuccess = "LoginSuccess";
    public const string LoginFailed = "LoginFailed";

    public const string RegisterAttempt = "RegisterAttempt";
    public const string RegisterSuccess = "RegisterSuccess";
    public const string RegisterFailed = "RegisterFailed";

    public const string TokenRefreshSuccess = "TokenRefreshSuccess";
    public const string TokenRefreshFailed = "TokenRefreshFailed";

    public const string Logout = "Logout";
    public const string PlayPressed = "PlayPressed";

    /// <summary>
    /// The two Checked codes cover the update check, and Started, Completed and Failed cover the
    /// patch run.
    /// </summary>
    public const string PatchChecked = "PatchChecked";
    public const string PatchCheckFailed = "PatchCheckFailed";
    public const string PatchStarted = "PatchStarted";
    public const string PatchCompleted = "PatchCompleted";
    public const string PatchFailed = "PatchFailed";

    /// <summary>
    /// Skipped is its own outcome next to Created, not a failure code.
    /// </summary>
    public const string GameSessionCreated = "GameSessionCreated";
    public const string GameSessionSkipped = "GameSessionSkipped";

    // Managed Java runtime (LLD-12).
    public const string JavaFound = "JavaFound";
    public const string RuntimeInstallStarted = "RuntimeInstallStarted";
    public const string RuntimeLibrariesReady = "RuntimeLibrariesReady";
    public const string RuntimeAssetsReady = "RuntimeAssetsReady";
    public const string RuntimeInstallCompleted = "RuntimeInstallCompleted";
    public const string RuntimeInstallFailed = "RuntimeInstallFailed";

    public const string NeoForgeValidated = "NeoForgeValidated";
    public const string DravaRaModFound = "DravaRaModFound";

    public const string GameTokenHandedOff = "GameTokenHandedOff";
    public const string MinecraftStarted = "MinecraftStarted";
    public const string MinecraftExited = "MinecraftExited";
    public const string LaunchFailed = "LaunchFailed";

    public const string LinkOpenFailed = "LinkOpenFailed";

    public const string UnhandledError = "UnhandledError";
}
