/*
 * Checks ProCrashAnalyzer. ToCrashRecord turns one event's provider, id, level and time into a
 * CrashRecord, or null for events it does not track. It takes the bugcheck code, app name and
 * description as delegates. Classify picks the CrashKind. MergeShutdownBugchecks folds a
 * Kernel-Power 41 into the WER bugcheck written minutes after it. AnalyzeAsync logs logs it cannot
 * read and skips them.
 */
using Xunit;

namespace RigCheck.Tests;

public sealed class CrashAnalyzerTests
{
    [Fact]
    public void ABugcheckTraceBesideItsBlueScreenIsMergedAwayAndAppCrashesNameTheApp()
    {
        var t = new DateTime(2025, 6, 1, 12, 0, 0, DateTimeKind.Local);
        // Every event here is read at level 2. The code and app values are handed over as lambdas
        // that return the arguments.
        CrashRecord? Read(string provider, int id, DateTime at, long code = 0, string? app = null) =>
            ProCrashAnalyzer.ToCrashRecord(provider, id, 2, at, () => code, () => app, () => "Description");

        CrashRecord?[] read =
        [
            Read("Microsoft-Windows-Kernel-Power", 41, t, code: 0x9F),
            Read("Microsoft-Windows-WER-SystemErrorReporting", 1001, t.AddMinutes(3)),
            Read("Microsoft-Windows-Kernel-Power", 41, t.AddHours(-2), code: 0x9F),
            Read("Microsoft-Windows-Kernel-Power", 41, t.AddHours(-5)),
            Read("Application Error", 1000, t, app: "game.exe"),
            Read("Application Hang", 1002, t),
            Read("Service Control Manager", 7034, t),
        ];
        var merged = ProCrashAnalyzer.MergeShutdownBugchecks(read.OfType<CrashRecord>().ToList()).ToList();

        // The Service Control Manager 7034 event is not a tracked kind, so it reads as null and is
        // filtered out by OfType.
        Assert.Null(read[^1]);
        Assert.Equal(
        [
            (CrashKind.BugCheck, "1001", "Microsoft-Windows-WER-SystemErrorReporting"),
            (CrashKind.BugCheck, "41", "Microsoft-Windows-Kernel-Power"),
            (CrashKind.UnexpectedShutdown, "41", "Microsoft-Windows-Kernel-Power"),
            (CrashKind.AppCrash, "1000", "game.exe"),
            (CrashKind.AppHang, "1002", "Application Hang"),
        ], merged.Select(r => (r.Kind, r.EventId, r.Source)));
        // A 41 turned into a bugcheck gets the blue-screen summary.
        Assert.Equal("Blue-screen crash (bugcheck)", merged[1].Summary);
    }

    [Theory]
    [InlineData("Microsoft-Windows-Kernel-Power", 41, 1, CrashKind.UnexpectedShutdown)]
    [InlineData("Microsoft-Windows-Kernel-Power", 42, 1, null)]
    [InlineData("Microsoft-Windows-WER-SystemErrorReporting", 1001, 2, CrashKind.BugCheck)]
    [InlineData("Microsoft-Windows-WHEA-Logger", 18, 2, CrashKind.HardwareError)]
    [InlineData("Microsoft-Windows-WHEA-Logger", 19, 3, CrashKind.CorrectedHardwareError)]
    [InlineData("Display", 4101, 3, CrashKind.DisplayDriverReset)]
    [InlineData("Application Error", 1000, 2, CrashKind.AppCrash)]
    [InlineData("Application Hang", 1002, 2, CrashKind.AppHang)]
    [InlineData("Application Hang", 1001, 2, null)]
    public void EachProviderAndEventIdHasItsKind(string provider, int id, int level, CrashKind? kind)
    {
        // The level is cast to byte to match Classify's parameter. A known provider with an
        // untracked id, such as Kernel-Power 42 or Application Hang 1001, gives null.
        Assert.Equal(kind, ProCrashAnalyzer.Classify(provider, id, (byte)level));
    }

    [Fact]
    public async Task LogsThatCannotBeReadAreLoggedAndSkipped()
    {
        // The test expects no records and an entry naming "Read Application log" in the log file
        // under the logger folder.
        Assert.Empty(await new ProCrashAnalyzer().AnalyzeAsync());
        Assert.Contains("Read Application log", File.ReadAllText(Path.Combine(AppLogger.DirectoryOverride!, "rigcheck-pro.log")));
    }
}
