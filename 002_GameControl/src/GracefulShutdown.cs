/*
 * Gives each blocked process, keyed by pid and start value, a 30-second grace window before
 * ShouldForce returns true.
 */
namespace GameControl;

public sealed class GracefulShutdown
{
    public const long GraceMilliseconds = 30_000;
    private readonly Dictionary<(int Pid, long Start), long> pending = new();

    public bool ShouldForce(int pid, long start, long monotonicNow)
    {
        var key = (pid, start);
        // The first sighting starts the timer; if it started at 1000, a call at 31000 returns
        // true.
        if (!pending.TryGetValue(key, out var startedAt))
        {
            pending[key] = monotonicNow;
            return false;
        }
        return monotonicNow - startedAt >= GraceMilliseconds;
    }

    /// <summary>
    /// A dropped key restarts its grace window if it is blocked again.
    /// </summary>
    public void RetainOnly(HashSet<(int Pid, long Start)> blocked)
    {
        foreach (var key in pending.Keys.Where(k => !blocked.Contains(k)).ToArray())
            pending.Remove(key);
    }
}
