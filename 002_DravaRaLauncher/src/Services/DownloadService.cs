/*
 * Streams an HTTP download into a sibling ".download" temp file and checks it against an expected
 * SHA-256 or SHA-1 hex digest. Only after that check does it move the file over the target path.
 * SHA-256 checks go to the injected FileVerificationService, while SHA-1 is computed here. The
 * finally block deletes any leftover temp file, so a failed, cancelled or mismatched download
 * leaves an existing target untouched.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace DravaRa.Launcher.Services;

public sealed class DownloadService
{
    private readonly FileVerificationService verification;

    public DownloadService(FileVerificationService verification)
    {
        this.verification = verification;
    }

    public async Task DownloadAsync(HttpClient client, Uri uri, string targetPath, string expectedHash, Action<long>? onBytes, CancellationToken ct, HashKind hashKind = HashKind.Sha256)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        var tempPath = targetPath + ".download";
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in 80
            // KB chunks rather than buffered whole in memory.
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using (var remote = await response.Content.ReadAsStreamAsync(ct))
            await using (var local = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await remote.ReadAsync(buffer, ct)) > 0)
                {
                    await local.WriteAsync(buffer.AsMemory(0, read), ct);
                    // The callback receives each chunk's byte count, not a running total, so a
                    // progress display must sum the values itself.
                    onBytes?.Invoke(read);
                }
            }

            // An empty expected hash skips verification entirely and the downloaded file is
            // accepted as is.
            if (!string.IsNullOrEmpty(expectedHash) && !await MatchesAsync(tempPath, expectedHash, hashKind, ct))
            {
                throw new InvalidDataException("Downloaded file does not match its published hash: " + Path.GetFileName(targetPath));
            }

            // Overwrite replaces any existing target; after a successful move the temp file no
            // longer exists, so the finally block has nothing to delete.
            File.Move(tempPath, targetPath, true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch (IOException) { }
            }
        }
    }

    public async Task<bool> MatchesAsync(string path, string expectedHash, HashKind kind, CancellationToken ct)
    {
        if (!File.Exists(path) || string.IsNullOrWhiteSpace(expectedHash))
        {
            return false;
        }

        if (kind == HashKind.Sha256)
        {
            return await verification.MatchesSha256Async(path, expectedHash, ct);
        }

        var actual = await ComputeSha1Async(path, ct);
        // Convert.ToHexString yields uppercase hex, so the case-insensitive comparison still
        // matches lowercase published digests.
        return string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<string> ComputeSha1Async(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var hash = await SHA1.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash);
    }
}
