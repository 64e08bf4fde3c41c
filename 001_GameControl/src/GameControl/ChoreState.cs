/*
 * Describes timed stops and a weekly chore checklist; Blocks asks Today for the tasks of the local
 * weekday and checks each with Done, which counts completions only when CompletedDay equals the
 * local date, so a stale day leaves every task pending.
 */
namespace GameControl;

public record GameStop(string Id, string Action, DateTimeOffset StartsAt, DateTimeOffset EndsAt)
{
    /// <summary>
    /// Half-open interval: true at StartsAt, false from EndsAt on.
    /// </summary>
    public bool Active(DateTimeOffset now)
        => now >= StartsAt && now < EndsAt;
}

public record ChoreTask(string Id, int Day, string Label);

public record ChoreList(long Revision, string CompletedDay, string[] CompletedIds, ChoreTask[] Tasks)
{
    public ChoreTask[] Today(DateTimeOffset now, string timezone)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById(timezone);
        var local = TimeZoneInfo.ConvertTime(now, zone);
        // DayOfWeek counts Sunday as 0; this maps Monday to Saturday onto 1 to 6 and Sunday onto
        // 7, the range Validate accepts.
        var day = local.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)local.DayOfWeek;
        return Tasks.Where(t => t.Day == day).ToArray();
    }

    public bool Done(string id, DateTimeOffset now, string timezone)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById(timezone);
        var local = TimeZoneInfo.ConvertTime(now, zone).ToString("yyyy-MM-dd");
        return local == CompletedDay && CompletedIds.Contains(id);
    }

    /// <summary>
    /// False when today has no tasks, since Any over none is false.
    /// </summary>
    public bool Blocks(DateTimeOffset now, string timezone)
        => Today(now, timezone).Any(t => !Done(t.Id, now, timezone));

    public void Validate()
    {
        if (Revision < 1 || Tasks == null || Tasks.Length > 70
            || CompletedIds == null || CompletedIds.Length > 70
            || !DateOnly.TryParseExact(CompletedDay, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _))
            throw new InvalidDataException("Invalid checklist");

        var ids = new HashSet<string>();
        foreach (var task in Tasks)
        {
            // Ids must be unique GUID strings; the set built here is reused below so completed ids
            // must name existing tasks.
            if (!Guid.TryParse(task.Id, out _) || !ids.Add(task.Id) || task.Day < 1 || task.Day > 7
                || string.IsNullOrWhiteSpace(task.Label) || task.Label.Length > 160)
                throw new InvalidDataException("Invalid checklist task");
        }
        if (CompletedIds.Any(id => !ids.Contains(id)) || CompletedIds.Distinct().Count() != CompletedIds.Length)
            throw new InvalidDataException("Invalid checklist completion");
    }
}
