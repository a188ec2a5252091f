/*
 * Checks ProCommandLine. IsCommand is true only for the "--scan" argument. RunAsync returns exit
 * code 2 and writes no history when the LicenceClient has no licence file in its folder.
 */
using RigCheck.Licensing;
using Xunit;

namespace RigCheck.Tests;

public sealed class CommandLineTests
{
    [Fact]
    public void OnlyTheScanArgumentIsTheQuickCommand()
    {
        Assert.True(ProCommandLine.IsCommand(["--scan"]));
        Assert.False(ProCommandLine.IsCommand(["--tray"]));
        Assert.False(ProCommandLine.IsCommand([]));
    }

    [Fact]
    public async Task WithNoStoredLicenceTheCommandReturnsTwoAndSavesNothing()
    {
        // The ??= keeps a logger folder that another test already set and only creates one when
        // none is set.
        AppLogger.DirectoryOverride ??= Directory.CreateTempSubdirectory().FullName;
        var root = Directory.CreateTempSubdirectory().FullName;
        var store = new ProHistoryStore(Path.Combine(root, "history"));

        // No licence file, so the stored status is not activated and no server is asked.
        var code = await ProCommandLine.RunAsync(new LicenceClient(root, "http://localhost:9/"), store);

        Assert.Equal(2, code);
        Assert.Empty(await store.LoadHealthHistoryAsync());
        // The history folder is never created, so the command stopped before anything touched the
        // store.
        Assert.False(Directory.Exists(Path.Combine(root, "history")));
    }
}
