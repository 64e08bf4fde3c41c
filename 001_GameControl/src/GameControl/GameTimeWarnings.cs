/*
 * Remembers which game-time warnings were already raised, so repeated caller polls fire each one
 * once: finish reminders every 900 units of uptime, the end notice once per start time and action,
 * the budget warning once per date of now, and closing warnings once per app and closing time.
 * Every check returns nothing when fresh is false.
 */
namespace GameControl;

public sealed class GameTimeWarnings
{
    /// <summary>
    /// Per app, the closing time last warned about; entries are removed once that time has passed.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> shown = new();
    private string? finishKey,
        budgetWarningDay,
        budgetEndKey;
    /// <summary>
    /// Uptime at which the next finish reminder is due; null until a qualifying call arms it.
    /// </summary>
    private double? nextFinishReminder;

    public string[] FinishReminders(
        DateTimeOffset? began,
        string action,
        int? remaining,
        IEnumerable<RunningGame> running,
        bool fresh,
        double uptime
    )
    {
        if (!fresh)
            return [];
        var apps = running
            .Where(g => g.UsesBudget && !g.HasExtraTime)
            .Select(g => g.App)
            .Distinct()
            .Order()
            .ToArray();
        // Any unmet condition clears the reminder state, so a later finish period starts a fresh
        // wait.
        if (action != "finish" || remaining != 0 || began is null || apps.Length == 0)
        {
            finishKey = null;
            nextFinishReminder = null;
            return [];
        }
        var key = began.Value.ToString("O");
        // A new start time arms the timer without reminding, so the first reminder comes 900 after
        // the finish state is first seen.
        if (key != finishKey || nextFinishReminder is null)
        {
            finishKey = key;
            nextFinishReminder = uptime + 900;
            return [];
        }
        if (uptime < nextFinishReminder)
            return [];
        nextFinishReminder = uptime + 900;
        return apps;
    }

    public bool ShouldNotifyEnd(DateTimeOffset? began, string action, bool fresh)
    {
        if (!fresh || began is null)
            return false;
        var key = $"{began:O}:{action}";
        if (key == budgetEndKey)
            return false;
        budgetEndKey = key;
        return true;
    }

    public bool ShouldNotifyBudget(int? seconds, DateTimeOffset now, bool fresh)
    {
        var day = now.ToString("yyyy-MM-dd");
        // Only a remaining time of 1 to 300 seconds warns.
        if (!fresh || seconds is null or <= 0 or > 300 || budgetWarningDay == day)
            return false;
        budgetWarningDay = day;
        return true;
    }

    public bool ShouldNotify(
        string app,
        DateTimeOffset? closing,
        DateTimeOffset now,
        bool fresh,
        bool allowed
    )
    {
        foreach (var key in shown.Where(x => x.Value <= now).Select(x => x.Key).ToArray())
            shown.Remove(key);
        // Warns only when closing lies within the next five minutes: with now at 10:00, 10:04
        // passes and 10:06 does not.
        if (!fresh || !allowed || closing is null || closing <= now || closing - now > TimeSpan.FromMinutes(5))
            return false;
        if (shown.TryGetValue(app, out var current) && current == closing)
            return false;
        shown[app] = closing.Value;
        return true;
    }
}
