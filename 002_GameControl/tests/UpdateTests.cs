using System.Diagnostics;
using GameControl;

public sealed class UpdateTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    static string ReleaseKey() => new StreamReader(typeof(PendingUpdate).Assembly.GetManifestResourceStream("Belvobex.ReleaseKey")!).ReadToEnd();

    // Left as AutomaticUpdate stages it: the downloaded setup beside the release the server signed.
    [Fact]
    public async Task StagedUpdateIsVerifiedAgainAndRefusedOnceItsFileChanged()
    {
        var setup = Path.Combine(dir, "Belvobex.Setup.exe");
        File.WriteAllText(setup, "setup 99");
        File.WriteAllText(Path.Combine(dir, "release.json"), UpdateServer.Release("99.0.0", setup));
        Assert.Equal("99.0.0", (await PendingUpdate.Verify(dir, ReleaseKey(), default)).Version);
        File.WriteAllText(setup, "setup 98");
        await Assert.ThrowsAsync<InvalidDataException>(() => PendingUpdate.Verify(dir, ReleaseKey(), default));
        // The running build, named in four parts, is no newer than itself.
        File.WriteAllText(Path.Combine(dir, "release.json"), UpdateServer.Release(DesktopRelease.CurrentVersion + ".1", setup));
        await Assert.ThrowsAsync<InvalidDataException>(() => PendingUpdate.Verify(dir, ReleaseKey(), default));
    }

    // A game the catalog names, in a session of its own as a desktop starts one: the idle check
    // reads every process, the test host's dotnet ones through the WMI stand-in too.
    [Fact]
    public void IdleCheckRefusesWhileAGameRuns()
    {
        var game = Path.Combine(dir, "craftsman");
        File.Copy("/bin/sleep", game);
        using var process = Process.Start("setsid", [game, "30"]);
        // setsid execs the game a moment after it starts.
        try { Assert.True(SpinWait.SpinUntil(UpdateActivity.HasPossibleGame, 5000)); }
        finally { process.Kill(); process.WaitForExit(); }
    }
}
