/*
 * Tests the technician side. ExportBundleAsync writes a folder of result files and two PDFs;
 * VerdictFor combines tests, audit items and recent crashes into a verdict; ReportExporter builds
 * the hardware PDF; ProCertificate writes the certificate and wraps text; SafeName makes the job
 * folder name. PDFs are checked with the PdfSharp reader: Pages counts pages and TextShows counts
 * text-drawing operators.
 */
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Xunit;

namespace RigCheck.Tests;

public sealed class TechnicianReportTests
{
    /// <summary>
    /// Sets a font resolver only when none is set yet, so an existing one is left in place.
    /// </summary>
    public TechnicianReportTests() => GlobalFontSettings.FontResolver ??= new AppFontResolver();

    [Fact]
    public async Task TheBundleHoldsTheResultReportsAndBothPdfs()
    {
        var now = DateTimeOffset.Now;
        ProTestResult[] tests = [Make.Test("Memory Test", ProTestStatus.Passed)];
        AuditItem[] audit = [new("Startup apps", "Review", DiagnosticLevel.Attention, "12 app(s) start.", "Disable some.")];
        // A bug check two days ago and an app crash yesterday, both within the 30-day window.
        CrashRecord[] crashes = [Make.Crash(CrashKind.BugCheck, now.AddDays(-2)), Make.Crash(CrashKind.AppCrash, now.AddDays(-1), "game.exe")];
        // The passed test and Attention audit item give "PASS WITH WARNINGS". The bug check two
        // days ago does not make it a fail.
        var verdict = ProTechnicianService.VerdictFor(tests, audit, [], crashes, now);
        // The job number holds a slash and the customer name holds angle brackets, to check the
        // folder name and the HTML escaping.
        var result = new TechnicianSuiteResult(new("J/42", "Mrs <Smith>", "Sam", "Replaced the thermal paste.", now), verdict, 72,
            tests, audit, crashes, [], [new("CPU all cores", 2000, "MB/s SHA-256", null, null, "", now)], now);
        var root = Make.TempDir();

        var folder = await new ProTechnicianService().ExportBundleAsync(result, [new SpecItem("CPU", "Name", "Ryzen 7")],
            CancellationToken.None, new ShopBranding("Fix & Co", "01234 567890"), root);

        Assert.Equal(root, Path.GetDirectoryName(folder));
        // The folder sits directly under the given root, and the slash in "J/42" becomes a hyphen
        // in its name.
        Assert.EndsWith("-J-42", folder);
        // Exactly these five files, compared after sorting by name.
        Assert.Equal(["hardware-report.pdf", "service-certificate.pdf", "technician-report.html", "technician-result.json", "technician-summary.txt"],
            Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.Contains("\"verdict\": \"PASS WITH WARNINGS\"", File.ReadAllText(Path.Combine(folder, "technician-result.json")));
        var html = File.ReadAllText(Path.Combine(folder, "technician-report.html"));
        // The ampersand in the shop name and the angle brackets in the customer name are escaped
        // in the HTML.
        Assert.Contains("Fix &amp; Co", html);
        Assert.Contains("Mrs &lt;Smith&gt;", html);
        // Only the bug check is counted; the app crash is not a system crash.
        Assert.Contains("SYSTEM CRASHES AND HARDWARE ERRORS (last 30 days): 1", File.ReadAllText(Path.Combine(folder, "technician-summary.txt")));
        Assert.Equal(1, Pages(Path.Combine(folder, "service-certificate.pdf")));
        Assert.Equal(1, Pages(Path.Combine(folder, "hardware-report.pdf")));
    }

    /// <summary>
    /// Traced rows: a failed test, an ActionRequired audit item or a hardware error one day ago
    /// fails. The same hardware error 40 days ago, outside the 30-day window, passes. A cancelled
    /// test, an Attention audit item or a display driver reset gives warnings. One unexpected
    /// shutdown still passes, while two give warnings.
    /// </summary>
    [Theory]
    [InlineData(ProTestStatus.Passed, DiagnosticLevel.Healthy, null, 0, 0, "PASS")]
    [InlineData(ProTestStatus.Failed, DiagnosticLevel.Attention, null, 0, 0, "FAIL / ACTION REQUIRED")]
    [InlineData(ProTestStatus.Passed, DiagnosticLevel.ActionRequired, null, 0, 0, "FAIL / ACTION REQUIRED")]
    [InlineData(ProTestStatus.Passed, DiagnosticLevel.Healthy, CrashKind.HardwareError, 1, 1, "FAIL / ACTION REQUIRED")]
    [InlineData(ProTestStatus.Passed, DiagnosticLevel.Healthy, CrashKind.HardwareError, 1, 40, "PASS")]
    [InlineData(ProTestStatus.Cancelled, DiagnosticLevel.Healthy, null, 0, 0, "PASS WITH WARNINGS")]
    [InlineData(ProTestStatus.Passed, DiagnosticLevel.Attention, null, 0, 0, "PASS WITH WARNINGS")]
    [InlineData(ProTestStatus.Passed, DiagnosticLevel.Healthy, CrashKind.DisplayDriverReset, 1, 1, "PASS WITH WARNINGS")]
    [InlineData(ProTestStatus.Passed, DiagnosticLevel.Healthy, CrashKind.UnexpectedShutdown, 1, 1, "PASS")]
    [InlineData(ProTestStatus.Passed, DiagnosticLevel.Healthy, CrashKind.UnexpectedShutdown, 2, 1, "PASS WITH WARNINGS")]
    public void TheVerdictTakesTheWorstOfTestsAuditAndRecentCrashes(ProTestStatus status, DiagnosticLevel audit, CrashKind? kind, int crashes, int daysAgo, string verdict)
    {
        var now = DateTimeOffset.Now;
        // kind is only read inside the lambda. Rows with a null kind have zero crashes, so the
        // lazy Select never runs it.
        var records = Enumerable.Range(0, crashes).Select(_ => Make.Crash(kind!.Value, now.AddDays(-daysAgo)));

        Assert.Equal(verdict, ProTechnicianService.VerdictFor([Make.Test("Stress", status)], [new("Area", "", audit, "", "")], [], records, now));
    }

    [Fact]
    public async Task TheHardwareReportLeavesSerialNumbersOutUnlessAskedAndStartsPagesAsNeeded()
    {
        var dir = Make.TempDir();
        SpecItem[] specs = [new("Storage", "Disk 0", "Samsung 980 1 TB"), new("Storage", "Disk 0 Serial", "S123XYZ")];
        // Writes the given rows to a PDF in the temporary folder and returns its path; "serials"
        // decides whether serial rows are included.
        async Task<string> Export(string name, bool serials, IEnumerable<SpecItem> rows)
        {
            await ReportExporter.ExportAsync(rows, Path.Combine(dir, name), new ExportOptions(serials, "Report"));
            return Path.Combine(dir, name);
        }

        var without = TextShows(await Export("without.pdf", false, specs));
        var with = TextShows(await Export("with.pdf", true, specs));
        // 120 driver rows, enough to need several pages.
        var many = await Export("many.pdf", false, Enumerable.Range(0, 120).Select(i => new SpecItem("Drivers", $"Driver {i}", "Version 1.0")));
        // A single row whose name is too long for one line.
        var longName = TextShows(await Export("long.pdf", false, [new("CPU", "The CPU reached a very high temperature", "Yes")]));

        // A row draws its severity and one line per wrapped name and value.
        Assert.Equal(3, with - without);
        // The long name wraps onto two lines, adding one text operator to the single-row count.
        Assert.Equal(without + 1, longName);
        Assert.True(Pages(many) >= 3);
    }

    [Fact]
    public void ABrokenLogoIsSkippedAndTheCertificateStillSaves()
    {
        var dir = Make.TempDir();
        var logo = Path.Combine(dir, "logo.png");
        // A text file posing as the logo; Write must skip it and still produce a one-page
        // certificate.
        File.WriteAllText(logo, "not an image");
        var now = DateTimeOffset.Now;
        // A result with empty job details and no tests, audit items, crashes or benchmarks.
        var result = new TechnicianSuiteResult(new("J1", "", "", "", now), "FAIL / ACTION REQUIRED", 30, [], [], [], [], [], now);

        ProCertificate.Write(Path.Combine(dir, "c.pdf"), result, new ShopBranding("Shop", "", logo));

        Assert.Equal(1, Pages(Path.Combine(dir, "c.pdf")));
    }

    [Theory]
    [InlineData("hello world", 10, "hello|world")]
    [InlineData("hello wor", 10, "hello wor")]
    [InlineData("abcdefghijkl", 5, "abcde|fghij|kl")]
    [InlineData("one\r\ntwo", 10, "one|two")]
    public void WrapBreaksAtTheWidthAndSplitsOverlongWords(string text, int max, string lines)
    {
        // "hello world" breaks at the space, while "hello wor", at 9 characters, fits in 10. A
        // word longer than the width is cut into chunks of 5, and CRLF always starts a new line.
        Assert.Equal(lines.Split('|'), ProCertificate.Wrap(text, max));
    }

    [Theory]
    [InlineData(" .. ", "job")]
    [InlineData("12345678901234567890123456789012345678901234567890123456789 xyz", "12345678901234567890123456789012345678901234567890123456789")]
    public void TheJobFolderNameIsSafeAndShort(string job, string name)
    {
        Assert.Equal(name, ProTechnicianService.SafeName(job));
    }

    static int Pages(string path)
    {
        // Import mode is enough to read the page count.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return doc.PageCount;
    }

    static int TextShows(string path)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
        // Counts every Tj and TJ operator on all pages, so one count stands for one drawn piece of
        // text.
        return doc.Pages.Cast<PdfPage>().Sum(page => ContentReader.ReadContent(page).OfType<COperator>()
            .Count(op => op.OpCode.OpCodeName is OpCodeName.Tj or OpCodeName.TJ));
    }
}
