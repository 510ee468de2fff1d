namespace DravaRa.Launcher.Services;

/// <summary>Hash algorithm of a manifest entry.</summary>
public enum HashKind
{
    /// <summary>
    /// Each manifest entry states which algorithm its own digest uses.
    /// </summary>
    Sha256,
    Sha1,
}
