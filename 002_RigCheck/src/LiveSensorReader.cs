namespace RigCheck;

/// <summary>Reads one LiveSensorSnapshot per call from what Windows offers without extra drivers.</summary>
public sealed class LiveSensorReader : IDisposable
{
    public LiveSensorSnapshot Read() => throw new NotImplementedException();

    public void Dispose() { }
}

/// <summary>Keeps the session's LiveMetricCards from successive snapshots.</summary>
public sealed class LiveMetricTracker
{
    public IReadOnlyList<LiveMetricCard> Cards { get; private set; } = [];

    public IReadOnlyList<LiveMetricCard> Update(LiveSensorSnapshot snapshot) => throw new NotImplementedException();
}
