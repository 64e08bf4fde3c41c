/*
 * A game's rule: its processes, schedule mode and hours, plus optional extra time, windows and
 * override.
 */
namespace GameControl;

public record Rule(string App, string[] Processes, string Mode, string Start, string End, int[] Days,
    DateTimeOffset? AllowedUntil = null, TimeWindow[]? Windows = null,
    string? OverrideMode = null, DateTimeOffset? OverrideUntil = null);
