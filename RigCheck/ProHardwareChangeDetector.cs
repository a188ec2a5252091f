/*
 * Reduces a hardware scan to a sorted list of "Area|detail" strings for the parts that make up the
 * PC, then compares two such lists to report what changed. Fingerprint takes the CPU name, the RAM
 * total and module count, the graphics adapter names, the non-USB disks, and the motherboard maker
 * and model. Compare treats each list as a set of whole strings, so a part whose value changed
 * shows up once as removed and once as added.
 */
namespace RigCheck;

public static class ProHardwareChangeDetector
{
    /// <summary>
    /// Rows named after a disk plus one of these endings describe that disk rather than being a
    /// disk, so they are not counted as parts.
    /// </summary>
    private static readonly string[] DiskDetailSuffixes = [" Connection", " Status", " Details", " Serial"];

    public static IReadOnlyList<string> Fingerprint(IReadOnlyList<SpecItem> specs)
    {
        var lines = new List<string>();
        lines.AddRange(specs.Where(s => s.Category.Equals("CPU", StringComparison.OrdinalIgnoreCase) && s.Name == "Name").Select(s => "CPU|" + s.Value));
        lines.AddRange(specs.Where(s => s.Category.Equals("Memory", StringComparison.OrdinalIgnoreCase) && s.Name is "Installed RAM" or "Installed Modules").Select(s => "Memory|" + s.Name + "|" + s.Value));
        // "Adapter 2" passes because "2" parses as a number, while "Adapter 2 Driver Version"
        // fails the parse, so only adapter names are kept.
        lines.AddRange(specs.Where(s => s.Category.Equals("Graphics", StringComparison.OrdinalIgnoreCase) && (s.Name == "Name" || s.Name.StartsWith("Adapter ", StringComparison.Ordinal) && int.TryParse(s.Name[8..], out _))).Select(s => "Graphics|" + s.Value));

        var storage = specs.Where(s => s.Category.Equals("Storage", StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var disk in storage.Where(s => s.Name is not "Storage" and not "Provider warning" && !DiskDetailSuffixes.Any(x => s.Name.EndsWith(x, StringComparison.Ordinal))))
        {
            // A disk with no Connection row gets an empty type and counts as part of the PC.
            var type = storage.FirstOrDefault(s => s.Name == disk.Name + " Connection")?.Value ?? string.Empty;
            if (type.Contains("USB", StringComparison.OrdinalIgnoreCase)) continue; // external drives don't count as part of the PC
            lines.Add("Storage|" + disk.Name + "|" + disk.Value);
        }

        lines.AddRange(specs.Where(s => s.Category.Equals("Motherboard", StringComparison.OrdinalIgnoreCase) && s.Name is "Manufacturer" or "Product").Select(s => "Motherboard|" + s.Name + "|" + s.Value));
        // An empty value leaves a string ending in '|', which is dropped. Removing
        // case-insensitive duplicates and sorting makes two scans comparable whatever order their
        // rows came in.
        return lines.Where(p => !p.EndsWith('|')).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static IReadOnlyList<HardwareChange> Compare(IReadOnlyList<string> before, IReadOnlyList<string> after)
    {
        // Show("Storage|Disk 0|Model (500 GB, SSD)") gives "Disk 0 — Model (500 GB, SSD)", and
        // Area gives "Storage".
        static string Show(string x) => string.Join(" — ", x.Split('|').Skip(1));
        static string Area(string x) => x.Split('|')[0];
        var changes = new List<HardwareChange>();
        foreach (var removed in before.Except(after, StringComparer.OrdinalIgnoreCase))
            changes.Add(new HardwareChange(Area(removed) + " removed or changed", Show(removed), "Not found now", "Run the Benchmark Suite and a health scan to check the PC after the change."));
        foreach (var added in after.Except(before, StringComparer.OrdinalIgnoreCase))
            changes.Add(new HardwareChange(Area(added) + " added or changed", "Not found before", Show(added), "Run the Benchmark Suite and a health scan to check the PC after the change."));
        return changes.OrderBy(c => c.Category, StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal static bool IsCategory(SpecItem s, string category) => s.Category.Equals(category, StringComparison.OrdinalIgnoreCase);
}
