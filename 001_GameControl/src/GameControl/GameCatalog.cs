/*
 * Loads an embedded JSON game list once and answers lookups against it: which catalog games match
 * running process names, whether an executable counts as game runtime, and display names.
 * ProcessIndex is built from Games, so its initializer must stay below Games. Game keys compare
 * ordinally, process names case-insensitively.
 */
using System.Text.Json;

namespace GameControl;

public static class GameCatalog
{
    static Dictionary<string, CatalogGame> Load()
    {
        using var stream = typeof(GameCatalog).Assembly.GetManifestResourceStream("Belvobex.GameCatalog") ?? throw new InvalidDataException("Missing game catalog");
        // Duplicate game keys make ToDictionary throw, which fails the type's static
        // initialization.
        return (JsonSerializer.Deserialize<CatalogGame[]>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? []).ToDictionary(g => g.Key, StringComparer.Ordinal);
    }
    static readonly Dictionary<string, CatalogGame> Games = Load();
    /// <summary>
    /// Indexes by file name without extension, so "Game.exe" and "game" land under the same entry;
    /// one process name may map to several games, each listed once.
    /// </summary>
    static readonly Dictionary<string, CatalogGame[]> ProcessIndex = Games.Values.SelectMany(g => g.Processes.Select(p => (Path.GetFileNameWithoutExtension(p), Game: g))).GroupBy(x => x.Item1, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Select(x => x.Game).DistinctBy(x => x.Key).ToArray(), StringComparer.OrdinalIgnoreCase);
    public static IEnumerable<CatalogGame> All => Games.Values;
    /// <summary>
    /// Names are matched against the extensionless index; results stream lazily and each game key
    /// is yielded at most once across all names.
    /// </summary>
    public static IEnumerable<CatalogGame> MatchingProcesses(IEnumerable<string> names)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            if (ProcessIndex.TryGetValue(name, out var games))
                foreach (var g in games) if (found.Add(g.Key)) yield return g;
            // java and javaw are credited to a fixed catalog key, when the catalog has it, even
            // though no index entry matched them.
            if ((name.Equals("java", StringComparison.OrdinalIgnoreCase) || name.Equals("javaw", StringComparison.OrdinalIgnoreCase)) && Games.TryGetValue("minecraft", out var minecraft) && found.Add(minecraft.Key))
                yield return minecraft;
        }
    }
    /// <summary>
    /// Any executable other than the two named ones counts as game runtime. For dotnet.exe only one
    /// specific app qualifies, and only when the first .dll argument after the host token is the
    /// named DLL; a quoted host path followed by D:\g\tModLoader.dll gives that target and returns
    /// true.
    /// </summary>
    public static bool IsGameRuntime(string app, string executable, string commandLine)
    {
        var name = executable.Replace('\\', '/').Split('/').Last();
        if (name.Equals("busybox64.exe", StringComparison.OrdinalIgnoreCase)) return false;
        if (!name.Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)) return true;
        if (app != "game-1124349969906815007" || string.IsNullOrWhiteSpace(commandLine)) return false;
        // Quoted spans become one token without their quotes; everything else splits on
        // whitespace.
        string[] tokens = [.. System.Text.RegularExpressions.Regex.Matches(commandLine, "\"([^\"]+)\"|([^\\s]+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)];
        var target = tokens.Skip(1).FirstOrDefault(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
        return target?.Replace('\\', '/').Split('/').Last().Equals("tModLoader.dll", StringComparison.OrdinalIgnoreCase) == true;
    }
    public static bool RuntimeBlocksUpdate(string name, string commandLine)
    {
        // An empty or blank command line is treated as blocking.
        if (string.IsNullOrWhiteSpace(commandLine)) return true;
        if (name.Equals("dotnet", StringComparison.OrdinalIgnoreCase)) return IsGameRuntime("game-1124349969906815007", "dotnet.exe", commandLine);
        return commandLine.Contains("net.minecraft.client.main.Main", StringComparison.Ordinal);
    }

    public static bool Contains(string key) => key != null && Games.ContainsKey(key);
    public static string Name(string key) => key == "all_known" ? "All known games" : (Games.TryGetValue(key, out var game) ? game.Name : key);
    /// <summary>
    /// Compares against the full listed process strings, so extensions must match, unlike the
    /// extensionless index.
    /// </summary>
    public static bool Allows(string key, string process) => Games.TryGetValue(key, out var game) && game.Processes.Contains(process, StringComparer.OrdinalIgnoreCase);
}
