using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameControl;

/// <summary>
/// Status snapshot written for the tray to display. Optional fields default to null so older
/// payloads still deserialize; SchemaVersion is always 1 when built by Create.
/// </summary>
public record DisplayStatus(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("updated_at")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("last_sync_at")] DateTimeOffset? LastSyncAt,
    [property: JsonPropertyName("timezone")] string? Timezone,
    [property: JsonPropertyName("rules")] DisplayRule[] Rules,
    [property: JsonPropertyName("has_policy")] bool HasPolicy,
    [property: JsonPropertyName("requests")] DisplayRequest[]? Requests = null,
    [property: JsonPropertyName("closing_games")] ClosingGame[]? ClosingGames = null,
    [property: JsonPropertyName("budget_remaining_seconds")] int? BudgetRemainingSeconds = null,
    [property: JsonPropertyName("running_games")] RunningGame[]? RunningGames = null,
    [property: JsonPropertyName("budget_scope")] string? BudgetScope = null,
    [property: JsonPropertyName("budget_action")] string? BudgetAction = null,
    [property: JsonPropertyName("budget_exhausted_at")] DateTimeOffset? BudgetExhaustedAt = null,
    [property: JsonPropertyName("budget_grace_ends_at")] DateTimeOffset? BudgetGraceEndsAt = null,
    [property: JsonPropertyName("budget_used_seconds")] int? BudgetUsedSeconds = null,
    [property: JsonPropertyName("budget_limit_minutes")] int? BudgetLimitMinutes = null,
    [property: JsonPropertyName("played_today")] PlayedGame[]? PlayedToday = null,
    [property: JsonPropertyName("notices")] GameNotice[]? Notices = null,
    [property: JsonPropertyName("chores")] ChoreList? Chores = null,
    [property: JsonPropertyName("budget_receipt_scope")] string? BudgetReceiptScope = null,
    [property: JsonPropertyName("budget_extra_minutes")] int? BudgetExtraMinutes = null,
    [property: JsonPropertyName("budget_day")] string? BudgetDay = null,
    [property: JsonPropertyName("subscription_state")] string? SubscriptionState = null,
    // Heads-up that a game ends in ~10 s, with dialog
    // copy. Null when no stop is imminent. Display-only; never gates the
    // stop enforcement itself.
    [property: JsonPropertyName("game_stop")] GameStop? GameStop = null)
{
    // Builds the snapshot from the local policy. With no policy, Rules is empty, HasPolicy is
    // false and every policy-derived budget field stays null.
    // FindSystemTimeZoneById throws if policy.Timezone is not a known zone id.
    public static DisplayStatus Create(
        Policy? policy,
        DateTimeOffset now,
        DateTimeOffset? sync,
        DisplayRequest[]? requests = null) =>
        new(
            SchemaVersion: 1,
            UpdatedAt: now,
            LastSyncAt: sync,
            Timezone: policy?.Timezone,
            Rules: policy?.Rules.Select(r => new DisplayRule(
                r.App, r.Mode, r.Start, r.End, r.Days, r.AllowedUntil, r.Windows,
                r.OverrideMode, r.OverrideUntil)).ToArray()
                ?? [],
            HasPolicy: policy is not null,
            Requests: requests,
            // Chores are not gated by the server-side expansion (no Usage
            // series on the agent), so they never land in closing_games.
            ClosingGames: null,
            Chores: policy?.Chores,
            // Same rule the server applies: extra_minutes counts
            // only while extra_day is still the local day.
            BudgetExtraMinutes: policy is null
                ? null
                : TimeZoneInfo.ConvertTime(
                    now,
                    TimeZoneInfo.FindSystemTimeZoneById(policy.Timezone)
                ).ToString("yyyy-MM-dd") == policy.DailyBudget?.ExtraDay
                    ? policy.DailyBudget!.ExtraMinutes
                    : 0,
            BudgetDay: policy is null
                ? null
                : TimeZoneInfo.ConvertTime(
                    now,
                    TimeZoneInfo.FindSystemTimeZoneById(policy.Timezone)
                ).ToString("yyyy-MM-dd"));
}
