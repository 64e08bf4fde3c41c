using System.Collections.Concurrent;
using System.Text.Json;

namespace GameControl;

/// <summary>
/// Low-frequency catalog attribution, not process accounting: each healthy tick is
/// assigned to the catalog games observed both now and on the previous tick. The client owns
/// coarse game names/timestamps and no PID, title, path, or command line is persisted.
/// </summary>
public sealed class UsageHistory
{
    public string Collector { get; set; } = Guid.NewGuid().ToString();
    public List<UsageCounter> Counters { get; set; } = new();
    public long DeviceId { get; set; }
    string previousDay = "";
    HashSet<string> previousGames = new();
    double? previousUptime;

    public void Tick(DateTimeOffset now, string timezone, double uptime, IEnumerable<string> games)
    {
        // Throws if the timezone id is unknown; the day key is local to that zone.
        var day = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.FindSystemTimeZoneById(timezone)).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var current = games.ToHashSet(StringComparer.Ordinal);
        // Monotonic uptime, not subtraction of possibly corrected wall clocks.
        var seconds = previousUptime.HasValue ? uptime - previousUptime.Value : 0;
        // Intersection is only a proven overlap. Union would add a full-catalog second
        // to every session once any past sighting exists; disjoint transitions count
        // once only as `__total__`, without partitioning one process bucket among games.
        if (previousDay == day && seconds > 0 && seconds <= 6)
        {
            Add(day, "__observed__", seconds);
            // __total__ needs a game seen on both ticks, though not necessarily the same one.
            if (current.Count > 0 && previousGames.Count > 0)
            {
                Add(day, "__total__", seconds);
            }
            foreach (var game in current.Intersect(previousGames))
            {
                Add(day, game, seconds);
            }
        }
        // The baseline always advances, even when the interval was rejected.
        previousUptime = uptime; previousDay = day; previousGames = current;
        // Keeps 35 days including today; for 2024-03-10 the cutoff is 2024-02-05, and the ordinal
        // comparison works because the keys are fixed-width ISO dates.
        var cutoff = DateOnly.ParseExact(day, "yyyy-MM-dd").AddDays(-34).ToString("yyyy-MM-dd");
        // The newest days are kept first, so a cap of 1000 drops the oldest counters.
        Counters = Counters.Where(c => string.CompareOrdinal(c.Day, cutoff) >= 0).OrderByDescending(c => c.Day).ThenBy(c => c.App).Take(1000).ToList();
    }
    void Add(string day, string app, double seconds)
    {
        var counter = Counters.FirstOrDefault(c => c.Day == day && c.App == app);
        if (counter == null) { counter = new UsageCounter { Day = day, App = app }; Counters.Add(counter); }
        // A counter is capped at 90000 seconds, which is 25 hours and leaves margin for a day with
        // a DST fall-back.
        counter.Seconds = Math.Min(90000, counter.Seconds + seconds);
    }
    public object Report() => new { collector = Collector, usage = Counters.Select(c => new { day = c.Day, app = c.App, seconds = (int)Math.Floor(c.Seconds) }).ToArray() };

    public static UsageHistory Load(string path)
    {
        if (!File.Exists(path)) return new();
        var usage = JsonSerializer.Deserialize<UsageHistory>(File.ReadAllText(path)) ?? throw new InvalidDataException();
        // This applies the same limits as Tick, so a file breaking them is rejected instead of
        // trimmed.
        if (!Guid.TryParse(usage.Collector, out _) || usage.Counters.Count > 1000 || usage.Counters.Any(c => !DateOnly.TryParseExact(c.Day, "yyyy-MM-dd", out _) || !double.IsFinite(c.Seconds) || c.Seconds is < 0 or > 90000 || c.App.Length > 100)) throw new InvalidDataException();
        return usage;
    }
    public void Save(string path)
    {
        // Writing to a temporary file and then moving it means a crash never leaves a half-written
        // history at the path.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
public sealed class UsageCounter { public string Day { get; set; } = ""; public string App { get; set; } = ""; public double Seconds { get; set; } }
