using System.IO;

namespace Belsavel.Core;

/// <summary>
/// Timestamped lines appended to a daily file in AppPaths.Logs. Logging never throws: a tray app
/// must not fall over because its log could not be written.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>When on, Debug lines are written too (--verbose or BELSAVEL_VERBOSE=1).</summary>
    public static bool Verbose { get; set; }

    public static void Init()
    {
        try { Directory.CreateDirectory(AppPaths.Logs); }
        catch
        {
            // Each line tries again to create the folder.
        }
    }

    public static void Debug(string message)
    {
        if (Verbose) Write("DEBUG", message, null);
    }

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? exception = null) => Write("WARN", message, exception);

    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        try
        {
            var now = DateTime.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            if (exception is not null) line += Environment.NewLine + "    " + exception;
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.Logs);
                File.AppendAllText(Path.Combine(AppPaths.Logs, $"belsavel-{now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
        catch
        {
            // Nowhere left to report it.
        }
    }
}
