/*
 * Checks AppLogger's size rollover and its one-line entry format. The test points the static
 * DirectoryOverride at a temporary folder and restores the earlier value in finally, because other
 * tests read the same property.
 */
using Xunit;

namespace RigCheck.Tests;

/// <summary>The logger's folder is process-wide, so these run alone.</summary>
[CollectionDefinition(nameof(AppLoggerTests), DisableParallelization = true)]
public sealed class LoggerCollection;

[Collection(nameof(AppLoggerTests))]
public sealed class AppLoggerTests
{
    [Fact]
    public void AFullLogBecomesTheOnlyBackupAndEachEntryStaysOnOneLine()
    {
        var shared = AppLogger.DirectoryOverride;
        var dir = AppLogger.DirectoryOverride = Make.TempDir();
        try
        {
            var log = Path.Combine(dir, "rigcheck-pro.log");
            var backup = Path.Combine(dir, "rigcheck-pro.previous.log");
            // The log starts one character under 1,000,000. The warning below does not roll it
            // over, but it leaves the file over that size for the next write.
            File.WriteAllText(log, new string('x', 999_999));

            AppLogger.Warning("First", "under the limit");
            Assert.False(File.Exists(backup));
            AppLogger.Error("Second", new IOException("line one\nline two"));
            // Before writing the error, the logger moved the over-size log, which ends with the
            // warning, to the backup name.
            Assert.EndsWith("under the limit" + Environment.NewLine, File.ReadAllText(backup));
            // The newline in the exception message becomes a space, so the new log holds the error
            // as exactly one line in the form "[ERROR] title: type: message".
            Assert.Contains("[ERROR] Second: IOException: line one line two", Assert.Single(File.ReadAllLines(log)));

            // A log of exactly 1,000,000 characters also rolls over and replaces the earlier
            // backup, so only one backup exists.
            File.WriteAllText(log, new string('y', 1_000_000));
            AppLogger.Fatal("Third", new InvalidOperationException(new string('z', 10_000)));
            Assert.StartsWith("y", File.ReadAllText(backup));
            // The 10,000-character message is cut short, leaving the new log at 6000 to 6100
            // characters.
            Assert.InRange(File.ReadAllText(log).Length, 6000, 6100);
        }
        finally { AppLogger.DirectoryOverride = shared; }
    }
}
