/*
 * Records for temporary schedules with rules and an optional budget, and weekly time windows.
 */
using System.Text.Json;

namespace GameControl;

public record TemporarySchedule(DateTimeOffset StartsAt, DateTimeOffset EndsAt, Rule[] Rules,
    BudgetLimit? DailyBudget = null);

public record TimeWindow(string Start, string End, int[] Days);
