/*
 * Holds one app's displayed rule and converts it into a Rule.
 */
using System;

namespace GameControl;

public record DisplayRule(string App, string Mode, string Start, string End, int[] Days, DateTimeOffset? AllowedUntil = null, TimeWindow[] Windows = null, string OverrideMode = null, DateTimeOffset? OverrideUntil = null, bool BudgetBlocked = false)
{
    /// <summary>
    /// BudgetBlocked is not carried over, and the second Rule argument is always an empty array.
    /// </summary>
    public Rule AsRule() => new Rule(App, Array.Empty<string>(), Mode, Start, End, Days, AllowedUntil, Windows, OverrideMode, OverrideUntil);
}
