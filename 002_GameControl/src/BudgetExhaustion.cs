/*
 * Tracks one period when the daily budget has run out: when it began, a tamper-resistant latest
 * time, which action applies, and which games were already running at that start.
 */
using System.Text.Json.Serialization;

namespace GameControl;

public sealed class BudgetExhaustion
{
    /// <summary>
    /// Not serialized, so after a reload the first update adds no elapsed time.
    /// </summary>
    [JsonIgnore] double? previousUptime;

    public DateTimeOffset? BeganAt { get; set; }
    public DateTimeOffset? LatestAt { get; set; }
    public string Day { get; set; } = "";
    public string Action { get; set; } = "stop";
    public HashSet<string> Continuing { get; set; } = new();

    /// <summary>
    /// A remaining value other than zero, including null, clears the period. A change of day or
    /// action starts a new one.
    /// </summary>
    public void Update(string day,int? remaining,string action,DateTimeOffset now,double uptime,IEnumerable<string> running)
    {
        var current=running.ToHashSet();
        if(remaining!=0)
        {
            Day=day;Action=action;BeganAt=null;LatestAt=null;Continuing.Clear();previousUptime=null;
            return;
        }

        if(Day!=day||Action!=action||BeganAt==null)
        {
            Day=day;Action=action;BeganAt=now;LatestAt=now;Continuing=current;previousUptime=uptime;
        }

        double elapsed=previousUptime==null?0:Math.Max(0,uptime-previousUptime.Value);
        // For grace, LatestAt advances by the system uptime that has passed, never below the
        // clock. If it was 10:00, 60 seconds of uptime pass and the clock reads 9:58, it becomes
        // 10:01.
        DateTimeOffset earliest=(LatestAt??now).AddSeconds(elapsed);
        if(action=="grace")LatestAt=now>earliest?now:earliest;
        previousUptime=uptime;
        // Games that stop drop out of the set for good, so if they are restarted, ForceNow then
        // applies to them.
        Continuing.IntersectWith(current);
    }

    [JsonIgnore] public DateTimeOffset? Deadline => Action=="grace"&&BeganAt is {} began?began.AddMinutes(10):null;
    [JsonIgnore] public bool GraceExpired => Deadline is {} deadline&&LatestAt is {} latest&&latest>=deadline;
    public bool ForceNow(string identity)=>BeganAt!=null&&Action=="finish"&&!Continuing.Contains(identity);
}
