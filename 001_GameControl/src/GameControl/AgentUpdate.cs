/*
 * Plain records carry a device's connection settings, a signed payload envelope and the policy
 * with its rules and optional budget, schedule, chores and stop settings; only BudgetLimit holds
 * logic, turning a moment and the policy timezone into that local day's allowed minutes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameControl;

public record Connection(int SchemaVersion, long DeviceId, string PolicyUrl, string Token, string PublicKey);
public record Envelope(string Payload, string Signature, string Algorithm);
public record BudgetLimit(
    int WeekdayMinutes,
    int WeekendMinutes,
    string Scope = "selected",
    string Action = "stop",
    int ExtraMinutes = 0,
    string? ExtraDay = null)
{
    public int Minutes(DateTimeOffset now, string timezone)
    {
        var local = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.FindSystemTimeZoneById(timezone));
        var weekend =
            local.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
        // Example: WeekdayMinutes 60 plus ExtraMinutes 30 on a matching ExtraDay gives 90, while
        // an ExtraMinutes of -90 would clamp to 0.
        return Math.Max(
            0,
            (weekend ? WeekendMinutes : WeekdayMinutes)
                + (local.ToString("yyyy-MM-dd") == ExtraDay ? ExtraMinutes : 0)
        );
    }
}
public record Policy(int SchemaVersion, long DeviceId, DateTimeOffset IssuedAt, string Timezone, int PollSeconds, Rule[] Rules, BudgetLimit? DailyBudget = null, TemporarySchedule? TemporarySchedule = null, ChoreList? Chores = null, GameStop? GameStop = null);
