using System.Globalization;

namespace Rigel.Shared;

/// <summary>A plain text log: one timestamped line per message, appended to a file in the logs folder.</summary>
public static class Log
{
    /// <summary>
    /// Serializes appends from threads in this process.
    /// </summary>
    private static readonly object Lock = new();

    /// <summary>The log file, or null before <see cref="Initialize"/>.</summary>
    public static string? FilePath { get; private set; }

    public static void Initialize(string folder)
    {
        Directory.CreateDirectory(folder);
        FilePath = Path.Combine(folder, "log.txt");
    }

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? exception = null) => Write("WARN", message, exception);

    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        // Local time in invariant culture, so the format doesn't change with the user's locale.
        var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level} {message}";
        // The exception goes on the next lines, indented under its message.
        if (exception is not null) line += Environment.NewLine + "    " + exception;
        // Before Initialize, messages are dropped.
        if (FilePath is null) return;
        lock (Lock)
        {
            // Only IOException is swallowed; other errors still reach the caller.
            try { File.AppendAllText(FilePath, line + Environment.NewLine); }
            catch (IOException) { /* a log line is never worth a crash */ }
        }
    }
}
