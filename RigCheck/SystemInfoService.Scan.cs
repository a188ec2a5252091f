/*
 * Reads the PC's hardware description from WMI, the registry and the drive list into a flat list
 * of SpecItem rows. ScanAsync runs on a thread-pool thread and calls one reader per area through
 * Read and Guard, so a reader that throws leaves a Provider warning row in its area and the later
 * areas still run. Readers use Query with the Text and Number converters and add rows through Add,
 * which drops blank values. Storage joins MSFT_PhysicalDisk with MSFT_StorageReliabilityCounter by
 * DeviceId, and graphics prefers the memory size the display driver stores over the WMI one.
 */
using System.Globalization;
using System.Management;
using Microsoft.Win32;

namespace RigCheck;

public static partial class SystemInfoService
{
    /// <summary>
    /// The WMI namespace that holds the MSFT_ storage classes. Queries with no scope use the
    /// default namespace.
    /// </summary>
    internal const string StorageScope = @"root\Microsoft\Windows\Storage";
    /// <summary>
    /// A binary gigabyte, so 17179869184 bytes shows as "16 GB".
    /// </summary>
    private const double Gigabyte = 1024d * 1024 * 1024;

    // MSFT_PhysicalDisk codes, indexed by value.
    private static readonly string[] BusTypes = ["Unknown", "SCSI", "ATAPI", "ATA", "IEEE 1394", "SSA", "Fibre Channel", "USB", "RAID", "iSCSI", "SAS", "SATA", "SD", "MMC", "Virtual", "File-backed virtual", "Storage Spaces", "NVMe", "SCM", "UFS"];
    /// <summary>
    /// Index 2 is "OK", the only state that keeps a disk's Status row at Information.
    /// </summary>
    private static readonly string[] OperationalStates = ["Unknown", "Other", "OK", "Degraded", "Stressed", "Predictive failure", "Error", "Non-recoverable error", "Starting", "Stopping", "Stopped", "In service", "No contact", "Lost communication", "Aborted", "Dormant", "Supporting entity in error", "Completed", "Power mode"];

    /// <summary>
    /// The hardware rows the engines read. Each area is read on its own, so a query that fails
    /// gives a provider row in its area and the rest of the scan still runs.
    /// </summary>
    public static Task<IReadOnlyList<SpecItem>> ScanAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        // All readers append to this one list, so rows come out in the order of the Read calls
        // below.
        List<SpecItem> specs = [];
        void Read(string category, string what, Action<List<SpecItem>> read, bool needed = true)
        {
            // Cancellation is checked only between areas. A query that is already running finishes
            // first.
            ct.ThrowIfCancellationRequested();
            Guard(specs, category, what, needed, () => read(specs));
        }

        // needed: false turns a failure into a Warning row instead of an Error row.
        Read("Computer", "Computer details", ReadComputer);
        Read("Operating System", "Windows version", ReadOperatingSystem);
        Read("Windows", "Windows edition", ReadEdition, needed: false);
        Read("CPU", "Processor details", ReadProcessor);
        Read("Memory", "Memory modules", ReadMemory);
        Read("Memory", "Memory slot count", ReadMemorySlots, needed: false);
        Read("Graphics", "Graphics adapters", ReadGraphics);
        Read("Storage", "Physical disks", ReadStorage);
        Read("Drives", "Drive free space", ReadDrives);
        Read("Motherboard", "Motherboard details", ReadMotherboard);
        // The cast gives the lambda the task's declared result type.
        return (IReadOnlyList<SpecItem>)specs;
    }, ct);

    private static void Guard(List<SpecItem> specs, string category, string what, bool needed, Action read)
    {
        // Rows a reader added before it threw stay in the list. Guard's filter lets
        // OperationCanceledException through, so cancelling ends the whole scan.
        try { read(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLogger.Error(what, ex);
            // The name the fingerprint already leaves out, so a failed query never reads as a part.
            specs.Add(new SpecItem(category, "Provider warning", $"{what} could not be read from the Windows provider: {ex.Message}",
                severity: needed ? SpecSeverity.Error : SpecSeverity.Warning));
        }
    }

    /// <summary>
    /// Query is used only for its side effect: the lambda adds rows, and the list of trues is
    /// thrown away. Each WMI instance adds its own set of rows.
    /// </summary>
    private static void ReadComputer(List<SpecItem> specs) =>
        Query(null, "SELECT Name, TotalPhysicalMemory FROM Win32_ComputerSystem", item =>
        {
            Add(specs, "Computer", "Computer Name", Text(item, "Name"));
            // Number is null when the property is empty, and then no row is written.
            if (Number(item, "TotalPhysicalMemory") is { } bytes) Add(specs, "Computer", "Total Physical Memory", Gb(bytes));
            return true;
        });

    private static void ReadOperatingSystem(List<SpecItem> specs) =>
        Query(null, "SELECT Caption, Version FROM Win32_OperatingSystem", item =>
        {
            Add(specs, "Operating System", "Name", Text(item, "Caption"));
            Add(specs, "Operating System", "Version", Text(item, "Version"));
            return true;
        });

    private static void ReadEdition(List<SpecItem> specs)
    {
        // A missing key gives null, both values become empty, and Add writes nothing.
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        Add(specs, "Windows", "Edition", key?.GetValue("EditionID") as string ?? string.Empty);
        Add(specs, "Windows", "Release", key?.GetValue("DisplayVersion") as string ?? string.Empty);
    }

    private static void ReadProcessor(List<SpecItem> specs)
    {
        // A missing core or thread count counts as 0 in the sums below.
        var cpus = Query(null, "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor",
            item => (Name: Text(item, "Name"), Cores: Number(item, "NumberOfCores") ?? 0, Threads: Number(item, "NumberOfLogicalProcessors") ?? 0, Clock: Number(item, "MaxClockSpeed")));
        // With no processor returned, no CPU rows are written at all.
        if (cpus.Count == 0) return;
        Add(specs, "CPU", "Name", cpus[0].Name);
        // Cores come straight after the word Cores, which is where the upgrade plan reads them.
        Add(specs, "CPU", "Core Layout", $"Cores: {cpus.Sum(c => c.Cores)}, Threads: {cpus.Sum(c => c.Threads)}" + (cpus.Count > 1 ? $", Processors: {cpus.Count}" : string.Empty));
        // Name and base speed come from the first processor only; cores and threads are summed
        // over all of them. Two processors with 8 cores and 16 threads each give "Cores: 16,
        // Threads: 32, Processors: 2".
        if (cpus[0].Clock is { } clock) Add(specs, "CPU", "Base Speed", $"{clock:0} MHz");
    }

    private static void ReadMemory(List<SpecItem> specs)
    {
        // A module with no capacity or speed counts as 0.
        var modules = Query(null, "SELECT Capacity, Speed FROM Win32_PhysicalMemory", item => (Bytes: Number(item, "Capacity") ?? 0, Speed: Number(item, "Speed") ?? 0));
        if (modules.Count > 0)
        {
            Add(specs, "Memory", "Installed RAM", Gb(modules.Sum(m => m.Bytes)));
            Add(specs, "Memory", "Installed Modules", modules.Count.ToString(CultureInfo.InvariantCulture));
            // A highest speed of 0, meaning no module reported one, writes no Speed row.
            if (modules.Max(m => m.Speed) is > 0 and var speed) Add(specs, "Memory", "Speed", $"{speed:0} MHz");
        }
        // Memory use is written even when no module was listed.
        if (LiveSensorReader.MemoryLoad() is { } use) Add(specs, "Memory", "Memory Use at Scan", $"{use:0}%");
    }

    private static void ReadMemorySlots(List<SpecItem> specs)
    {
        // Use 3 is system memory; other arrays (flash, video) have slots no RAM stick fits.
        var slots = Query(null, "SELECT MemoryDevices FROM Win32_PhysicalMemoryArray WHERE Use = 3", item => Number(item, "MemoryDevices") ?? 0).Sum();
        // Slot counts are summed over every system-memory array, and nothing is written when the
        // total is 0.
        if (slots > 0) Add(specs, "Memory", "Memory Slots", slots.ToString(CultureInfo.InvariantCulture));
    }

    private static void ReadGraphics(List<SpecItem> specs)
    {
        var adapters = Query(null, "SELECT Name, AdapterRAM, DriverVersion FROM Win32_VideoController",
            item => (Name: Text(item, "Name"), Bytes: Number(item, "AdapterRAM"), Driver: Text(item, "DriverVersion")));
        // This runs before the loop, so a failure inside it puts its Graphics warning row ahead of
        // the adapter rows.
        var driverSizes = DriverVideoMemory(specs);
        for (var i = 0; i < adapters.Count; i++)
        {
            var (name, bytes, driver) = adapters[i];
            // One adapter is "Name"; several are "Adapter 1", "Adapter 2", the rows the fingerprint reads.
            var label = adapters.Count == 1 ? "Name" : $"Adapter {i + 1}";
            var prefix = adapters.Count == 1 ? string.Empty : label + " ";
            Add(specs, "Graphics", label, name);
            // The driver's size wins when the adapter name matches one of its descriptions. The
            // pattern fails on null, so a missing size writes no row. Example: 8589934592 bytes /
            // 1024 / 1024 shows as "8192 MB".
            if ((driverSizes.TryGetValue(name, out var size) ? size : bytes) is double memory && memory > 0)
                Add(specs, "Graphics", prefix + "Adapter RAM", $"{memory / 1024 / 1024:0} MB");
            // A blank driver version writes no row.
            Add(specs, "Graphics", prefix + "Driver Version", driver);
        }
    }

    /// <summary>
    /// AdapterRAM is 32-bit and stops just under 4 GB, so the driver's own 64-bit size is taken
    /// where the display driver stores it, matched by the adapter's name.
    /// </summary>
    private static Dictionary<string, double> DriverVideoMemory(List<SpecItem> specs)
    {
        // Matching is case-insensitive, the same as the name comparison at the lookup.
        Dictionary<string, double> sizes = new(StringComparer.OrdinalIgnoreCase);
        // A registry failure here only costs the larger size: the sizes read so far are still
        // returned and the adapters keep their WMI value.
        Guard(specs, "Graphics", "Graphics memory size", false, () =>
        {
            using var display = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            // Only the numbered adapter keys; the class's Properties key refuses to open.
            foreach (var name in display?.GetSubKeyNames().Where(n => n.All(char.IsAsciiDigit)) ?? [])
            {
                using var adapter = display!.OpenSubKey(name);
                // Only a 64-bit registry value is read. Two adapters with the same description
                // share one entry, and the last one read wins.
                if (adapter?.GetValue("DriverDesc") is string description && adapter.GetValue("HardwareInformation.qwMemorySize") is long size)
                    sizes[description] = size;
            }
        });
        return sizes;
    }

    private static void ReadStorage(List<SpecItem> specs)
    {
        // Health rows are gathered apart from the disk rows so they can be appended as one block
        // after them.
        Dictionary<string, DriveCounters> counters = [];
        List<SpecItem> health = [];
        // A counter failure writes a Storage Health warning row into the health list, and the disk
        // rows are still written without counters.
        Guard(health, "Storage Health", "Drive reliability counters", false, () =>
        {
            foreach (var counter in ReadDriveCounters()) counters[counter.DeviceId] = counter;
        });
        // Numeric device IDs sort as numbers, so "10" comes after "2". Non-numeric IDs go last.
        foreach (var disk in ReadPhysicalDisks().OrderBy(d => int.TryParse(d.DeviceId, out var n) ? n : int.MaxValue))
        {
            var label = "Disk " + disk.DeviceId;
            // Other media codes add nothing after the size.
            var media = disk.Media switch { 3 => ", HDD", 4 => ", SSD", 5 => ", SCM", _ => string.Empty };
            Add(specs, "Storage", label, $"{disk.Model} ({Gb(disk.Bytes)}{media})");
            // A code outside the table shows as its number, for example "Bus type 42".
            Add(specs, "Storage", label + " Connection", disk.Bus >= 0 && disk.Bus < BusTypes.Length ? BusTypes[disk.Bus] : $"Bus type {disk.Bus}");
            var status = string.Join(", ", disk.States.Select(s => s < OperationalStates.Length ? OperationalStates[s] : $"Code {s}"));
            // A disk reporting no states shows "Unknown" but stays at Information, because All is
            // true for an empty list.
            specs.Add(new SpecItem("Storage", label + " Status", status.Length == 0 ? "Unknown" : status,
                severity: disk.States.All(s => s == 2) ? SpecSeverity.Information : SpecSeverity.Warning));
            Add(specs, "Storage", label + " Serial", disk.Serial);

            // HealthStatus defaults to 5 when missing, which shows as "Unknown".
            health.Add(new SpecItem("Storage Health", label + " Health Summary", disk.Health switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "Unknown" },
                severity: disk.Health switch { 1 => SpecSeverity.Warning, 2 => SpecSeverity.Error, _ => SpecSeverity.Information }));
            // Disks without a matching counter row get only the health summary.
            if (!counters.TryGetValue(disk.DeviceId, out var counter)) continue;
            // Hard disks report a wear of zero, which is no reading; only flash wears out.
            if (disk.IsSolidState && counter.Wear is { } wear) health.Add(new SpecItem("Storage Health", label + " Estimated Life Remaining", $"{100 - wear:0}%"));
            // A missing temperature, or one of 0, writes no row.
            if (counter.Temperature is > 0) health.Add(new SpecItem("Storage Health", label + " Temperature", $"{counter.Temperature:0} °C"));
            if (counter.UncorrectedErrors is { } errors) health.Add(new SpecItem("Storage Health", label + " Uncorrected Errors", $"{errors:0}"));
            if (counter.MaximumLatency is { } latency) health.Add(new SpecItem("Storage Health", label + " Maximum Latency", $"{latency:0} ms"));
            if (counter.PowerOnHours is > 0) health.Add(new SpecItem("Storage Health", label + " Power-On Hours", $"{counter.PowerOnHours:0}"));
        }
        // Appended after every disk, so the Storage rows come first and the Storage Health rows
        // follow them.
        specs.AddRange(health);
    }

    private static void ReadDrives(List<SpecItem> specs)
    {
        // Only fixed, ready drives are read. The TotalSize > 0 check keeps the percentage below
        // from dividing by zero.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady && d.TotalSize > 0))
        {
            // The free percentage comes first: it is the number the readers take.
            var free = drive.AvailableFreeSpace * 100.0 / drive.TotalSize;
            // "C:\" becomes "C: Free Space"; 50 GB free of 200 GB gives "25% free (50 GB of 200
            // GB)".
            Add(specs, "Drives", drive.Name.TrimEnd('\\') + " Free Space", $"{free:0.#}% free ({Gb(drive.AvailableFreeSpace)} of {Gb(drive.TotalSize)})");
        }
    }

    private static void ReadMotherboard(List<SpecItem> specs) =>
        Query(null, "SELECT Manufacturer, Product FROM Win32_BaseBoard", item =>
        {
            Add(specs, "Motherboard", "Manufacturer", Text(item, "Manufacturer"));
            Add(specs, "Motherboard", "Product", Text(item, "Product"));
            return true;
        });

    internal sealed record PhysicalDisk(string DeviceId, string Model, double Bytes, int Bus, int Media, int Health, IReadOnlyList<int> States, string Serial)
    {
        /// <summary>
        /// Media 4 is SSD and 5 is SCM, and bus 17 is NVMe in BusTypes, so an NVMe disk of unknown
        /// media still counts as solid state.
        /// </summary>
        public bool IsSolidState => Media is 4 or 5 || Bus == 17;
    }

    internal sealed record DriveCounters(string DeviceId, double? Temperature, double? TemperatureLimit, double? Wear, double? UncorrectedErrors, double? MaximumLatency, double? PowerOnHours);

    /// <summary>
    /// A missing bus or media type becomes 0, and a missing OperationalStatus array becomes an
    /// empty list.
    /// </summary>
    internal static List<PhysicalDisk> ReadPhysicalDisks() =>
        Query(StorageScope, "SELECT DeviceId, FriendlyName, Size, BusType, MediaType, HealthStatus, OperationalStatus, SerialNumber FROM MSFT_PhysicalDisk",
            item => new PhysicalDisk(Text(item, "DeviceId"), Text(item, "FriendlyName"), Number(item, "Size") ?? 0, (int)(Number(item, "BusType") ?? 0),
                (int)(Number(item, "MediaType") ?? 0), (int)(Number(item, "HealthStatus") ?? 5),
                item["OperationalStatus"] is ushort[] states ? states.Select(s => (int)s).ToList() : [], Text(item, "SerialNumber")));

    /// <summary>Windows exposes these to administrators only, and many drives leave some counters empty.</summary>
    internal static List<DriveCounters> ReadDriveCounters() =>
        Query(StorageScope, "SELECT DeviceId, Temperature, TemperatureMax, Wear, ReadErrorsUncorrected, WriteErrorsUncorrected, ReadLatencyMax, WriteLatencyMax, FlushLatencyMax, PowerOnHours FROM MSFT_StorageReliabilityCounter",
            item => new DriveCounters(Text(item, "DeviceId"), Number(item, "Temperature"), Number(item, "TemperatureMax"), Number(item, "Wear"),
                Combine(item, Enumerable.Sum, "ReadErrorsUncorrected", "WriteErrorsUncorrected"),
                Combine(item, Enumerable.Max, "ReadLatencyMax", "WriteLatencyMax", "FlushLatencyMax"), Number(item, "PowerOnHours")));

    internal static List<T> Query<T>(string? scope, string query, Func<ManagementBaseObject, T> read)
    {
        // Each result object is disposed right after read returns, so read must copy out what it
        // needs and not keep the object.
        using var searcher = scope is null ? new ManagementObjectSearcher(query) : new ManagementObjectSearcher(scope, query);
        using var results = searcher.Get();
        List<T> list = [];
        foreach (ManagementBaseObject item in results)
            using (item) list.Add(read(item));
        return list;
    }

    /// <summary>
    /// A null property gives an empty string, which Add then skips.
    /// </summary>
    internal static string Text(ManagementBaseObject item, string property) => item[property]?.ToString()?.Trim() ?? string.Empty;

    /// <summary>
    /// Any numeric WMI type is widened to double, and a null property gives null.
    /// </summary>
    internal static double? Number(ManagementBaseObject item, string property) =>
        item[property] is { } value ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : null;

    // Null when the drive reports none of the counters, rather than a made-up zero.
    private static double? Combine(ManagementBaseObject item, Func<IEnumerable<double>, double> combine, params string[] properties)
    {
        // Only the properties that have a value take part: read errors of 2 with no write-error
        // value combine to 2.
        var values = properties.Select(p => Number(item, p)).OfType<double>().ToList();
        return values.Count == 0 ? null : combine(values);
    }

    private static string Gb(double bytes) => $"{bytes / Gigabyte:0.#} GB";

    private static void Add(List<SpecItem> specs, string category, string name, string value)
    {
        // Blank values write no row, and kept values are trimmed.
        if (!string.IsNullOrWhiteSpace(value)) specs.Add(new SpecItem(category, name, value.Trim()));
    }
}
