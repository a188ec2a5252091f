/*
 * Runs a one-shot hardware benchmark on a background task and returns BenchmarkResult records that
 * all carry the same start time. RunAsync measures SHA-256 throughput on one thread, then on every
 * logical processor, then times repeated copies of a 256 MB buffer, and ends with RunDriveTest's
 * sequential write and read of 1 GB on the Windows drive. Each loop checks the cancellation token,
 * so a cancel ends the task with OperationCanceledException. CompareToHistory is called
 * separately: it labels fresh results against the average of up to ten earlier ones.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace RigCheck;

public sealed class ProBenchmarkService
{
    internal const string CpuSingle = "CPU single core", CpuAll = "CPU all cores", MemoryCopy = "Memory copy", DriveWrite = "Windows drive write", DriveRead = "Windows drive read";

    public Task<IReadOnlyList<BenchmarkResult>> RunAsync(CancellationToken ct = default) => Task.Run<IReadOnlyList<BenchmarkResult>>(() => {
        var results = new List<BenchmarkResult>();
        var now = DateTimeOffset.Now;
        var data = new byte[1024 * 1024];
        RandomNumberGenerator.Fill(data);
        // Untimed 64-pass warm-up; its count is thrown away before the stopwatch starts.
        HashMegabytes(data, 64, ct);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var megabytes = HashMegabytes(data, 2048, ct);
        results.Add(new(CpuSingle, megabytes / sw.Elapsed.TotalSeconds, "MB/s SHA-256", null, null, "", now));
        var threads = Environment.ProcessorCount;
        sw.Restart();
        long total = 0;
        Parallel.For(0, threads, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = threads }, _ => {
            // Each worker hashes its own copy because HashMegabytes writes into the buffer it is
            // given.
            var local = (byte[])data.Clone();
            Interlocked.Add(ref total, HashMegabytes(local, 1024, ct));
        });
        // Total is threads times 1024, so 8 threads give 8192 MB over the elapsed wall time.
        results.Add(new(CpuAll, total / sw.Elapsed.TotalSeconds, "MB/s SHA-256", null, null, "", now));
        const int memoryMb = 256;
        try
        {
            var source = GC.AllocateUninitializedArray<byte>(memoryMb * 1024 * 1024, pinned: false);
            var destination = GC.AllocateUninitializedArray<byte>(memoryMb * 1024 * 1024, pinned: false);
            Array.Fill(source, (byte)0x5A);
            Array.Clear(destination);
            sw.Restart();
            for (int i = 0; i < 24; i++) { ct.ThrowIfCancellationRequested(); source.AsSpan().CopyTo(destination); }
            // 24 copies of 256 MB is 6144 MB; bytes per second divided by 2^30 gives GB/s, so 6 GB
            // in 2 s reports 3.
            results.Add(new(MemoryCopy, memoryMb * 24L * 1024 * 1024 / sw.Elapsed.TotalSeconds / (1024.0 * 1024 * 1024), "GB/s copied", null, null, "", now));
        }
        catch (OutOfMemoryException)
        {
            // Two 256 MB arrays make up the 512 MB named in the message.
            results.Add(new(MemoryCopy, 0, "GB/s copied", null, null, "Skipped: not enough free memory (512 MB needed). Close other apps and run it again.", now));
        }
        results.AddRange(RunDriveTest(now, ct));
        return results;
    }, ct);

    private static long HashMegabytes(byte[] data, int megabytes, CancellationToken ct)
    {
        Span<byte> digest = stackalloc byte[32];
        for (int i = 0; i < megabytes; i++)
        {
            // Checks cancellation on every 16th pass, at i = 0, 16, 32 and so on.
            if ((i & 15) == 0) ct.ThrowIfCancellationRequested();
            SHA256.HashData(data, digest);
            // Feeding a digest byte back into the buffer makes each pass hash different input; the
            // modulo wraps the index within the 1 MB buffer.
            data[i % data.Length] ^= digest[0];
        }
        // Each pass hashes the whole 1 MB buffer, so the pass count is the megabyte count.
        return megabytes;
    }

    // Unbuffered IO: every byte really hits the disk, not the Windows file cache.
    private const FileOptions NoBuffering = (FileOptions)0x20000000;
    /// <summary>
    /// 4 MB blocks over 1 GB give 256 writes and 256 reads.
    /// </summary>
    private const int IoBlock = 4 * 1024 * 1024;
    private const long IoTotal = 1L << 30;

    private unsafe static List<BenchmarkResult> RunDriveTest(DateTimeOffset now, CancellationToken ct)
    {
        // Prefer %SystemRoot%\Temp, fall back to the user's temp folder.
        var windowsTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
        var dir = Directory.Exists(windowsTemp) && ProStressTestService.IsWritable(windowsTemp) ? windowsTemp : Path.GetTempPath();
        // Requires four times the test size free, though only 1 GB is written.
        if (new DriveInfo(Path.GetPathRoot(dir)!).AvailableFreeSpace < IoTotal * 4)
            return [new BenchmarkResult(DriveWrite, 0, "MB/s", null, null, "Skipped: less than 4 GB free on the Windows drive", now)];

        var path = Path.Combine(dir, $"rigcheck-pro-bench-{Guid.NewGuid():N}.bin");
        // 4 KB-aligned buffer, required by NO_BUFFERING
        var raw = (byte*)NativeMemory.AlignedAlloc(IoBlock, 4096);
        double writeMb = 0, readMb = 0;
        bool cached = false;
        try
        {
            var block = new Span<byte>(raw, IoBlock);
            RandomNumberGenerator.Fill(block);

            SafeFileHandle handle;
            // DeleteOnClose removes the file when the handle closes; the File.Delete in finally
            // covers cases where it remains.
            try { handle = File.OpenHandle(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, NoBuffering | FileOptions.WriteThrough | FileOptions.DeleteOnClose); }
            catch (ArgumentException)
            {
                handle = File.OpenHandle(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, FileOptions.WriteThrough | FileOptions.DeleteOnClose);
                // The fallback handle goes through the file cache, which the note at the end
                // reports.
                cached = true;
            } // some network drives reject NO_BUFFERING
            using (handle)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                for (long offset = 0; offset < IoTotal; offset += IoBlock) { ct.ThrowIfCancellationRequested(); RandomAccess.Write(handle, block, offset); }
                // 1 GB written in 2 s gives 1073741824 / 2 / 1048576 = 512 MB/s.
                writeMb = IoTotal / sw.Elapsed.TotalSeconds / (1024 * 1024);
                sw.Restart();
                for (long offset = 0; offset < IoTotal; offset += IoBlock) { ct.ThrowIfCancellationRequested(); RandomAccess.Read(handle, block, offset); }
                readMb = IoTotal / sw.Elapsed.TotalSeconds / (1024 * 1024);
            }
        }
        finally
        {
            NativeMemory.AlignedFree(raw);
            try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        var note = cached ? "Read may include Windows file cache" : "";
        return [new(DriveWrite, writeMb, "MB/s", null, null, note, now), new(DriveRead, readMb, "MB/s", null, null, note, now)];
    }

    public static IReadOnlyList<BenchmarkResult> CompareToHistory(IReadOnlyList<BenchmarkResult> current, IReadOnlyList<BenchmarkResult> history)
        => current.Select(c => {
            // Skipped results, which have score 0, pass through unchanged.
            if (c.Score <= 0) return c;
            // Only earlier, positive runs with the same name and unit count, newest ten first.
            var prior = history.Where(h => h.Name == c.Name && h.Unit == c.Unit && h.Score > 0 && h.RecordedAt < c.RecordedAt)
                .OrderByDescending(h => h.RecordedAt).Take(10).ToList();
            var prefix = string.IsNullOrEmpty(c.Verdict) ? "" : c.Verdict + ". ";
            // Zero or one prior run reports "1 of 3" or "2 of 3".
            if (prior.Count < 2) return c with { Verdict = prefix + $"Learning this PC's normal range ({prior.Count + 1} of 3 runs)" };
            var typical = prior.Average(x => x.Score);
            // The band is ±10% of the average: typical 500 gives 450 to 550, and a score of 400
            // reads "20% slower".
            var low = typical * 0.90; var high = typical * 1.10;
            var verdict = c.Score < low ? $"{(typical - c.Score) / typical:P0} slower than this PC's normal"
                : c.Score > high ? $"{(c.Score - typical) / typical:P0} faster than this PC's normal" : "Within this PC's normal range";
            return c with { ExpectedLow = low, ExpectedHigh = high, Verdict = prefix + verdict };
        }).ToList();
}
