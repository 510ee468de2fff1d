/*
 * Immutable inputs for starting the Java process for one launch.
 */
namespace DravaRa.Launcher.Launch;

public sealed record LaunchPlan(string JavaExecutable, string WorkingDirectory, IReadOnlyList<string> Arguments, string MainClass, int RequiredJavaMajorVersion);
