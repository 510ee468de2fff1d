/*
 * Wraps a Serilog logger that writes debug-level and higher entries to launcher.log in the given
 * directory, rolling to a new file each day and retaining at most seven files. Each method logs an
 * event name, with an optional detail and exception, as structured properties.
 */
using Serilog;

namespace DravaRa.Launcher.Services;

/// <summary>
/// The launcher's own log: a daily rolling file.
/// </summary>
public sealed class LauncherLog : IDisposable
{
    private readonly Serilog.Core.Logger _logger;

    public LauncherLog(string logDirectory)
    {
        // The directory is created first so the file sink has somewhere to write on a first run.
        Directory.CreateDirectory(logDirectory);
        _logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                Path.Combine(logDirectory, "launcher.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 1024L * 1024 * 1024,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }

    public void Event(string name) => _logger.Information("{Event}", name);

    public void Event(string name, string detail) => _logger.Information("{Event} {Detail}", name, detail);

    public void Warn(string name, string detail) => _logger.Warning("{Event} {Detail}", name, detail);

    public void Error(string name, string detail, Exception? exception = null) =>
        _logger.Error(exception, "{Event} {Detail}", name, detail);

    public void Dispose() => _logger.Dispose();
}
