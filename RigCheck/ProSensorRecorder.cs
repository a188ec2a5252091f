namespace RigCheck;

/// <summary>One reading of the charted series, timed from the start of the recording.</summary>
public sealed record SensorSample(TimeSpan Elapsed, IReadOnlyDictionary<string, double> Values);

/// <summary>
/// Keeps the session's temperature readings for ProLineChart, one sample per live snapshot.
/// </summary>
public sealed class ProSensorRecorder
{
    /// <summary>
    /// The chart has four colours and a temperature scale, so at most four temperature series.
    /// </summary>
    public static readonly (string Key, string Name)[] Series =
    [
        ("cpu-temperature", "CPU"),
        ("gpu-temperature", "GPU"),
        ("drive-temperature", "Drive"),
    ];

    private readonly List<SensorSample> _samples = [];
    private DateTimeOffset _startedAt = DateTimeOffset.Now;

    public IReadOnlyList<SensorSample> Samples => _samples;

    public void Start()
    {
        _samples.Clear();
        _startedAt = DateTimeOffset.Now;
    }

    public void Record(LiveSensorSnapshot snapshot, DateTimeOffset now)
    {
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, _) in Series)
        {
            if (snapshot.Metrics.FirstOrDefault(m => m.Key == key)?.Value is { } value) values[key] = value;
        }
        _samples.Add(new SensorSample(now - _startedAt, values));
    }
}
