/*
 * Tests whether a directory accepts a temporary file that the system deletes when it is closed.
 */
namespace RigCheck;

public static class ProStressTestService
{
    /// <summary>Whether a file can be created and deleted in the directory.</summary>
    public static bool IsWritable(string directory)
    {
        try
        {
            var probe = Path.Combine(directory, $"rigcheck-pro-probe-{Guid.NewGuid():N}.tmp");
            using (File.Create(probe, 1, FileOptions.DeleteOnClose)) { }
            // The file is gone only if creating it and deleting it on close both worked.
            return !File.Exists(probe);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
