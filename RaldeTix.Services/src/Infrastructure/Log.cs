using System.Diagnostics;

namespace RaldeTix.Services;

/// <summary>
/// Appends dated lines to one log file a day under the data root.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string LogDirectory => Path.Combine(AppDataPaths.Root, "logs");

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception? ex = null) => Write("ERROR", ex is null ? message : message + " " + ex);

    public static void OpenFolderInExplorer()
    {
        Directory.CreateDirectory(LogDirectory);
        // The path is quoted so a folder with spaces reaches explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + LogDirectory + "\"") { UseShellExecute = true });
    }

    private static void Write(string level, string message)
    {
        // Only IO and access errors are swallowed, so a failed write does not reach the caller;
        // other exceptions still propagate.
        try
        {
            // The lock keeps writers in this process from interleaving; the process ID in each
            // line tells processes apart.
            lock (Gate)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, $"raldetix-{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} [{level}] [{Environment.ProcessId}] {message}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
