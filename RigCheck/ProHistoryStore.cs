/*
 * Stores health snapshots, benchmark results, a hardware fingerprint list and a single baseline
 * snapshot as indented JSON files in one root directory. Every public call runs inside Locked,
 * which admits one caller at a time per instance, so a save's read-merge-write sequence cannot
 * interleave with another load or save. Each list save reads the whole stored list, merges it in
 * memory, trims it and writes it back through a temporary file. A file that fails to parse is
 * logged, renamed with a .bad suffix, and then treated as empty or absent.
 */
using System.Text.Json;

namespace RigCheck;

public sealed class ProHistoryStore
{
    public ProHistoryStore() : this(AppIdentity.LocalDataDirectory) { }
    internal ProHistoryStore(string root) => _root = root;

    public Task<IReadOnlyList<HealthSnapshot>> LoadHealthHistoryAsync(CancellationToken ct = default) =>
        Locked(() => LoadList<HealthSnapshot>(HealthFile, ct), ct);

    public Task SaveHealthSnapshotAsync(HealthSnapshot snapshot, CancellationToken ct = default) =>
        Locked(async () =>
        {
            // Appending, taking the newest MaximumHealthSnapshots by RecordedAt and then
            // re-sorting oldest first means that with 365 stored, saving one more drops the
            // oldest.
            var values = (await LoadList<HealthSnapshot>(HealthFile, ct)).Append(snapshot)
                .OrderByDescending(x => x.RecordedAt).Take(MaximumHealthSnapshots)
                .OrderBy(x => x.RecordedAt).ToList();
            await Save(HealthFile, values, ct);
            return true;
        }, ct);

    public Task<IReadOnlyList<BenchmarkResult>> LoadBenchmarksAsync(CancellationToken ct = default) =>
        Locked(() => LoadList<BenchmarkResult>(BenchmarkFile, ct), ct);

    public Task SaveBenchmarksAsync(IEnumerable<BenchmarkResult> results, CancellationToken ct = default) =>
        Locked(async () =>
        {
            // Results with a Score of zero or below are discarded before the merge. The newest 500
            // by RecordedAt are kept and stored oldest first.
            var values = (await LoadList<BenchmarkResult>(BenchmarkFile, ct)).Concat(results.Where(r => r.Score > 0))
                .OrderByDescending(x => x.RecordedAt).Take(MaximumBenchmarks)
                .OrderBy(x => x.RecordedAt).ToList();
            await Save(BenchmarkFile, values, ct);
            return true;
        }, ct);

    public Task<IReadOnlyList<string>> LoadHardwareFingerprintAsync(CancellationToken ct = default) =>
        Locked(() => LoadList<string>(FingerprintFile, ct), ct);

    public Task SaveHardwareFingerprintAsync(IEnumerable<string> values, CancellationToken ct = default) =>
        Locked(async () => { await Save(FingerprintFile, values.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(), ct); return true; }, ct);

    public Task<HealthSnapshot?> LoadBaselineAsync(CancellationToken ct = default) =>
        Locked<HealthSnapshot?>(async () =>
        {
            var path = Path.Combine(_root, BaselineFile);
            if (!File.Exists(path)) return null;
            try { await using var stream = File.OpenRead(path); return await JsonSerializer.DeserializeAsync<HealthSnapshot>(stream, Json, ct); }
            catch (JsonException ex) { AppLogger.Error("Load baseline", ex); KeepAside(path); return null; }
        }, ct);

    public Task SaveBaselineAsync(HealthSnapshot snapshot, CancellationToken ct = default) =>
        Locked(async () => { await Save(BaselineFile, snapshot, ct); return true; }, ct);

    public Task ClearBaselineAsync(CancellationToken ct = default) =>
        Locked(() => { File.Delete(Path.Combine(_root, BaselineFile)); return Task.FromResult(true); }, ct);

    /// <summary>
    /// The token only cancels the wait for the gate, not the action itself. The finally block
    /// releases the gate even when the action throws, so a failed call does not block later ones.
    /// </summary>
    private async Task<T> Locked<T>(Func<Task<T>> action, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try { return await action(); }
        finally { _gate.Release(); }
    }

    private async Task<IReadOnlyList<T>> LoadList<T>(string file, CancellationToken ct)
    {
        var path = Path.Combine(_root, file);
        if (!File.Exists(path)) return Array.Empty<T>();
        // A file containing JSON null yields an empty list instead of null.
        try { await using var stream = File.OpenRead(path); return await JsonSerializer.DeserializeAsync<List<T>>(stream, Json, ct) ?? new(); }
        catch (JsonException ex) { AppLogger.Error($"Load {file}", ex); KeepAside(path); return Array.Empty<T>(); }
    }

    private async Task Save<T>(string file, T value, CancellationToken ct)
    {
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, file);
        var temp = path + ".tmp";
        // The JSON is written to a .tmp sibling first and then moved over the target with
        // overwrite, so a write that fails partway leaves the previous file intact.
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(value, Json), ct);
        File.Move(temp, path, true);
    }

    private static void KeepAside(string path)
    {
        // A previous .bad copy is overwritten. If the rename fails, the error is only logged and
        // the damaged file stays in place for the next load.
        try { File.Move(path, path + ".bad", true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLogger.Error("Keep damaged history file", ex); }
    }

    internal const int MaximumHealthSnapshots = 365, MaximumBenchmarks = 500;
    private const string HealthFile = "health-history.json", BenchmarkFile = "benchmark-history.json";
    private const string FingerprintFile = "hardware-fingerprint.json", BaselineFile = "comparison-baseline.json";
    private readonly string _root;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
