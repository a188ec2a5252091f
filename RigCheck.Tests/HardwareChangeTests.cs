/*
 * Tests the hardware change detector. Rows from two scans are first reduced with Fingerprint, and
 * Compare then turns the difference between the two fingerprints into changes. The second test
 * pins which rows count as identifying, how rows that differ only in letter case collapse, and the
 * order of the result.
 */
using Xunit;

namespace RigCheck.Tests;

public sealed class HardwareChangeTests
{
    [Fact]
    public void AMemoryUpgradeShowsAsRemovedAndAddedWhileAUsbDriveAndSerialsDoNot()
    {
        SpecItem[] before =
        [
            new("CPU", "Name", "Ryzen 7 5800X"),
            new("Memory", "Installed RAM", "16 GB"),
            new("Storage", "Disk 0", "Samsung 980 1 TB"),
            new("Storage", "Disk 0 Serial", "S123"),
        ];
        SpecItem[] after =
        [
            new("CPU", "Name", "Ryzen 7 5800X"),
            new("Memory", "Installed RAM", "32 GB"),
            new("Storage", "Disk 0", "Samsung 980 1 TB"),
            new("Storage", "Disk 0 Serial", "S999"),
            new("Storage", "Disk 1", "SanDisk 64 GB"),
            new("Storage", "Disk 1 Connection", "USB"),
        ];

        // Both scans pass through Fingerprint before Compare, so the serial rows and the USB disk
        // never reach the comparison. That leaves the Installed RAM row, 16 GB before and 32 GB
        // after, as the only difference.
        var changes = ProHardwareChangeDetector.Compare(ProHardwareChangeDetector.Fingerprint(before), ProHardwareChangeDetector.Fingerprint(after));

        // A changed value shows up as two changes: the new row as added, listed first, and the old
        // row as removed. Advice is taken from the first actual change for both expected entries,
        // so the test also requires both changes to carry the same advice.
        Assert.Equal(
        [
            new HardwareChange("Memory added or changed", "Not found before", "Installed RAM — 32 GB", changes[0].Advice),
            new HardwareChange("Memory removed or changed", "Installed RAM — 16 GB", "Not found now", changes[0].Advice),
        ], changes);
    }

    [Fact]
    public void TheFingerprintKeepsOnlyIdentifyingRowsOnceInAStableOrder()
    {
        SpecItem[] specs =
        [
            new("Storage", "Disk 0", "WD 2 TB"),
            new("Storage", "Disk 0 Connection", "SATA"),
            new("Storage", "Storage", "2 disks"),
            new("Storage", "Provider warning", "Not supported"),
            new("Graphics", "Adapter 2", "Intel UHD"),
            new("Graphics", "Adapter RAM", "1 GB"),
            new("Motherboard", "Manufacturer", ""),
            new("Memory", "Installed Modules", "2"),
            new("cpu", "Name", "Ryzen"),
            new("CPU", "Name", "RYZEN"),
        ];

        // The two CPU name rows differ only in case and give a single "CPU|Ryzen". The connection,
        // summary, provider warning, adapter RAM and empty manufacturer rows are dropped. CPU and
        // Graphics keep only the value, while Memory and Storage keep the label as well. The
        // entries come out in alphabetical order, not input order.
        Assert.Equal(["CPU|Ryzen", "Graphics|Intel UHD", "Memory|Installed Modules|2", "Storage|Disk 0|WD 2 TB"], ProHardwareChangeDetector.Fingerprint(specs));
    }
}
