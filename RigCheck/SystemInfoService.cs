namespace RigCheck;

/// <summary>
/// The hardware scan's rows, and the rules that read its drive sensors.
/// </summary>
public static partial class SystemInfoService
{
    private static readonly string[] LimitWords = ["Warning", "Critical", "Limit"];

    /// <summary>
    /// The rows appended to the support report: values trimmed, blank values and exact repeats
    /// dropped, scan order kept.
    /// </summary>
    public static IReadOnlyList<SpecItem> NormalizeSpecs(IEnumerable<SpecItem> specs) =>
        specs.Select(spec => spec with { Value = (spec.Value ?? string.Empty).Trim() })
            .Where(spec => spec.Value.Length > 0)
            .Distinct()
            .ToList();

    /// <summary>
    /// A drive reports its maker's temperature limits as temperature sensors; they are fixed
    /// thresholds, not readings.
    /// </summary>
    public static bool IsTemperatureLimit(string category, string name) =>
        category.Equals("Drive", StringComparison.OrdinalIgnoreCase)
        && LimitWords.Any(word => name.Contains(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lower ranks first: the plain or composite temperature (0) before numbered sensors
    /// ("Temperature 2" gives 2).
    /// </summary>
    public static int DriveTemperaturePriority(string name)
    {
        var digits = new string(name.SkipWhile(c => !char.IsAsciiDigit(c)).TakeWhile(char.IsAsciiDigit).ToArray());
        return digits.Length == 0 ? 0 : int.TryParse(digits, out var number) ? Math.Max(1, number) : int.MaxValue;
    }
}
