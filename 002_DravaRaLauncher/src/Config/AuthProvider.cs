namespace DravaRa.Launcher.Config;

/// <summary>Which authentication backend the launcher uses.</summary>
public enum AuthProvider
{
    /// <summary>The DrataZa internal API (dev).</summary>
    DrataZaInternal,
    /// <summary>The official DravaRa API.</summary>
    DravaRaApi,
}
