using System.Security.Cryptography;
using System.Text;

using DravaRa.Launcher.Platform;

namespace DravaRa.Launcher.Security;

/// <summary>
/// Stores the launcher refresh token encrypted with DPAPI (CurrentUser scope),
/// so only this Windows account on this machine can recover it.
/// </summary>
public sealed class TokenStorage
{
    private readonly ISecretProtector _protector;

    public TokenStorage(ISecretProtector protector)
    {
        _protector = protector;
    }

    /// <summary>
    /// The token is encrypted before anything touches the disk. If Protect throws, no file is
    /// written, so plaintext never persists.
    /// </summary>
    public void Save(string path, string refreshToken)
    {
        var bytes = _protector.Protect(Encoding.UTF8.GetBytes(refreshToken));

        var directory = Path.GetDirectoryName(path);
        // GetDirectoryName returns null or empty for a bare file name. In that case the file goes
        // to the current directory without creating one.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllBytes(path, bytes);
    }

    /// <returns>The refresh token, or null if none is stored or it cannot be
    /// decrypted (e.g. stored under another Windows account). A store that
    /// cannot be DPAPI-protected at all fails on Save, so there is no durable
    /// plaintext fallback here.</returns>
    public string? Read(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Unprotect returns null for a file that will not decrypt. That file is deleted so the
            // next launch does not try it again, and the user signs in afresh.
            var decrypted = _protector.Unprotect(File.ReadAllBytes(path));
            if (decrypted is null)
            {
                Clear(path);
                return null;
            }

            return Encoding.UTF8.GetString(decrypted);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Encrypts a small piece of text for in-memory use only — never written
    /// to disk. Used to keep the access token out of the heap as plaintext
    /// while it waits to expire (MD-03).
    /// </summary>
    public string ProtectString(string value) =>
        Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Returns the decrypted text, or <c>null</c> if it cannot be recovered
    /// (the protector is unavailable, or the bytes do not decrypt under this
    /// account). The caller treats that as "not authenticated" rather than
    /// holding on to the never-protected original.
    /// </summary>
    public string? UnprotectString(string? protectedValue)
    {
        // Null, empty or whitespace input means no token, so it returns null before any decoding.
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return null;
        }

        try
        {
            var decrypted = _protector.Unprotect(Convert.FromBase64String(protectedValue));
            return decrypted is null ? null : Encoding.UTF8.GetString(decrypted);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public void Clear(string path)
    {
        // Exists guards the common case. The catch covers a file that is locked or vanishes
        // between the check and the delete.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // Best effort.
        }
    }
}
