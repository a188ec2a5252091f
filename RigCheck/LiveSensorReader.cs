using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace RigCheck;

/// <summary>Reads one LiveSensorSnapshot per call from what Windows offers without extra drivers.</summary>
public sealed class LiveSensorReader
{
    // Drive counters change slowly and each query wakes the drives, so they are read this often.
    private static readonly TimeSpan DriveInterval = TimeSpan.FromSeconds(30);

    private (long Idle, long Total)? _cpuTimes = SystemTimes();
    private bool _thermalOffered = true, _gpuOffered = true, _drivesOffered = true, _adaptersOffered = true, _energyOffered = true;
    private DateTimeOffset _drivesReadAt = DateTimeOffset.MinValue;
    private IReadOnlyList<SensorValue> _drives = [];

    public LiveSensorSnapshot Read()
    {
        List<LiveMetricReading> metrics = [];
        List<TemperatureReading> temperatures = [];

        // Each temperature sensor is listed, and the hottest gives the metric, so one overheating
        // part is not hidden by a cool one.
        void AddTemperatures(string key, List<SensorValue> sensors)
        {
            temperatures.AddRange(sensors.Select(s => new TemperatureReading(s.Hardware, s.Name, s.Value)));
            if (sensors.Count > 0) metrics.Add(new(key, sensors.Max(s => s.Value)));
        }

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

        var gpus = Optional(ref _adaptersOffered, "Display driver performance data", () => GpuSensors(AdapterReadings())) ?? [];
        AddTemperatures("gpu-temperature", gpus.Where(s => s.Type == "Temperature").ToList());
        var power = Optional(ref _energyOffered, "Energy Meter counters", () => PackagePower(EnergyChannels())) ?? [];

        if (_drivesOffered && DateTimeOffset.UtcNow - _drivesReadAt >= DriveInterval)
        {
            _drives = Optional(ref _drivesOffered, "Drive reliability counters", DriveSensors) ?? [];
            _drivesReadAt = DateTimeOffset.UtcNow;
        }
        AddTemperatures("drive-temperature", _drives.Where(s => s.Type == "Temperature" && !SystemInfoService.IsTemperatureLimit(s.Category, s.Name)).ToList());

        return new LiveSensorSnapshot(metrics, temperatures, [.. _drives, .. gpus, .. power]);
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

    /// <summary>
    /// Each adapter's temperature and fan under Category "GPU". An adapter that reports no
    /// temperature (0) reports nothing, and a fan only while it spins: many cards stop theirs at
    /// idle on purpose, which is no stopped fan.
    /// </summary>
    internal static IReadOnlyList<SensorValue> GpuSensors(IEnumerable<(string Name, uint DeciCelsius, uint FanRpm)> adapters)
    {
        List<SensorValue> sensors = [];
        foreach (var (name, deciCelsius, fanRpm) in adapters.Where(a => a.DeciCelsius > 0))
        {
            sensors.Add(new SensorValue("GPU", name, "GPU Temperature", "Temperature", deciCelsius / 10.0));
            if (fanRpm > 0) sensors.Add(new SensorValue("GPU", name, "GPU Fan", "Fan", fanRpm));
        }
        return sensors;
    }

    /// <summary>
    /// The processor packages' draw in watts from the Energy Meter channels (Power in milliwatts).
    /// Only the "_PKG" channels are kept: the core (PP0), integrated graphics (PP1) and memory
    /// (DRAM) channels also carry "Package" in their names and are parts of that draw.
    /// </summary>
    internal static IReadOnlyList<SensorValue> PackagePower(IEnumerable<(string Name, double Milliwatts)> channels) =>
        channels.Select(c => (Match: Regex.Match(c.Name, @"^RAPL_Package(\d+)_PKG$", RegexOptions.IgnoreCase), c.Milliwatts))
            .Where(c => c.Match.Success)
            .Select(c => new SensorValue("CPU", "CPU", "Package " + c.Match.Groups[1].Value, "Power", c.Milliwatts / 1000))
            .ToList();

    private static List<(string Name, double Milliwatts)> EnergyChannels() =>
        SystemInfoService.Query(null, "SELECT Name, Power FROM Win32_PerfFormattedData_PowerMeterCounter_EnergyMeter",
            item => (Name: SystemInfoService.Text(item, "Name"), Milliwatts: SystemInfoService.Number(item, "Power") ?? 0));

    // KMTQUERYADAPTERINFOTYPE values (d3dkmthk.h).
    private const int AdapterPerformanceData = 62, DriverDescription = 65;

    /// <summary>
    /// Every display adapter's name, temperature and main fan from its driver's performance data
    /// (Windows 10 1803 and later). An adapter whose driver does not answer reports 0.
    /// </summary>
    private static unsafe List<(string Name, uint DeciCelsius, uint FanRpm)> AdapterReadings()
    {
        var enumeration = new EnumAdapters2();
        if (D3DKMTEnumAdapters2(ref enumeration) is var status and not 0) throw new COMException("D3DKMTEnumAdapters2 failed", status);
        var adapters = new AdapterInfo[enumeration.Count];
        List<(string, uint, uint)> readings = [];
        var description = stackalloc char[4096];
        fixed (AdapterInfo* list = adapters)
        {
            enumeration.Adapters = list;
            if (D3DKMTEnumAdapters2(ref enumeration) is var listed and not 0) throw new COMException("D3DKMTEnumAdapters2 failed", listed);
            for (var i = 0; i < enumeration.Count; i++)
            {
                var handle = adapters[i].Handle;
                try
                {
                    var performance = new AdapterPerfData();
                    if (!QueryAdapter(handle, AdapterPerformanceData, &performance, sizeof(AdapterPerfData))) continue;
                    // The name the display driver gives, as the scan's Graphics rows show it.
                    var name = QueryAdapter(handle, DriverDescription, description, 4096 * sizeof(char)) ? new string(description) : string.Empty;
                    readings.Add((name.Length > 0 ? name : $"Graphics adapter {i + 1}", performance.Temperature, performance.FanRpm));
                }
                finally
                {
                    var close = new CloseAdapter { Handle = handle };
                    D3DKMTCloseAdapter(ref close);
                }
            }
        }
        return readings;
    }

    private static unsafe bool QueryAdapter(uint handle, int type, void* data, int size)
    {
        var query = new QueryAdapterInfo { Handle = handle, Type = type, Data = data, Size = (uint)size };
        return D3DKMTQueryAdapterInfo(ref query) == 0;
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

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct EnumAdapters2
    {
        public uint Count;
        public AdapterInfo* Adapters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AdapterInfo
    {
        // The LUID is two 32-bit halves, so the structure is 20 bytes with no padding.
        public uint Handle, LuidLow, LuidHigh, Sources, PrecisePresentRegionsPreferred;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct QueryAdapterInfo
    {
        public uint Handle;
        public int Type;
        public void* Data;
        public uint Size;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CloseAdapter
    {
        public uint Handle;
    }

    /// <summary>D3DKMT_ADAPTER_PERFDATA: 64 bytes, the 64-bit members aligned on 8.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AdapterPerfData
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency, MaxMemoryFrequency, MaxMemoryFrequencyOverclocked, MemoryBandwidth, PcieBandwidth;
        // Power is in tenths of a percent of the adapter's limit, not watts, so it is not handed on.
        public uint FanRpm, Power, Temperature;
        public byte PowerStateOverride;
    }

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTEnumAdapters2(ref EnumAdapters2 enumeration);

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTQueryAdapterInfo(ref QueryAdapterInfo query);

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTCloseAdapter(ref CloseAdapter close);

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
