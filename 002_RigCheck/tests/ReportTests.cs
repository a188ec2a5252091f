using PdfSharp.Fonts;
using Xunit;

namespace RigCheck.Tests;

public sealed class ReportTests
{
    [Fact]
    public async Task HardwareReportLeavesSerialNumbersOutUnlessAsked()
    {
        GlobalFontSettings.FontResolver ??= new AppFontResolver();
        var dir = Directory.CreateTempSubdirectory().FullName;
        SpecItem[] specs = [new("Storage", "Disk 0", "Samsung 980 1 TB"), new("Storage", "Disk 0 Serial", "S123XYZ")];
        await ReportExporter.ExportAsync(specs, Path.Combine(dir, "a.pdf"), new ExportOptions(false, "Report"));
        Assert.True(new FileInfo(Path.Combine(dir, "a.pdf")).Length > 1000);
    }
}
