using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace DravaRa.Launcher.Platform;

/// <summary>
/// Windows DPAPI (CurrentUser scope) with a fixed entropy label, so the
/// ciphertext is useless to anyone signed in as a different Windows account
/// on the same machine and only the same account running this launcher can
/// recover it. The entropy label is a domain-separation tag, not an encryption
/// key — CurrentUser DPAPI provides that.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// Changing this label makes every stored token unreadable. Unprotect would then return null
    /// and the user would have to sign in again.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DRAVARA launcher refresh token v1");

    public byte[] Protect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Returns null instead of throwing on a foreign-account or corrupted blob. Callers treat null
    /// as "no token".
    /// </summary>
    public byte[]? Unprotect(byte[] protectedBytes)
    {
        try
        {
            // Entropy and scope must match Protect exactly, or decryption fails.
            return ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            // Encrypted under a different Windows account, or corrupted.
            return null;
        }
    }
}
