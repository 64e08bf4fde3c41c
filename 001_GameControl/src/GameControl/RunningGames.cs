/*
 * Records for running games and for closing games, the latter holding a process id and UTC start
 * ticks.
 */
namespace GameControl;

public record RunningGame(string App, bool UsesBudget, bool HasExtraTime = false);
public record ClosingGame(string App, int ProcessId, long StartedAtUtcTicks);
