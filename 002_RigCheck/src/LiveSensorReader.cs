using System.Management;
using System.Runtime.InteropServices;

namespace RigCheck;

/// <summary>Reads one LiveSensorSnapshot per call from what Windows offers without extra drivers.</summary>
public sealed class LiveSensorReader
{
    // Drive counters change slowly and each query wakes the drives, so they are read this often.
    private static readonly TimeSpan DriveInterval = TimeSpan.FromSeconds(30);

    private (long Idle, long Total)? _cpuTimes = SystemTimes();
    private bool _thermalOffered = true, _gpuOffered = true, _drivesOffered = true;
    private DateTimeOffset _drivesReadAt = DateTimeOffset.MinValue;
    private IReadOnlyList<SensorValue> _drives = [];

    public LiveSensorSnapshot Read()
    {
        List<LiveMetricReading> metrics = [];
        List<TemperatureReading> temperatures = [];

        // CPU use is the busy share of the time since the previous read (the first read: since
        // the reader was made).
        var times = SystemTimes();
        if (times is { } now && _cpuTimes is { } before && now.Total > before.Total)
            metrics.Add(new("cpu-usage", Math.Clamp(100.0 * (1 - (double)(now.Idle - before.Idle) / (now.Total - before.Total)), 0, 100)));
        _cpuTimes = times;
        if (MemoryLoad() is { } memory) metrics.Add(new("memory-usage", memory));
        if (Optional(ref _gpuOffered, "GPU engine usage", GpuUsage) is { } gpu) metrics.Add(new("gpu-usage", gpu));

        var zones = Optional(ref _thermalOffered, "ACPI thermal zones", ThermalZones) ?? [];
        temperatures.AddRange(zones.Select(z => new TemperatureReading("CPU", z.Name, z.Celsius)));
        if (zones.Count > 0) metrics.Add(new("cpu-temperature", zones.Max(z => z.Celsius)));

        if (_drivesOffered && DateTimeOffset.UtcNow - _drivesReadAt >= DriveInterval)
        {
            _drives = Optional(ref _drivesOffered, "Drive reliability counters", DriveSensors) ?? [];
            _drivesReadAt = DateTimeOffset.UtcNow;
        }
        var driveTemperatures = _drives.Where(s => s.Type == "Temperature" && !SystemInfoService.IsTemperatureLimit(s.Category, s.Name)).ToList();
        temperatures.AddRange(driveTemperatures.Select(s => new TemperatureReading(s.Hardware, s.Name, s.Value)));
        // The hottest drive, so one overheating drive is not hidden by a cool one.
        if (driveTemperatures.Count > 0) metrics.Add(new("drive-temperature", driveTemperatures.Max(s => s.Value)));

        return new LiveSensorSnapshot(metrics, temperatures, _drives);
    }

    /// <summary>
    /// A class this PC does not offer (or offers to administrators only) fails the same way every
    /// time, so it is asked once, logged, and then left out.
    /// </summary>
    private static T? Optional<T>(ref bool offered, string what, Func<T> read)
    {
        if (!offered) return default;
        try { return read(); }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            offered = false;
            AppLogger.Warning("Live sensors", $"{what} not available: {ex.Message}");
            return default;
        }
    }

    /// <summary>
    /// Busy share of the busiest engine, each engine's processes added together, as Task
    /// Manager shows it; null when Windows lists no GPU engines.
    /// </summary>
    private static double? GpuUsage()
    {
        var engines = SystemInfoService.Query(null, "SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine",
            item => (Name: SystemInfoService.Text(item, "Name"), Use: SystemInfoService.Number(item, "UtilizationPercentage") ?? 0));
        // "pid_1234_luid_0x0_0x1_phys_0_eng_3_engtype_3D": the part from "luid" names the engine.
        var perEngine = engines.GroupBy(e => e.Name.Contains("luid") ? e.Name[e.Name.IndexOf("luid", StringComparison.Ordinal)..] : e.Name)
            .Select(g => g.Sum(e => e.Use)).ToList();
        return perEngine.Count == 0 ? null : Math.Min(100, perEngine.Max());
    }

    /// <summary>ACPI reports tenths of a kelvin; zones that report nothing plausible are left out.</summary>
    private static List<(string Name, double Celsius)> ThermalZones() =>
        SystemInfoService.Query(@"root\WMI", "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature",
                item => (Name: SystemInfoService.Text(item, "InstanceName"), Celsius: (SystemInfoService.Number(item, "CurrentTemperature") ?? 0) / 10 - 273.15))
            .Where(z => z.Celsius is > 0 and < 150).ToList();

    /// <summary>Each disk's temperature, the maker's limit and wear, under Category "Drive" as AnalyzeDrives reads them.</summary>
    private static IReadOnlyList<SensorValue> DriveSensors()
    {
        var disks = SystemInfoService.ReadPhysicalDisks().ToDictionary(d => d.DeviceId);
        List<SensorValue> sensors = [];
        foreach (var counter in SystemInfoService.ReadDriveCounters())
        {
            if (!disks.TryGetValue(counter.DeviceId, out var disk)) continue;
            void Add(string name, string type, double? value)
            {
                if (value is { } v) sensors.Add(new SensorValue("Drive", disk.Model, name, type, v, disk.DeviceId));
            }
            // Zero is what a drive without the sensor reports.
            Add("Temperature", "Temperature", counter.Temperature is > 0 ? counter.Temperature : null);
            Add("Temperature Warning", "Temperature", counter.TemperatureLimit is > 0 ? counter.TemperatureLimit : null);
            if (disk.IsSolidState && counter.Wear is { } wear)
            {
                Add("Percentage Used", "Level", wear);
                Add("Remaining Life", "Level", 100 - wear);
            }
        }
        return sensors;
    }

    private static (long Idle, long Total)? SystemTimes() =>
        // Kernel time already includes the idle time.
        GetSystemTimes(out var idle, out var kernel, out var user) ? (idle, kernel + user) : null;

    /// <summary>The share of physical memory in use, in percent.</summary>
    internal static double? MemoryLoad()
    {
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        return GlobalMemoryStatusEx(ref status) && status.TotalPhys > 0 ? 100.0 * (status.TotalPhys - status.AvailPhys) / status.TotalPhys : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);
}

/// <summary>Keeps the session's LiveMetricCards from successive snapshots.</summary>
public sealed class LiveMetricTracker
{
    // Cards follow this order; a key outside it follows them in the order first seen.
    private static readonly (string Key, string Label, string Unit)[] Known =
    [
        ("cpu-usage", "CPU use", "%"), ("gpu-usage", "GPU use", "%"), ("memory-usage", "RAM use", "%"),
        ("cpu-temperature", "CPU temperature", "°C"), ("gpu-temperature", "GPU temperature", "°C"), ("drive-temperature", "Drive temperature", "°C"),
    ];

    private readonly Dictionary<string, List<double>> _history = new(StringComparer.Ordinal);

    public IReadOnlyList<LiveMetricCard> Cards { get; private set; } = [];

    /// <summary>
    /// A key missing from the snapshot keeps its card, with no current value, its history and its
    /// session maximum.
    /// </summary>
    public IReadOnlyList<LiveMetricCard> Update(LiveSensorSnapshot snapshot)
    {
        Dictionary<string, double> current = new(StringComparer.Ordinal);
        // The first reading of a key counts, as every reader takes it; a non-finite one is no reading.
        foreach (var metric in snapshot.Metrics.DistinctBy(m => m.Key))
        {
            if (metric.Value is not { } value || !double.IsFinite(value)) continue;
            current[metric.Key] = value;
            if (!_history.TryGetValue(metric.Key, out var history)) _history[metric.Key] = history = [];
            history.Add(value);
        }

        Cards = _history.Keys.OrderBy(key => Array.FindIndex(Known, k => k.Key == key) is var i and >= 0 ? i : Known.Length)
            .Select(key =>
            {
                var known = Array.Find(Known, k => k.Key == key);
                var history = _history[key];
                var card = new LiveMetricCard(key, known.Label ?? key, known.Unit ?? string.Empty,
                    current.TryGetValue(key, out var value) ? value : null, history.Max(), history.ToArray());
                return card with { Detail = ProAnalysisEngine.ExplainSensor(card) };
            }).ToList();
        return Cards;
    }
}
