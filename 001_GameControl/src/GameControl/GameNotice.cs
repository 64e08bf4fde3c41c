/*
 * Tracks game stops and emits short-lived notices. A caller reports stops through Stopping, then
 * passes each poll's active identity-to-app map to Observe, which turns vanished identities into
 * closed or budget-finished notices. RetainStopping drops pending stops the caller no longer
 * lists.
 */
namespace GameControl;

public record PlayedGame(string App, int Seconds);
public record GameNotice(string Id, string App, string Reason, string Outcome, DateTimeOffset At, int? UsedSeconds, int? LimitMinutes);

public sealed class GameNotices
{
    readonly Dictionary<string, GameNotice> pending = [];
    readonly List<GameNotice> recent = [];
    Dictionary<string, string> previous = [];
    HashSet<string> previousEligible = [];

    public void Observe(Dictionary<string, string> active, DateTimeOffset now, bool finishExhausted, int? used, int? limit, HashSet<string>? eligible = null)
    {
        // An identity with a pending stop gets a closed copy; otherwise it yields a finished
        // notice only when finishExhausted is set and it was eligible on the previous call.
        foreach (var game in previous.Where(p => !active.ContainsKey(p.Key)))
        {
            var (identity, app) = game;
            if (pending.Remove(identity, out var stopping))
                Add(stopping with { Id = Guid.NewGuid().ToString("N"), Outcome = "closed", At = now });
            else if (finishExhausted && previousEligible.Contains(identity))
                Add(new GameNotice(Guid.NewGuid().ToString("N"), app, "budget", "finished", now, used, limit));
        }
        // Keeps the caller's dictionary itself, so changing it afterwards alters the next
        // comparison.
        previous = active;
        previousEligible = eligible ?? [];
        recent.RemoveAll(n => now - n.At > TimeSpan.FromMinutes(5));
    }

    public void Stopping(string identity, string app, string reason, bool immediate, DateTimeOffset now, int? used, int? limit)
    {
        // At most one pending stop per identity; repeat calls add nothing.
        if (pending.ContainsKey(identity)) return;
        var notice = new GameNotice(Guid.NewGuid().ToString("N"), app, reason, immediate ? "blocked" : "closing", now, used, limit);
        pending[identity] = notice;
        Add(notice);
    }

    public void RetainStopping(IEnumerable<string> identities)
    {
        var keep = identities.ToHashSet();
        // Keys are copied to an array first because removing while enumerating the dictionary
        // would throw.
        foreach (var key in pending.Keys.Where(k => !keep.Contains(k)).ToArray()) pending.Remove(key);
    }

    void Add(GameNotice notice)
    {
        recent.Add(notice);
        // Keeps only the 20 newest notices; age pruning happens only in Observe.
        if (recent.Count > 20) recent.RemoveAt(0);
    }

    public GameNotice[] Snapshot() => [.. recent];
}
