namespace GameControl;

/// <summary>When does a rule next flip? Used for the tray's status window.</summary>
public static class ScheduleStatus
{
    /// <summary>
    /// The next time at/after <paramref name="now"/> (minute precision) at
    /// which the rule's state differs from its state right now;
    /// null if it never changes within the coming week. Considers the
    /// effective block (kids must see transitions caused by an active
    /// allowed_until extension) and countdown →blocked at OverrideUntil.
    /// </summary>
    public static DateTimeOffset? NextChange(
        Rule rule, DateTimeOffset now, string timezone)
    {
        // State at the exact moment; every later candidate is compared against this, not against
        // its neighbour.
        var current = PolicyEngine.IsAllowed(rule, now, timezone);

        // Longer jumps: countdown effect changes, override end, and an
        // extension end all flip the state outside the daily schedule.
        var longCandidates = new[] { rule.OverrideUntil, rule.AllowedUntil }
            .Where(x => x is not null && x.Value > now)
            .Select(x => x!.Value)
            .ToList();

        // Minute walk covers schedule boundaries.
        var cursor = DateTimeOffset.FromUnixTimeSeconds(
            (now.ToUnixTimeSeconds() / 60 + 1) * 60);
        // Eight days of minutes, so a weekly schedule's next boundary is found even when today's
        // matching day is a week away.
        for (var i = 0; i < 60 * 24 * 8; i++)
        {
            // Only the first schedule flip matters; later ones can never be the earliest change.
            if (PolicyEngine.IsAllowed(rule, cursor, timezone) != current)
            {
                longCandidates.Add(cursor);
                break;
            }
            cursor = cursor.AddMinutes(1);
        }

        // Checked in time order so the earliest real flip wins. An override or extension end that
        // leaves the state unchanged is skipped, for example when the schedule already blocks at
        // that moment.
        foreach (var candidate in longCandidates.Order())
        {
            if (PolicyEngine.IsAllowed(rule, candidate, timezone) != current)
            {
                return candidate;
            }
        }
        // No flip within the walk and no deadline that changes the state.
        return null;
    }
}
