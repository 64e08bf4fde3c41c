/*
 * Starts the tray three times: while the first runs, a second copy must exit within ten seconds,
 * and once the first is killed a new one must stay up.
 */
using System.Diagnostics;

public sealed class ProgramTests
{
    static readonly string Tray = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelvobexTray.exe");

    [Fact]
    public void KeepsOneTrayPerUser()
    {
        using var first = Process.Start("mono", Tray)!;
        try
        {
            Assert.False(first.WaitForExit(3000));
            using var second = Process.Start("mono", Tray)!;
            Assert.True(second.WaitForExit(10000));
        }
        finally { first.Kill(); first.WaitForExit(); }
        // Once the first has exited, a new tray runs.
        using var third = Process.Start("mono", Tray)!;
        try { Assert.False(third.WaitForExit(3000)); }
        finally { third.Kill(); }
    }
}
