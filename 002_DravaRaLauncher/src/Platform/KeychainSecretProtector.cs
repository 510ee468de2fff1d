using System.Runtime.Versioning;
using System.Security.Cryptography;
using DravaRa.Launcher.Config;

namespace DravaRa.Launcher.Platform;

/// <summary>
/// The counterpart of <see cref="DpapiSecretProtector"/> on every OS but Windows: AES-GCM under a
/// random 256-bit key kept in a file that only the current user can read, made on first use in
/// the launcher's folder. Anyone without that file cannot read what was protected, and a changed
/// byte fails the authentication tag.
/// </summary>
[UnsupportedOSPlatform("windows")]
public sealed class KeychainSecretProtector : ISecretProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly string keyFile = Path.Combine(LauncherPaths.ResolveRoot(), "secret.key");

    /// <summary>Laid out as nonce, tag, ciphertext.</summary>
    public byte[] Protect(byte[] plaintext)
    {
        var result = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
        aes.Encrypt(nonce, plaintext, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
        return result;
    }

    /// <summary>
    /// Returns null for bytes protected under another key, or damaged. Callers treat null as
    /// "no token".
    /// </summary>
    public byte[]? Unprotect(byte[] protectedBytes)
    {
        if (protectedBytes.Length < NonceSize + TagSize)
        {
            return null;
        }

        var plaintext = new byte[protectedBytes.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
            aes.Decrypt(
                protectedBytes.AsSpan(0, NonceSize),
                protectedBytes.AsSpan(NonceSize + TagSize),
                protectedBytes.AsSpan(NonceSize, TagSize),
                plaintext);
            return plaintext;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private byte[] LoadOrCreateKey()
    {
        if (File.Exists(keyFile))
        {
            return File.ReadAllBytes(keyFile);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(keyFile)!);
        var key = RandomNumberGenerator.GetBytes(32);
        // Created readable and writable by the owner alone, before the key is written into it.
        using var stream = new FileStream(keyFile, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        stream.Write(key);
        return key;
    }
}
