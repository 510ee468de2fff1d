/*
 * Checks files against published SHA-256 hex digests. MatchesAsync can also check the size first,
 * so a file of the wrong length is rejected without being hashed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DravaRa.Launcher.Services;

public sealed class FileVerificationService
{
    public async Task<bool> MatchesAsync(string filePath, long expectedSize, string expectedSha256, CancellationToken ct = default)
    {
        var info = new FileInfo(filePath);
        // An expectedSize of zero or less skips the size check and leaves the decision to the hash
        // alone.
        if (!info.Exists || (expectedSize > 0 && info.Length != expectedSize))
        {
            return false;
        }

        return await MatchesSha256Async(filePath, expectedSha256, ct);
    }

    public async Task<bool> MatchesSha256Async(string filePath, string expectedSha256, CancellationToken ct = default)
    {
        // A missing file or a blank digest returns false rather than throwing or computing a hash.
        if (!File.Exists(filePath) || string.IsNullOrWhiteSpace(expectedSha256))
        {
            return false;
        }

        var actual = await ComputeSha256Async(filePath, ct);
        // Convert.ToHexString returns uppercase hex, so the case-insensitive comparison also
        // accepts lowercase digests.
        return string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct = default)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash);
    }
}
