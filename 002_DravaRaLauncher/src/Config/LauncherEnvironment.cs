namespace DravaRa.Launcher.Config;

/// <summary>Build environments. The environment decides which backends are used.</summary>
public enum LauncherEnvironment
{
    /// <summary>Local API, self-hosted patch manifest, etc.</summary>
    Development,
    /// <summary>Production API and manifest, and the game session enabled.</summary>
    Production,
}
