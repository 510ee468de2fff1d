using System.Runtime.InteropServices;

namespace DravaRa.Launcher.Platform;

/// <summary>The running platform in the names that version profiles and their rules use.</summary>
public static class PlatformInfo
{
    public static string MojangOsName { get; } =
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

    /// <summary>The spellings of the running architecture; the first is its usual name.</summary>
    public static IReadOnlyList<string> MojangArchAliases { get; } = RuntimeInformation.OSArchitecture switch
    {
        Architecture.X64 => ["x86_64", "x64", "amd64"],
        Architecture.X86 => ["x86", "i386", "i686"],
        Architecture.Arm64 => ["arm64", "aarch64"],
        Architecture.Arm => ["arm32", "arm"],
        var other => [other.ToString().ToLowerInvariant()],
    };

    /// <summary>JVM options this OS needs beyond the profile's own.</summary>
    public static IReadOnlyList<string> ExtraJvmArguments { get; } = MojangOsName switch
    {
        "osx" => ["-XstartOnFirstThread"],
        "windows" => ["-XX:HeapDumpPath=MojangTricksIntelDriversForPerformance_javaw.exe_minecraft.exe.heapdump"],
        _ => [],
    };
}
