using System.Security.Cryptography;
using System.Text;

namespace DravaRa.Launcher.Launch;

/// <summary>
/// Session identity for the Minecraft client.
/// </summary>
public sealed record LaunchIdentity(string PlayerName, string Uuid, string AccessToken)
{
    /// <summary>
    /// Offline identity: the UUID is derived from the player name, the access token
    /// is random per launch.
    /// </summary>
    public static LaunchIdentity Offline(string playerName)
        => new(playerName, OfflineUuid(playerName), Guid.NewGuid().ToString("N"));

    /// <summary>Deterministic v3 offline UUID (same algorithm the vanilla client uses).</summary>
    internal static string OfflineUuid(string playerName)
        => Convert.ToHexString(OfflineUuidBytes(playerName)).ToLowerInvariant();

    /// <summary>The canonical dashed form (8-4-4-4-12) of the offline UUID.</summary>
    public static string OfflineUuidDashed(string playerName)
        => new Guid(OfflineUuidBytes(playerName), bigEndian: true).ToString("D");

    private static byte[] OfflineUuidBytes(string playerName)
    {
        // Same input always gives same UUID, so a player keeps their offline identity across
        // launches; the name is case-sensitive.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + playerName));
        // These bits mark it as a name-based MD5 UUID: the high nibble of byte 6 is set to 3 and
        // the top bits of byte 8 to 10.
        bytes[6] = (byte)((bytes[6] & 0x0f) | 0x30); // version 3
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80); // variant
        return bytes;
    }
}
