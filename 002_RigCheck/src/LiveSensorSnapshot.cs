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
