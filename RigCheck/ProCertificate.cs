/*
 * Renders a one-page A4 PDF service certificate from a technician suite result and shop branding.
 * Drawing runs top to bottom, moving a y coordinate in points: the branding block, title and job
 * details, a verdict badge with the score, one row per test with its wrapped summary, evidence
 * counts and optional notes. The signature lines and footer sit at fixed offsets from the page
 * bottom. Wrap and Truncate fit free text into the layout.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RigCheck;

public static class ProCertificate
{
    public static void Write(string path, TechnicianSuiteResult r, ShopBranding shop)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = "Service certificate - Job " + r.Job.JobNumber;
        doc.Info.Creator = AppIdentity.Name;
        var page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        using var gfx = XGraphics.FromPdfPage(page);
        var title = new XFont("Segoe UI", 22, XFontStyleEx.Bold);
        var sub = new XFont("Segoe UI", 12, XFontStyleEx.Bold);
        var body = new XFont("Segoe UI", 10, XFontStyleEx.Regular);
        var small = new XFont("Segoe UI", 8, XFontStyleEx.Regular);
        var black = XBrushes.Black;
        var grey = new XSolidBrush(XColor.FromArgb(100, 116, 139));
        // The margins are 48 pt on each side, so on A4 (about 595 pt wide) the usable width is
        // roughly 499 pt.
        double left = 48, width = page.Width.Point - 96, y = 48;

        // Shop block (logo right, name left).
        if (shop.LogoPath != null && File.Exists(shop.LogoPath))
        {
            // A logo that can't be read or drawn is logged and skipped, so the certificate is
            // still produced without it.
            try
            {
                using var logo = XImage.FromFile(shop.LogoPath);
                // Scales the logo to a 56 pt height, keeping aspect ratio but capping width at
                // 180 pt, and the height shrinks with a capped width; Max(1, ...) guards a zero
                // pixel size. A 400×100 logo gives 224 by 56, capped to 180 by 45.
                double maxHeight = 56, logoWidth = Math.Min(180.0, logo.PixelWidth * maxHeight / Math.Max(1, logo.PixelHeight));
                double logoHeight = Math.Min(maxHeight, logoWidth * logo.PixelHeight / Math.Max(1, logo.PixelWidth));
                // The logo is right-aligned against the right margin.
                gfx.DrawImage(logo, left + width - logoWidth, y, logoWidth, logoHeight);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or NotSupportedException)
            {
                AppLogger.Error("Certificate logo", ex);
            }
        }
        if (shop.HasName) gfx.DrawString(Truncate(shop.Name, 48), sub, black, left, y + 14);
        if (!string.IsNullOrWhiteSpace(shop.Contact)) gfx.DrawString(Truncate(shop.Contact, 70), body, grey, left, y + 30);
        // A fixed 84 pt is reserved for the shop block whether or not a logo, name or contact was
        // drawn.
        y += 84;

        gfx.DrawString("PC Service Certificate", title, black, left, y); y += 30;
        gfx.DrawString($"Job {r.Job.JobNumber}   ·   {r.CompletedAt.LocalDateTime:d MMMM yyyy}", body, grey, left, y); y += 16;
        if (!string.IsNullOrWhiteSpace(r.Job.CustomerReference))
        { gfx.DrawString("Customer: " + r.Job.CustomerReference, body, black, left, y); y += 16; }
        if (!string.IsNullOrWhiteSpace(r.Job.TechnicianName))
        { gfx.DrawString("Technician: " + r.Job.TechnicianName, body, black, left, y); y += 16; }
        y += 10;

        // Both checks are ordinal and case-sensitive. A verdict starting with FAIL wins even if it
        // also contains WARNING.
        var (badgeColor, badgeText) = r.Verdict switch
        {
            var v when v.StartsWith("FAIL", StringComparison.Ordinal) => (XColor.FromArgb(254, 226, 226), "FAIL - action required"),
            var v when v.Contains("WARNING", StringComparison.Ordinal) => (XColor.FromArgb(254, 243, 199), "PASS with warnings"),
            _ => (XColor.FromArgb(220, 252, 231), "PASS"),
        };
        gfx.DrawRoundedRectangle(new XSolidBrush(badgeColor), left, y, width, 46, 10, 10);
        gfx.DrawString(badgeText, new XFont("Segoe UI", 18, XFontStyleEx.Bold), black, left + 14, y + 30);
        // The score sits 150 pt in from the right edge, on about the same baseline as the badge
        // text.
        gfx.DrawString($"Health score {r.OverallScore}/100", sub, black, left + width - 150, y + 29);
        y += 66;

        // Test results.
        gfx.DrawString("Tests carried out", sub, black, left, y); y += 18;
        foreach (var t in r.Tests)
        {
            // Any status other than the three listed gets the amber colour.
            var color = t.Status switch
            {
                ProTestStatus.Passed => XColor.FromArgb(22, 163, 74),
                ProTestStatus.Failed => XColor.FromArgb(220, 38, 38),
                ProTestStatus.NotRun => XColor.FromArgb(148, 163, 184),
                _ => XColor.FromArgb(217, 119, 6),
            };
            // The 9 pt dot starts 8 pt above the baseline, so it lines up with the test name.
            gfx.DrawEllipse(new XSolidBrush(color), left + 2, y - 8, 9, 9);
            gfx.DrawString(t.Name, body, black, left + 18, y);
            gfx.DrawString(ProTestStatusText.Label(t.Status), body, grey, left + width - 70, y);
            y += 14;
            // Summaries wrap at 105 characters in the 8 pt font, with an 11 pt step per line.
            foreach (var line in Wrap(t.Summary, 105))
            {
                gfx.DrawString(line, small, grey, left + 18, y); y += 11;
            }
            y += 5;
        }

        // Evidence.
        var seriousCrashCount = ProTechnicianService.SeriousCrashes(r).Count;
        // The crash window is shown in whole days, with any fractional day dropped.
        gfx.DrawString($"Windows crash and hardware-error records checked (last {(int)ProAnalysisEngine.CrashWindow.TotalDays} days): {seriousCrashCount} serious.", body, black, left, y);
        y += 16;
        // This counts audit items at Attention level or above, using the enum's ordering.
        gfx.DrawString($"Windows audit items needing attention: {r.Audit.Count(a => a.Level >= DiagnosticLevel.Attention)}.", body, black, left, y);
        y += 16;
        if (!string.IsNullOrWhiteSpace(r.Job.Notes))
        {
            y += 6;
            gfx.DrawString("Notes", sub, black, left, y); y += 15;
            // Only the first six wrapped note lines are printed.
            foreach (var line in Wrap(r.Job.Notes, 100).Take(6))
            { gfx.DrawString(line, body, black, left, y); y += 13; }
        }

        // Signature lines.
        double sigY = page.Height.Point - 110;
        // The signature area is anchored 110 pt above the page bottom, independent of where the
        // content ended.
        gfx.DrawLine(new XPen(XColors.Gray, 0.7), left, sigY, left + 220, sigY);
        gfx.DrawString("Technician signature", small, grey, left, sigY + 12);
        gfx.DrawLine(new XPen(XColors.Gray, 0.7), left + width - 160, sigY, left + width, sigY);
        gfx.DrawString("Date", small, grey, left + width - 160, sigY + 12);
        gfx.DrawString("Results show the PC's condition when tested; they cannot rule out faults that appear later.", small, grey, left, page.Height.Point - 60);
        gfx.DrawString("Tested with RigCheck Pro by Zalbefen Studios", small, grey, left, page.Height.Point - 48);

        doc.Save(path);
    }

    /// <summary>
    /// Word wrap for certificate text. Breaks preserve every character.
    /// </summary>
    internal static IEnumerable<string> Wrap(string text, int max)
    {
        // CRLF is normalised to LF and each paragraph is wrapped on its own. A null text yields no
        // lines, and an empty paragraph yields nothing, so blank lines are dropped.
        foreach (var para in (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            string line = string.Empty;
            // Runs of spaces and tabs collapse, because empty entries are removed.
            foreach (var word in para.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            {
                var w = word;
                // Overlong tokens are hard-split.
                while (w.Length > max)
                {
                    if (line.Length > 0) { yield return line; line = string.Empty; }
                    yield return w[..max];
                    w = w[max..];
                }
                // The +1 counts the joining space. With max 10, "hello" plus "world" needs 11, so
                // "hello" is emitted and "world" starts the next line. The line.Length check lets
                // a word of exactly max length start an empty line.
                if (line.Length + w.Length + 1 > max && line.Length > 0)
                {
                    yield return line;
                    line = w;
                }
                else
                {
                    line = line.Length == 0 ? w : line + " " + w;
                }
            }
            // This flushes the last partial line of the paragraph.
            if (line.Length > 0) yield return line;
        }
    }

    /// <summary>
    /// The result is at most max characters: with max 48, a 50-character name keeps 47 characters,
    /// trims trailing spaces and gets an ellipsis.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..(max - 1)].TrimEnd() + "…";
}
