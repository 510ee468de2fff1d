/*
 * Records an unhandled exception twice: once through the shared LauncherLog and once as a
 * plain-text entry appended to crash.log in the given directory. InstallProcessHandlers hooks the
 * AppDomain and TaskScheduler events, and both send their exceptions through Write with a source
 * tag.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace DravaRa.Launcher.Services;

public static class CrashLog
{
    public static void Write(LauncherLog log, string logDirectory, Exception exception, string source)
    {
        var detail = "source=" + source + " type=" + exception.GetType().Name;
        log.Error("UnhandledError", detail, exception);
        try
        {
            Directory.CreateDirectory(logDirectory);
            var path = Path.Combine(logDirectory, "crash.log");
            // Each entry holds a universal-format timestamp, the source tag and the exception's
            // full ToString text with its stack trace, followed by a blank line that separates it
            // from the next entry.
            var record = $"{DateTimeOffset.Now:u} [{source}]{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}";
            File.AppendAllText(path, record);
        }
        catch (IOException)
        {
            // The crash record is best-effort.
        }
    }

    public static void InstallProcessHandlers(LauncherLog log, string logDirectory)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject is typed as object, so a thrown value that is not an Exception is
            // not recorded.
            if (e.ExceptionObject is Exception ex)
            {
                Write(log, logDirectory, ex, "appdomain");
            }
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write(log, logDirectory, e.Exception, "task");
            // Marking the exception as observed means a runtime policy that escalates unobserved
            // task exceptions does not apply to one that has already been logged.
            e.SetObserved();
        };
    }
}
