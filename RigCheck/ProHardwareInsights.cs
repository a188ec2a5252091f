/*
 * Turns a flat list of sensor readings into per-drive health reports and a fans-and-power report,
 * and renders the latter as plain text. AnalyzeDrives groups drive sensors by hardware entry,
 * raises a severity from wear, spare-block and temperature readings, and appends the remaining
 * readings as display lines. AnalyzeFansAndPower checks voltage rails against the nominals from
 * NominalRail, checks for stopped fans against the CPU temperature passed in, and collects
 * power-draw readings. FormatFansAndPower prints what AnalyzeFansAndPower returns. Severity is
 * compared by the numeric order of DiagnosticLevel, so raising a level and sorting depend on that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RigCheck;

/// <summary>
/// Talks about the storage drive's health, the fans and the power rails – the things a hardware
/// check keeps coming back to. The drive report explains what its wear numbers mean and says when
/// the spare blocks or the temperature limit make it worth changing. The fan and power section picks
/// out the readings that point at failing parts.
/// </summary>
public static class ProHardwareInsights
{
    /// <summary>
    /// Any drive reading whose name contains one of these words, ignoring case, is left out of that
    /// drive's analysis and its listed readings.
    /// </summary>
    private static readonly string[] DriveNoise = { "Rate", "Activity", "Throughput", "Speed" };
    public static IReadOnlyList<DriveHealthReport> AnalyzeDrives(IReadOnlyList<SensorValue> sensors)
    {
        // A null list gives an empty result, not an exception.
        if (sensors is null) return Array.Empty<DriveHealthReport>();

        var reports = new List<DriveHealthReport>();
        // One drive can be reported under a couple of different hardware entries, and two drives of
        // the same model would share a name. Giving each a (#2), (#3) suffix lets its card below be
        // matched back to exactly these numbers.
        var groups = sensors.Where(s => s.Category == "Drive").GroupBy(s => s.HardwareId ?? s.Hardware, StringComparer.OrdinalIgnoreCase).ToList();
        // Only names shared by two or more groups get a number, counted from 1 in group order. For
        // example, two separate "Disk X" groups get 1 and 2, while a drive with a unique name has
        // no entry.
        var ordinals = groups.GroupBy(d => d.First().Hardware, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)
            .SelectMany(g => g.Select((d, i) => (d.Key, Ordinal: i + 1)))
            .ToDictionary(x => x.Key, x => x.Ordinal);
        foreach (var drive in groups)
        {
            var displayName = ordinals.TryGetValue(drive.Key, out var ordinal)
                ? $"{drive.First().Hardware} (#{ordinal})" : drive.First().Hardware;
            var values = drive.Where(s => !DriveNoise.Any(n => s.Name.Contains(n, StringComparison.OrdinalIgnoreCase))).ToList();
            DiagnosticLevel level = DiagnosticLevel.Healthy;
            var notes = new List<string>();
            // Flag only ever raises the level, so one ActionRequired note cannot be lowered by
            // later Attention notes, but every note is kept.
            void Flag(DiagnosticLevel noteLevel, string note) { if (noteLevel > level) level = noteLevel; notes.Add(note); }

            if (values.Count == 0) continue;
            // Returns the first reading whose name matches exactly, ignoring case, or null when
            // there is none.
            double? Find(string name) => values.FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

            var used = Find("Percentage Used");
            var remaining = Find("Remaining Life");
            var spare = Find("Available Spare");
            var threshold = Find("Available Spare Threshold");
            // Limit sensors are excluded so a drive's own threshold is not read as its current
            // heat. The lowest priority value wins, and the result is null when no temperature
            // remains.
            var temperature = values.Where(v => v.Type == "Temperature" && !SystemInfoService.IsTemperatureLimit("Drive", v.Name))
                             .OrderBy(v => SystemInfoService.DriveTemperaturePriority(v.Name))
                             .Select(v => (double?)v.Value).FirstOrDefault();
            var warning = values.FirstOrDefault(v => v.Type == "Temperature" && v.Name.Contains("Warning", StringComparison.OrdinalIgnoreCase))?.Value;
            // A reported warning limit is used only if it lies strictly between 40 and 120 °C. For
            // example, 70 gives a limit of 70, while 0 or 255 falls back to
            // ProAnalysisEngine.DriveHot.
            double limit = warning is > 40 and < 120 ? warning.Value : ProAnalysisEngine.DriveHot;

            // A null value makes both comparisons false. Both bands give only Attention; the
            // message differs once 100% is reached.
            if (used >= 100)
                Flag(DiagnosticLevel.Attention, $"The drive has reached its rated write life ({used:0}% used). Many drives keep working well beyond this, but keep backups current and plan a replacement.");
            else if (used >= 80)
                Flag(DiagnosticLevel.Attention, $"The drive has used {used:0}% of its rated write life.");

            // The pattern does not match null. For example, 8 gives ActionRequired, 25 gives
            // Attention and 31 adds nothing.
            if (remaining is <= 10)
                Flag(DiagnosticLevel.ActionRequired, $"Only {remaining:0}% of the drive's life remains. Back up now and plan a replacement.");
            else if (remaining is <= 30)
                Flag(DiagnosticLevel.Attention, $"{remaining:0}% of the drive's life remains.");

            // A threshold of 0 or none skips the check. For example, spare 5 with threshold 10
            // gives ActionRequired.
            if (spare is { } sp && threshold is { } th && th > 0 && sp < th)
                Flag(DiagnosticLevel.ActionRequired, $"Spare blocks are below the maker's safe limit ({sp:0}% left, limit {th:0}%). The drive may fail soon; back up now.");

            // The comparison is inclusive: at exactly the limit, the drive is flagged.
            if (temperature is { } t && t >= limit)
                Flag(DiagnosticLevel.Attention, $"The drive is at {t:0} °C, at or above its {limit:0} °C warning limit; it may slow down to protect itself.");

            // Everything else the drive reports: temperatures first, then levels, then the rest.
            var rest = values.OrderBy(v => v.Type == "Temperature" ? 0 : v.Type == "Level" ? 1 : 2)
                             .ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                             .Select(v => (SystemInfoService.IsTemperatureLimit("Drive", v.Name) && v.Type == "Temperature" ? v.Name + " (maker's limit): " : v.Name + ": ") + Format(v))
                             .Distinct().ToList();

            // Temperature does not count as wear data, so a drive reporting only heat still reads
            // as having no wear data.
            bool hasWearData = used != null || remaining != null || spare != null;
            var summary = level switch { DiagnosticLevel.Attention => "Worth watching", DiagnosticLevel.ActionRequired => "Replace soon", _ => hasWearData ? "Healthy" : "No wear data reported" };
            // This runs after the summary is chosen, so a quiet drive with no wear data reads "No
            // wear data reported" at Information level. A drive flagged only for heat keeps "Worth
            // watching".
            if (level == DiagnosticLevel.Healthy && !hasWearData) level = DiagnosticLevel.Information;

            // The flagged notes come before the full reading list, so a flagged value such as
            // Percentage Used also appears again among the readings.
            reports.Add(new DriveHealthReport(displayName, level, summary, notes.Concat(rest).ToList()));
        }

        // Most severe drives come first, then drives are ordered by display name, ignoring case.
        return reports.OrderByDescending(r => r.Level).ThenBy(r => r.Drive, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Reads the motherboard's rails and fans, and works out which point at trouble.</summary>
    public static FansAndPowerReport AnalyzeFansAndPower(IReadOnlyList<SensorValue> sensors, double cpuTemperature)
    {
        // A null list is treated as empty, so the report still has empty collections and no
        // findings.
        sensors ??= Array.Empty<SensorValue>();
        var findings = new List<ProFinding>();

        // Every fan reading is listed, including ones at 0 RPM. They are sorted by hardware name,
        // then sensor name, using the default string comparer.
        var fans = sensors.Where(s => s.Type == "Fan").OrderBy(s => s.Hardware).ThenBy(s => s.Name).ToList();

        // Each rail is compared with its own nominal value. A reading more than 25% off is taken as a
        // sensor this motherboard does not calibrate rather than as a fault.
        var rails = sensors.Where(s => s.Type == "Voltage" && s.Value > 0.5)
            .Select(s => new { s, nominal = NominalRail(s.Name) })
            .Where(x => x.nominal != null)
            .GroupBy(x => x.s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Select(x => new
            {
                x.s.Name,
                Nominal = x.nominal.Value,
                Volts = x.s.Value,
                Deviation = (x.s.Value - x.nominal.Value) / x.nominal.Value * 100,
            })
            .Select(x =>
            {
                double absoluteDeviation = Math.Abs(x.Deviation);
                // Bounds are strict. For example, on a 12 V rail, 12.6 V (exactly +5%) is Healthy,
                // 12.8 V (+6.7%) is Attention, 13.4 V (+11.7%) is ActionRequired and 2.0 V on a 5
                // V rail (−60%) is Information.
                var level = absoluteDeviation > 25 ? DiagnosticLevel.Information
                    : absoluteDeviation > 10 ? DiagnosticLevel.ActionRequired
                    : absoluteDeviation > 5 ? DiagnosticLevel.Attention : DiagnosticLevel.Healthy;
                return new RailReading(x.Name, x.Nominal, x.Volts, x.Deviation, level);
            })
            .ToList();

        // Information rails, which are more than 25% off, are listed in the report but never
        // become findings.
        foreach (var r in rails.Where(r => r.Level is DiagnosticLevel.Attention or DiagnosticLevel.ActionRequired))
        {
            findings.Add(new ProFinding(
                r.Name + " rail is " + (r.DeviationPercent > 0 ? "high" : "low"),
                $"{r.Name} reads {r.Volts:0.00} V, {Math.Abs(r.DeviationPercent):0.0}% {(r.DeviationPercent > 0 ? "above" : "below")} {r.Nominal:0.0} V. Power supplies should stay within 5%.",
                "A rail out of tolerance can cause crashes and restarts under load. Motherboard sensors can read a few percent off, so confirm before replacing anything.",
                "Check the reading in the BIOS or with a multimeter. If it is confirmed, test with another power supply.",
                ProFindingKind.Power, r.Level, DiagnosticConfidence.Medium,
                new[] { new ProEvidence("Voltage sensor", $"{r.Name} {r.Volts:0.00} V") }));
        }

        // An all-in-one liquid cooler runs the CPU fan from its pump header, so 0 RPM there is normal
        // on a lot of machines, which is why this stays Attention at Medium confidence.
        var cpuFans = fans.Where(f => f.Name.Contains("CPU", StringComparison.OrdinalIgnoreCase)).ToList();
        // The test is below 1 RPM, not equal to zero. Any CPU-named fan spinning at 1 RPM or more
        // suppresses this finding.
        if (cpuFans.Count > 0 && cpuFans.All(f => f.Value < 1) && cpuTemperature >= 60)
        {
            findings.Add(new ProFinding(
                "CPU fan is not spinning",
                $"The CPU fan header reads 0 RPM while the CPU is at {cpuTemperature:0} °C.",
                "A stopped CPU fan lets the CPU overheat and throttle. With an all-in-one liquid cooler the CPU_FAN header is often unused, so 0 RPM there can be normal.",
                "Check the CPU fan spins and is plugged into the CPU_FAN header. If you use a liquid cooler, check its pump header instead.",
                ProFindingKind.Thermal, DiagnosticLevel.Attention, DiagnosticConfidence.Medium,
                new[] { new ProEvidence("Fan sensor", string.Join(", ", cpuFans.Select(f => $"{f.Name} {f.Value:0} RPM"))) }));
        }
        else if (fans.Count > 0 && fans.All(f => f.Value < 1) && cpuTemperature >= 75)
        {
            // This branch can only run when no fan name contains "CPU". If CPU fans existed and
            // every fan were stopped at 75 °C or more, the CPU rule above would already have
            // fired.
            findings.Add(new ProFinding(
                "No fans are spinning while the PC is hot",
                $"Every fan header reads 0 RPM with the CPU at {cpuTemperature:0} °C.",
                "Fans that never start let parts overheat.",
                "Check fan cables and the fan settings in the BIOS.",
                ProFindingKind.Thermal, DiagnosticLevel.Attention, DiagnosticConfidence.Medium,
                new[] { new ProEvidence("Fan sensors", "All 0 RPM") }));
        }

        // Power readings feed the report's list only, with no findings. Duplicates on hardware
        // plus name keep the first reading.
        var power = sensors
            .Where(s => s.Type == "Power" && s.Value > 0)
            .Where(s => s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase)
                     || s.Name.Contains("Board", StringComparison.OrdinalIgnoreCase)
                     || s.Name.Contains("Total", StringComparison.OrdinalIgnoreCase)
                     || s.Category == "GPU" || s.Category == "Power supply")
            .GroupBy(s => s.Hardware + "|" + s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        return new FansAndPowerReport(fans, rails, power, findings);
    }

    // Nominal ATX rail voltage for a sensor name, or null when the name is not one of the main rails.
    internal static double? NominalRail(string name)
    {
        // "+12V", "12V"
        var n = name.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
        // Order matters: 12 V is tested first. Because spaces are removed and text is uppercased,
        // "+12 V" becomes "+12V" and matches here.
        if (n.Contains("12V", StringComparison.Ordinal)) return 12.0;
        // These patterns are tested before the 5 V ones, so "+3.3V" maps to 3.3 even though it
        // also contains "V".
        if (n.Contains("3.3V", StringComparison.Ordinal) || n.Contains("3VCC", StringComparison.Ordinal) || n.Contains("3VSB", StringComparison.Ordinal) || n.Contains("+3.3", StringComparison.Ordinal)) return 3.3;
        // A name fitting none of these patterns falls through to null and is left out of the rails
        // entirely.
        if (n.Contains("5VSB", StringComparison.Ordinal) || n.Contains("+5V", StringComparison.Ordinal) || n == "5V" || n.StartsWith("5V", StringComparison.Ordinal)) return 5.0;
        return null;
    }

    public static string FormatFansAndPower(FansAndPowerReport r)
    {
        var sb = new StringBuilder();
        // Each finding ends with an embedded newline plus AppendLine, which leaves a blank line
        // between findings.
        foreach (var f in r.Findings) sb.AppendLine($"[{f.PriorityText}] {f.Title}\n{f.Summary}\nWhy it matters: {f.WhyItMatters}\nWhat to do: {f.RecommendedAction}\n");

        sb.AppendLine("FANS");
        if (r.Fans.Count == 0) sb.AppendLine("• No fan speeds reported. Many motherboards and laptops do not expose them to Windows.");
        foreach (var f in r.Fans) sb.AppendLine($"• {f.Name} ({f.Hardware}): {f.Value:N0} RPM");
        sb.AppendLine("\nPOWER SUPPLY RAILS (ATX limit ±5%)");
        if (r.Rails.Count == 0) sb.AppendLine("• No 12 V, 5 V or 3.3 V readings reported by this motherboard.");
        // The explicit "+" covers zero and positive deviations; negative values already carry
        // their minus sign.
        foreach (var v in r.Rails) sb.AppendLine($"• {v.Name}: {v.Volts:0.00} V ({(v.DeviationPercent >= 0 ? "+" : "")}{v.DeviationPercent:0.0}%) - {(v.Level == DiagnosticLevel.Healthy ? "OK" : v.Level == DiagnosticLevel.Information ? "sensor not calibrated by this motherboard; ignore" : "out of tolerance")}");
        sb.AppendLine("\nPOWER DRAW");
        if (r.Power.Count == 0) sb.AppendLine("• No power readings reported.");
        foreach (var p in r.Power) sb.AppendLine($"• {p.Hardware} {p.Name}: {p.Value:0.#} W");

        // The reassurance is inserted at the very start, above any findings. It needs at least one
        // fan or rail, so a report with only power readings never gets it.
        if (r.Findings.Count == 0 && (r.Fans.Count > 0 || r.Rails.Count > 0))
            sb.Insert(0, "Fans and power readings look normal.\n\n");
        return sb.ToString();
    }

    /// <summary>
    /// "Data" values are taken as GB and switch to TB from 1024 upward; for example, 2048 prints "2
    /// TB". All numbers use the current culture.
    /// </summary>
    private static string Format(SensorValue v) => v.Type switch
    {
        "Temperature" => $"{v.Value:0} °C",
        "Level" or "Load" => $"{v.Value:0.#}%",
        "Data" => v.Value >= 1024 ? $"{v.Value / 1024:0.##} TB" : $"{v.Value:0.#} GB",
        "SmallData" => $"{v.Value:0.#} MB",
        "Factor" => v.Value.ToString("0.##", CultureInfo.CurrentCulture),
        "Noise" => v.Value.ToString("N0", CultureInfo.CurrentCulture),
        "TimeSpan" => $"{v.Value:N0} s",
        _ => v.Value.ToString("0.##", CultureInfo.CurrentCulture),
    };
}
