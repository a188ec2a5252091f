using Xunit;

namespace RigCheck.Tests;

public sealed class WindowsAuditTests
{
    /// <summary>
    /// Codes 0 and 45 give no problem. Any code without its own wording still gives a finding,
    /// named after the number.
    /// </summary>
    [Theory]
    [InlineData(0, null)]
    [InlineData(45, null)]
    [InlineData(22, "Disabled")]
    [InlineData(28, "No driver installed")]
    [InlineData(18, "Driver needs reinstalling")]
    [InlineData(10, "Device cannot start")]
    [InlineData(43, "Device reported a failure")]
    [InlineData(52, "Driver could not load")]
    [InlineData(99, "Problem code 99")]
    public void DeviceManagerCodesBecomeProblems(int code, string? finding)
    {
        Assert.Equal(finding, ProWindowsAuditService.DeviceProblem(code)?.Finding);
    }

    /// <summary>
    /// Health is the full-charge capacity as a share of the design capacity, capped at 100: 40000
    /// of 50000 gives 80. A zero design capacity or a missing full-charge capacity gives null.
    /// </summary>
    [Theory]
    [InlineData(50000.0, 40000.0, 80.0)]
    [InlineData(50000.0, 60000.0, 100.0)]
    [InlineData(0.0, 40000.0, null)]
    [InlineData(50000.0, null, null)]
    public void BatteryHealthIsTheShareOfTheDesignCapacityLeft(double? design, double? full, double? health)
    {
        Assert.Equal(health, ProWindowsAuditService.BatteryHealthPercent(design, full));
    }

    [Theory]
    [InlineData(0x02, false)]
    [InlineData(0x03, true)]
    public void AnOddFirstByteMarksAStartupAppDisabled(byte first, bool disabled)
    {
        Assert.Equal(disabled, ProWindowsAuditService.IsDisabledFlag(first));
    }
}
