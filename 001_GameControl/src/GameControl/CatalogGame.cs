/*
 * Immutable record tying a game key and name to process names.
 */
namespace GameControl;

/// <summary>
/// Record equality compares the Processes array by reference, not by contents.
/// </summary>
public sealed record CatalogGame(string Key, string Name, string[] Processes);
