/*
 * Keeps a rolling list of at most 20 game notices from the last five minutes, plus one pending
 * stopping notice per process identity. Stopping records a closing or blocked notice. A later
 * Observe that no longer sees that identity turns it into a closed notice; with no pending notice,
 * it may record a budget-finished notice instead.
 */
namespace GameControl;

public record GameNotice(
    string Id,
    string App,
    string Reason,
    string Outcome,
    DateTimeOffset At,
    int? UsedSeconds,
    int? LimitMinutes);

public sealed class GameNotices
{
    private readonly Dictionary<string, GameNotice> pending = new();
    private readonly List<GameNotice> recent = [];
    private Dictionary<string, string> previous = [];
    private HashSet<string> previousEligible = [];

    public void Observe(
        Dictionary<string, string> active,
        DateTimeOffset now,
        bool finishExhausted,
        int? used,
        int? limit,
        HashSet<string>? eligible = null)
    {
        // Identities seen in the previous Observe but absent now have ended.
        foreach (var (identity, app) in previous.Where(p => !active.ContainsKey(p.Key)).ToArray())
        {
            // The closed notice gets a fresh Id and time but keeps the app, reason and usage of
            // the stopping notice.
            if (pending.Remove(identity, out var notice))
                Add(notice with { Id = Guid.NewGuid().ToString("N"), Outcome = "closed", At = now });
            else if (finishExhausted && previousEligible.Contains(identity))
                Add(new(Guid.NewGuid().ToString("N"), app, "budget", "finished",
                    now, used, limit));
        }
        previous = active;
        previousEligible = eligible ?? [];
        recent.RemoveAll(n => now - n.At > TimeSpan.FromMinutes(5));
    }

    public void Stopping(string identity, string app, string reason, bool immediate,
        DateTimeOffset now, int? used, int? limit)
    {
        // Repeated calls for one identity add nothing until RetainStopping or Observe removes its
        // pending entry.
        if (pending.ContainsKey(identity)) return;
        var notice = new GameNotice(Guid.NewGuid().ToString("N"), app, reason,
            immediate ? "blocked" : "closing", now, used, limit);
        pending[identity] = notice;
        Add(notice);
    }

    public void RetainStopping(IEnumerable<string> identities)
    {
        var keep = identities.ToHashSet();
        foreach (var key in pending.Keys.Where(k => !keep.Contains(k)).ToArray())
            pending.Remove(key);
    }

    private void Add(GameNotice notice)
    {
        recent.Add(notice);
        // Drops the oldest notice once 21 are held, keeping 20.
        if (recent.Count > 20) recent.RemoveAt(0);
    }

    public GameNotice[] Snapshot() => recent.ToArray();
}
