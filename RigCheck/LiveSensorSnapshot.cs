namespace RigCheck;

/// <summary>
/// Snapshot of one monitoring read. AllSensors stays null unless the full inventory was kept, so
/// readers must handle null rather than assume an empty list.
/// </summary>
public sealed record LiveSensorSnapshot(
    IReadOnlyList<LiveMetricReading> Metrics,
    IReadOnlyList<TemperatureReading> Temperatures,
    // Optional full sensor inventory retained from the monitoring read.
    IReadOnlyList<SensorValue>? AllSensors = null);

public sealed record SensorValue(
    string Category,
    string Hardware,
    string Name,
    string Type,
    double Value,
    string? HardwareId = null);

/// <summary>A metric keyed as the engines read it (cpu-usage, gpu-temperature...); null when not offered.</summary>
public sealed record LiveMetricReading(string Key, double? Value);

public sealed record TemperatureReading(string Hardware, string Name, double Celsius);

/// <summary>
/// One live metric over the session: the latest value, the session's peak and every reading,
/// oldest first.
/// </summary>
public sealed record LiveMetricCard(
    string Key,
    string Label,
    string Unit,
    double? CurrentValue,
    double? MaximumValue,
    IReadOnlyList<double> History,
    string Detail = "")
{
    public string DisplayValue => CurrentValue is { } value ? Format(value) : "Not available";

    public string RangeText => History.Count == 0
        ? "No readings yet"
        : $"Session range {Format(History.Min())} to {Format(History.Max())}";

    private string Format(double value) => $"{value:0.#} {Unit}".TrimEnd();
}
