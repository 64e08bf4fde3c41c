using System.Diagnostics;
using GameControl;

public sealed class UpdateTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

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
