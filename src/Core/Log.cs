namespace Melrizo.Core;

/// <summary>
/// The program's log file. Timers, the thread pool and the UI thread all write here, so
/// writes are serialised, and a failure to log never reaches the caller.
/// </summary>
public static class Log
{
    // Health and slow-frame lines keep the log growing for as long as Melrizo runs; past this
    // size the file starts over, keeping the previous one as .old.
    private const long MaxBytes = 2 * 1024 * 1024;
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);

    /// <summary>The exception is written whole: its type, message, stack and the exceptions it wraps
    /// (an unobserved task's AggregateException, SafeFile's unreadable-file error).</summary>
    public static void Error(string message, Exception? ex) =>
        Write("ERROR", ex is null ? message : $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.LogDirectory);
                var file = new FileInfo(AppPaths.LogFile);
                if (file.Exists && file.Length > MaxBytes)
                    File.Move(file.FullName, file.FullName + ".old", overwrite: true);
                File.AppendAllText(AppPaths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }
}
