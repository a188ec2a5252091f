/*
 * ExportAsync runs the synchronous writer on a thread-pool thread. The writer keeps the current
 * page, its graphics and a running y position in locals that two local functions share. NewPage
 * opens a page and resets y. Need calls NewPage when the next block will not fit, so each drawing
 * step asks Need for its height first and then adds that height to y. Cancellation is checked once
 * per category group.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RigCheck;

/// <summary>IncludeSerialNumbers keeps the rows that identify a drive or board by serial number.</summary>
public sealed record ExportOptions(bool IncludeSerialNumbers, string Title);

/// <summary>
/// Writes the hardware report PDF: A4, the title, then the rows grouped by category, each with its
/// severity, starting new pages as the rows need.
/// </summary>
public static class ReportExporter
{
    /// <summary>
    /// The spec list is copied inside the task, so it is enumerated on the worker thread. A token
    /// cancelled before the task starts stops it from running.
    /// </summary>
    public static Task ExportAsync(IEnumerable<SpecItem> specs, string path, ExportOptions options, CancellationToken ct = default) =>
        Task.Run(() => Write(specs.ToList(), path, options, ct), ct);

    private static void Write(IReadOnlyList<SpecItem> specs, string path, ExportOptions options, CancellationToken ct)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = options.Title;
        doc.Info.Creator = AppIdentity.Name;
        var title = new XFont("Segoe UI", 18, XFontStyleEx.Bold);
        var heading = new XFont("Segoe UI", 12, XFontStyleEx.Bold);
        var body = new XFont("Segoe UI", 9, XFontStyleEx.Regular);
        var grey = new XSolidBrush(XColor.FromArgb(100, 116, 139));
        const double Left = 48, Top = 48, Bottom = 60;
        PdfPage page = null!;
        XGraphics gfx = null!;
        double y = 0, width = 0;

        void NewPage()
        {
            // This is null on the first call. Later calls close the previous page's graphics
            // before the next page opens.
            gfx?.Dispose();
            page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            gfx = XGraphics.FromPdfPage(page);
            // The usable width between the side margins, about 595 − 96 ≈ 499 points on A4.
            width = page.Width.Point - 2 * Left;
            y = Top;
        }

        // Starts a new page when the next lines would run into the bottom margin.
        void Need(double height) { if (y + height > page.Height.Point - Bottom) NewPage(); }

        // Need reads page, so a first page must exist before any drawing.
        NewPage();
        gfx.DrawString(options.Title, title, XBrushes.Black, Left, y); y += 18;
        gfx.DrawString($"{AppIdentity.Name} · {DateTimeOffset.Now.LocalDateTime:g}", body, grey, Left, y); y += 24;

        // Serial rows are dropped unless the options ask for them.
        var rows = specs.Where(spec => options.IncludeSerialNumbers || !spec.Name.EndsWith(" Serial", StringComparison.OrdinalIgnoreCase));
        foreach (var group in rows.GroupBy(spec => spec.Category))
        {
            ct.ThrowIfCancellationRequested();
            // Asks for 40 points so a heading is not stranded at the bottom of a page with no room
            // for a row beneath it.
            Need(40);
            gfx.DrawString(group.Key, heading, XBrushes.Black, Left, y); y += 16;
            foreach (var spec in group)
            {
                // DefaultIfEmpty keeps one blank line, so a row with an empty value still takes
                // its 12 points.
                var valueLines = ProCertificate.Wrap(spec.Value, 55).DefaultIfEmpty(string.Empty).ToList();
                // The name column is about 156 points wide: some 30 characters at this size.
                var nameLines = ProCertificate.Wrap(spec.Name, 30).DefaultIfEmpty(string.Empty).ToList();
                // Example: a value that wraps to 3 lines beside a 1-line name takes 36 points, and
                // the step after drawing adds a 4-point gap.
                var height = 12 * Math.Max(valueLines.Count, nameLines.Count);
                Need(height + 4);
                var colour = spec.Severity switch
                {
                    SpecSeverity.Error => XColor.FromArgb(220, 38, 38),
                    SpecSeverity.Warning => XColor.FromArgb(217, 119, 6),
                    _ => XColor.FromArgb(22, 163, 74),
                };
                // The dot starts 7 points above y so it sits level with the text drawn at y.
                gfx.DrawEllipse(new XSolidBrush(colour), Left + 2, y - 7, 7, 7);
                gfx.DrawString(spec.Severity.ToString(), body, grey, Left + width - 60, y);
                for (var i = 0; i < nameLines.Count; i++) gfx.DrawString(nameLines[i], body, XBrushes.Black, Left + 14, y + 12 * i);
                for (var i = 0; i < valueLines.Count; i++) gfx.DrawString(valueLines[i], body, grey, Left + 170, y + 12 * i);
                y += height + 4;
            }
            y += 8;
        }
        // The last page's graphics are closed before the document is saved.
        gfx.Dispose();
        doc.Save(path);
    }
}
