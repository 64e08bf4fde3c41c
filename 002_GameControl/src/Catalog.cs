/*
 * Loads a game catalog once, from an embedded JSON resource, when the class is first used, and
 * indexes it by key and by process name. MatchingProcesses turns running process names into
 * catalog games through the process index. IsGameRuntime and RuntimeBlocksUpdate look at
 * executables and command lines for host runtimes such as java or dotnet.
 */
namespace GameControl;

using System.Text.Json;
using System.Text.RegularExpressions;

public static class GameCatalog
{
    /// <summary>
    /// Null JSON yields an empty catalog. ToDictionary throws on two entries with the same key, so
    /// keys must be unique, and they compare case-sensitively.
    /// </summary>
    private static Dictionary<string, CatalogGame> Load()
    {
        using var stream = typeof(GameCatalog).Assembly
            .GetManifestResourceStream("Belvobex.GameCatalog")
            ?? throw new InvalidDataException("Missing game catalog");
        var games = JsonSerializer.Deserialize<CatalogGame[]>(
            stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? [];
        return games.ToDictionary(g => g.Key, StringComparer.Ordinal);
    }

    /// <summary>
    /// Must stay above ProcessIndex, because static initializers run in textual order and the index
    /// reads Games.
    /// </summary>
    private static readonly Dictionary<string, CatalogGame> Games = Load();
    public static IEnumerable<CatalogGame> All => Games.Values;
    /// <summary>
    /// Maps each process file name, without extension and case-insensitively, to the games listing
    /// it, deduplicated by key; "Game.exe" and "game" in one entry both land under "game" once.
    /// </summary>
    private static readonly Dictionary<string, CatalogGame[]> ProcessIndex = Games.Values
        .SelectMany(g => g.Processes.Select(p => (Path.GetFileNameWithoutExtension(p), g)))
        .GroupBy(x => x.Item1, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(
            g => g.Key,
            g => g.Select(x => x.g).DistinctBy(g => g.Key).ToArray(),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lazy. The found set yields each game at most once across all names, including the minecraft
    /// entry that java or javaw adds when the catalog has that key.
    /// </summary>
    public static IEnumerable<CatalogGame> MatchingProcesses(IEnumerable<string> names)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            if (ProcessIndex.TryGetValue(name, out var exact))
                foreach (var game in exact)
                    if (found.Add(game.Key)) yield return game;
            if ((name.Equals("java", StringComparison.OrdinalIgnoreCase)
                 || name.Equals("javaw", StringComparison.OrdinalIgnoreCase))
                && Games.TryGetValue("minecraft", out var minecraft)
                && found.Add(minecraft.Key))
                yield return minecraft;
        }
    }

    /// <summary>
    /// Decided on the last path segment: busybox64.exe is never a game runtime, and any other
    /// executable except dotnet.exe always is. dotnet.exe counts only for the one app key below,
    /// and only when its first .dll argument is tModLoader.dll.
    /// </summary>
    public static bool IsGameRuntime(string app, string executable, string commandLine)
    {
        var final = executable.Replace('\\', '/').Split('/').Last();
        if (final.Equals("busybox64.exe", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!final.Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            return true;
        if (app != "game-1124349969906815007" || string.IsNullOrWhiteSpace(commandLine)) return false;
        // Tokens are quoted strings or runs without whitespace, and Skip(1) drops the program
        // itself; "\"C:\\dotnet\\dotnet.exe\" tModLoader.dll -server" gives tModLoader.dll and
        // -server.
        var arguments = Regex.Matches(commandLine, "\"([^\"]+)\"|([^\\s]+)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .Skip(1);
        var assembly = arguments.FirstOrDefault(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
        return assembly is not null
            && assembly.Replace('\\', '/').Split('/').Last()
                .Equals("tModLoader.dll", StringComparison.OrdinalIgnoreCase);
    }

    public static bool RuntimeBlocksUpdate(string name, string commandLine)
    {
        // A missing or blank command line is treated as blocking.
        if (string.IsNullOrWhiteSpace(commandLine)) return true;
        if (name.Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            return IsGameRuntime("game-1124349969906815007", "dotnet.exe", commandLine);
        return commandLine.Contains("net.minecraft.client.main.Main", StringComparison.Ordinal);
    }

    public static bool Contains(string key) => key is not null && Games.ContainsKey(key);
    public static string Name(string key) => key == "all_known" ? "All known games"
        : Games.TryGetValue(key, out var game) ? game.Name : key;

    /// <summary>
    /// Unlike ProcessIndex, this compares the full stored process string, extension included.
    /// </summary>
    public static bool Allows(string key, string process) =>
        Games.TryGetValue(key, out var game) &&
        game.Processes.Contains(process, StringComparer.OrdinalIgnoreCase);
}

public record PlayedGame(string App, int Seconds);
