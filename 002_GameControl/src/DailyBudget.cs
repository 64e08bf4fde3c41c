/*
 * Keeps the play time used on one calendar day in a given time zone, counted from system uptime
 * between closely spaced ticks, and persists it as JSON.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameControl;

public sealed class DailyBudget
{
    public string Day { get; set; } = "";
    public double UsedSeconds { get; set; }
    public BudgetExhaustion ManualStop { get; set; } = new();
    public BudgetExhaustion Exhaustion { get; set; } = new();
    /// <summary>
    /// Private fields are not serialized by System.Text.Json, so the first tick after a reload
    /// counts nothing.
    /// </summary>
    double? previousUptime;
    bool wasPlaying;

    public void Tick(DateTimeOffset now, string timezone, double uptime, bool playing)
    {
        string today=TimeZoneInfo.ConvertTime(now,TimeZoneInfo.FindSystemTimeZoneById(timezone)).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
        // A yyyy-MM-dd text sorts like the date, so only a later day resets usage; setting the
        // clock back does not.
        if(string.CompareOrdinal(today,Day)>0)
        {
            Day=today;UsedSeconds=0;previousUptime=null;
        }
        double elapsed=previousUptime==null?0:uptime-previousUptime.Value;
        // Time is counted only if play ran through both ticks and the gap was at most 6 seconds,
        // so sleep or missed ticks add nothing.
        if(wasPlaying&&playing&&elapsed>0&&elapsed<=6)UsedSeconds=Math.Min(86400,UsedSeconds+elapsed);
        previousUptime=uptime;wasPlaying=playing;
    }

    /// <summary>
    /// Used time is rounded up: for 60 minutes and 100.2 seconds used, the result is 3600 - 101 =
    /// 3499.
    /// </summary>
    public int Remaining(int minutes)=>Math.Max(0,minutes*60-(int)Math.Ceiling(UsedSeconds));

    public static DailyBudget Load(string path)
    {
        if(!File.Exists(path))return new();
        var value=JsonSerializer.Deserialize<DailyBudget>(File.ReadAllText(path))??throw new InvalidDataException("Budget state missing");
        if(!DateOnly.TryParseExact(value.Day,"yyyy-MM-dd",out _)
            ||!double.IsFinite(value.UsedSeconds)||value.UsedSeconds is <0 or >86400)
            throw new InvalidDataException("Budget state invalid");
        return value;
    }
    public void Save(string path)
    {
        // The full text goes to a temporary file first, and the real file is replaced only after
        // it has been written.
        File.WriteAllText(path+".tmp",JsonSerializer.Serialize(this));
        File.Move(path+".tmp",path,true);
    }
}
