/*
 * Appends one line per event to a per-user log file, rotating it to a single backup once it grows
 * large, and never lets a logging failure reach the caller.
 */
using System.IO;
using System.Text;

namespace RigCheck;

/// <summary>
/// Small local diagnostic log. Buttons must never crash silently, so every background action
/// records its failure here. The log stays on-device.
/// </summary>
internal static class AppLogger
{
    /// <summary>
    /// Once the file reaches this size, the next write first renames it to the backup, so it can
    /// pass the limit by one line.
    /// </summary>
    private const long MaxLogBytes = 1_000_000;
    private static readonly object Sync = new();

    /// <summary>
    /// Test-only override for the log directory.
    /// </summary>
    internal static string? DirectoryOverride { get; set; }

    public static void Error(string operation, Exception exception) =>
        Write("ERROR", operation, exception.GetType().Name + ": " + exception.Message);

    public static void Warning(string operation, string message) => Write("WARN", operation, message);

    public static void Fatal(string operation, Exception exception)
    {
        var text = exception.ToString();
        // The full text includes the stack trace, so a 9,000-character dump is cut to its first
        // 6,000 characters.
        Write("FATAL", operation, text.Length > 6000 ? text[..6000] : text);
    }

    private static void Write(string level, string operation, string message)
    {
        try
        {
            lock (Sync)
            {
                var dir = DirectoryOverride ?? Path.Combine(AppIdentity.LocalDataDirectory, "Logs");
                Directory.CreateDirectory(dir);
                // With FilePrefix lower-cased, the file is rigcheck-pro.log.
                var path = Path.Combine(dir, $"{AppIdentity.FilePrefix.ToLowerInvariant()}.log");
                RotateIfNeeded(path);
                // Line breaks become spaces so each entry stays on a single line.
                var safeMessage = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
                var line = $"{DateTimeOffset.Now:O} [{level}] {operation}: {safeMessage}{Environment.NewLine}";
                File.AppendAllText(path, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never break the caller.
        }
    }

    private static void RotateIfNeeded(string logPath)
    {
        if (!File.Exists(logPath) || new FileInfo(logPath).Length < MaxLogBytes) return;
        var backup = Path.ChangeExtension(logPath, ".previous.log");
        // The backup is rigcheck-pro.previous.log and is overwritten each time, so at most two log
        // files exist.
        File.Move(logPath, backup, overwrite: true);
    }
}
