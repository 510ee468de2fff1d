namespace DravaRa.Launcher.Platform;

/// <summary>
/// OS-level secret protection. The account-auth refresh secret is stored through
/// this, not plaintext (LLD-01). On Windows it wraps DPAPI (per the LLD list of
/// libraries); the abstraction exists so none of this is a hard Windows dependency.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// Unprotect accepts the bytes from Protect, and the round trip returns the original plaintext.
    /// </summary>
    byte[]? Unprotect(byte[] protectedBytes);

    byte[] Protect(byte[] plaintext);
}
