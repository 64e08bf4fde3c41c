/*
 * Runs save on the first call, then at most once per 15 units of uptime.
 */
namespace GameControl;

public sealed class HistoryCheckpoint
{
    private double next = double.NegativeInfinity;

    public void SaveWhenDue(double uptime, Action save)
    {
        if (uptime < next)
        {
            return;
        }
        save();
        next = uptime + 15;
    }
}
