/*
 * Appends timestamped, level-tagged lines to launcher.log under the roaming application-data
 * folder, with Info, Warn and Error all routed through Write.
 */
namespace DraveNor;

public static class LauncherLog
{
    private static readonly object Sync = new();

    public static string LogDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ".rithiamc",
        "logs");

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message) => Write("WARN", message, null);

    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        // Replacing the line breaks keeps an entry and its stack trace on a single line.
        if (exception is not null)
        {
            line += " " + exception.ToString().ReplaceLineEndings(" ");
        }

        // The lock keeps concurrent writes from interleaving, and the folder is created again on
        // each write in case it was removed.
        lock (Sync)
        {
            Directory.CreateDirectory(LogDir);
            File.AppendAllText(Path.Combine(LogDir, "launcher.log"), line + Environment.NewLine);
        }
    }
}
