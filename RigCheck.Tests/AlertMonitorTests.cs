/*
 * Checks ProAlertMonitor's repeat and hold-back rules. Evaluate takes a live snapshot, a time and
 * an optional free-space figure, and returns the alerts to raise. EvaluateCrashes takes crash
 * records, the start of a window and the current time. Each test sends its calls in time order to
 * one monitor, because the monitor carries state between calls: the run of out-of-range readings
 * so far and when each alert was last raised.
 */
using Xunit;

namespace RigCheck.Tests;

public sealed class AlertMonitorTests
{
    /// <summary>
    /// A fixed clock, so every time in these tests is a known offset from it and no result depends
    /// on when the suite runs.
    /// </summary>
    static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a snapshot with one keyed reading, an empty second list and, when given, the sensor
    /// rows that the drive and fan alerts read.
    /// </summary>
    static LiveSensorSnapshot Reading(string key, double value, IReadOnlyList<SensorValue>? sensors = null) => new([new(key, value)], [], sensors);

    [Fact]
    public void AHotCpuIsRaisedOnTheThirdReadingThenHeldBackForHalfAnHour()
    {
        var monitor = new ProAlertMonitor();

        Assert.Empty(monitor.Evaluate(Reading("cpu-temperature", 100), Now));
        Assert.Empty(monitor.Evaluate(Reading("cpu-temperature", 100), Now.AddSeconds(1)));
        // The third reading in a row at 100 is the first one that raises cpu-hot.
        Assert.Equal("cpu-hot", Assert.Single(monitor.Evaluate(Reading("cpu-temperature", 100), Now.AddSeconds(2))).Key);
        // The reading is still hot, but 29 minutes after the alert it stays silent, while 31
        // minutes raises it again. The hold-back therefore ends between those two marks.
        Assert.Empty(monitor.Evaluate(Reading("cpu-temperature", 100), Now.AddMinutes(29)));
        Assert.Equal("cpu-hot", Assert.Single(monitor.Evaluate(Reading("cpu-temperature", 100), Now.AddMinutes(31))).Key);
    }

    [Theory]
    [InlineData("cpu-temperature", 100, 3, "cpu-hot")]
    [InlineData("gpu-temperature", 95, 2, "gpu-hot")]
    public void OneReadingBackInRangeStartsTheCountAgain(string key, double hot, int needed, string alert)
    {
        var monitor = new ProAlertMonitor();
        var t = Now;
        // The assignment inside the argument moves t one second forward on each call, so every
        // reading is later than the one before.
        IReadOnlyList<ProAlert> Check(double value) => monitor.Evaluate(Reading(key, value), t = t.AddSeconds(1));

        for (var i = 1; i < needed; i++) Assert.Empty(Check(hot));
        // One reading just below the hot value breaks the run. The loop after it must then reach
        // the full count again before the alert appears.
        Assert.Empty(Check(hot - 1));
        for (var i = 1; i < needed; i++) Assert.Empty(Check(hot));

        Assert.Equal(alert, Assert.Single(Check(hot)).Key);
    }

    [Fact]
    public void AFailingDriveAndLowSpaceAreRaisedAtOnceAndAStoppedFanAfterThreeReadings()
    {
        var monitor = new ProAlertMonitor();
        SensorValue[] sensors =
        [
            Make.Sensor("Drive", "Samsung 980", "Remaining Life", "Level", 5),
            Make.Sensor("Motherboard", "Board", "CPU Fan", "Fan", 0),
        ];
        var snapshot = Reading("cpu-temperature", 85, sensors);

        // The third argument is the free-space figure. With it, drive wear and low space are
        // raised on the first reading, in this order, and the drive alert's key carries the
        // drive's name. The stopped fan is not raised yet.
        Assert.Equal(["drive-health:Samsung 980", "low-space"], monitor.Evaluate(snapshot, Now, 5).Select(a => a.Key));
        // One second later neither alert repeats, with the drive unchanged and free space at 5.1.
        Assert.Empty(monitor.Evaluate(snapshot, Now.AddSeconds(1), 5.1));
        // Without a free-space argument, only the third reading of a 0 fan speed raises
        // fan-stopped.
        Assert.Equal("fan-stopped", Assert.Single(monitor.Evaluate(snapshot, Now.AddSeconds(2))).Key);
    }

    [Fact]
    public void CrashesGiveOneAlertAnHourNamedAfterTheNewest()
    {
        var monitor = new ProAlertMonitor();
        var since = Now.AddHours(-1);

        // An app crash inside the window and a bugcheck from before the window give no alert.
        Assert.Empty(monitor.EvaluateCrashes([Make.Crash(CrashKind.AppCrash, Now), Make.Crash(CrashKind.BugCheck, Now.AddHours(-2))], since, Now));
        // Two serious records in the window give a single alert. Its title follows the newest
        // record, the hardware error at five minutes ago.
        var alert = Assert.Single(monitor.EvaluateCrashes([Make.Crash(CrashKind.BugCheck, Now.AddMinutes(-10)), Make.Crash(CrashKind.HardwareError, Now.AddMinutes(-5))], since, Now));
        Assert.Equal("Windows logged a hardware error", alert.Title);
        // The window now starts at Now, the time of the last alert. A bugcheck 20 minutes later is
        // held back, and one checked at 61 minutes is raised.
        Assert.Empty(monitor.EvaluateCrashes([Make.Crash(CrashKind.BugCheck, Now.AddMinutes(20))], Now, Now.AddMinutes(30)));
        Assert.Equal("Windows had a blue-screen crash", Assert.Single(monitor.EvaluateCrashes([Make.Crash(CrashKind.BugCheck, Now.AddMinutes(50))], Now, Now.AddMinutes(61))).Title);
    }
}
