/*
 * Verifies a signed policy envelope and decides whether an app may run at a given moment. Verify
 * caps the input size, reads the JSON envelope, and checks an RS256 signature over the decoded
 * payload with the connection's PEM public key. Only after that does it deserialize the policy and
 * bound-check its temporary schedule, game stop, chores and rules. Effective swaps in a temporary
 * schedule while it is active, RuleFor finds an app's rule or the shared all_known rule, and
 * IsAllowed applies overrides, extra time, mode and time windows in the policy's time zone.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameControl;
public static class PolicyEngine {
    /// <summary>
    /// Snake_case, exact-case names, and unknown fields rejected; RequestPipe reads its requests
    /// with these same options.
    /// </summary>
    public static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower,PropertyNameCaseInsensitive=false,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
    public static Policy Verify(string input,Connection connection,DateTimeOffset? minimumIssuedAt=null){
        // Checked before any parsing, so oversized text never reaches the deserializer.
        if(input.Length>262144)throw new InvalidDataException("Policy too large");
        var envelope=JsonSerializer.Deserialize<Envelope>(input,Json)??throw new InvalidDataException("Missing envelope");
        if(envelope.Algorithm!="RS256")throw new InvalidDataException("Unsupported signature algorithm");
        var raw=Convert.FromBase64String(envelope.Payload);
        var signature=Convert.FromBase64String(envelope.Signature);
        using var rsa=RSA.Create();
        rsa.ImportFromPem(connection.PublicKey);
        // The signature covers the exact decoded payload bytes, and the policy JSON is parsed only
        // after it passes.
        if(!rsa.VerifyData(raw,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidDataException("Invalid signature");
        var policy=JsonSerializer.Deserialize<Policy>(raw,Json)??throw new InvalidDataException("Missing policy");
        // A policy issued for another device id is rejected even when correctly signed.
        if(policy.SchemaVersion!=1||policy.DeviceId!=connection.DeviceId||policy.PollSeconds!=60||policy.Rules==null||policy.Rules.Length>30)throw new InvalidDataException("Unsupported policy");
        // Allows up to 5 minutes of clock skew into the future; when the caller passes a minimum
        // issue time, an older policy cannot replace a newer one.
        if(policy.IssuedAt>DateTimeOffset.UtcNow.AddMinutes(5)||(minimumIssuedAt!=null&&policy.IssuedAt<minimumIssuedAt.Value))throw new InvalidDataException("Policy time rejected");
        // Called only for its exception on an unknown zone id, so IsAllowed's later lookup of the
        // same id succeeds for accepted policies.
        TimeZoneInfo.FindSystemTimeZoneById(policy.Timezone);
        // The routine must start before it ends, last at most 91 days, start within 91 days of
        // issue, and carry at most 30 rules.
        if(policy.TemporarySchedule is {} temporary&&(temporary.StartsAt>=temporary.EndsAt||temporary.EndsAt-temporary.StartsAt>TimeSpan.FromDays(91)||temporary.StartsAt>policy.IssuedAt.AddDays(91)||temporary.Rules==null||temporary.Rules.Length>30))throw new InvalidDataException("Invalid temporary routine");
        if(policy.TemporarySchedule is {} scheduleForRules)ValidateRules(scheduleForRules.Rules,scheduleForRules.DailyBudget,policy.IssuedAt);
        // A game stop needs a GUID id, one of four actions, a span of at most 26 hours, and a
        // start no later than 5 minutes after issue.
        if(policy.GameStop is {} stop&&(!Guid.TryParse(stop.Id,out _)||stop.Action is not ("stop"or"notify"or"finish"or"grace")||stop.StartsAt>=stop.EndsAt||stop.EndsAt-stop.StartsAt>TimeSpan.FromHours(26)||stop.StartsAt>policy.IssuedAt.AddMinutes(5)))throw new InvalidDataException("Invalid game stop");
        policy.Chores?.Validate();
        ValidateRules(policy.Rules,policy.DailyBudget,policy.IssuedAt);
        return policy;
    }
    static void ValidateRules(Rule[] rules,BudgetLimit? budget,DateTimeOffset issuedAt) {
        // Daily minutes must be 15–720 (up to 12 hours); extra minutes range −720 to 720, and
        // nonzero extra minutes require a yyyy-MM-dd ExtraDay.
        if(budget!=null&&((budget.WeekdayMinutes is<15 or>720)||(budget.WeekendMinutes is<15 or>720)||(budget.ExtraMinutes is<-720 or>720)||(budget.ExtraDay!=null&&!DateOnly.TryParseExact(budget.ExtraDay,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _))||(budget.ExtraMinutes!=0&&budget.ExtraDay==null)||budget.Scope is not("selected"or"all_known")||budget.Action is not("stop"or"notify"or"finish"or"grace")))throw new InvalidDataException("Invalid daily budget");
        // Tracks app names so each named app, and all_known, appears at most once.
        var seen=new HashSet<string>();
        foreach(var rule in rules) {
            // OverrideMode and OverrideUntil must be set together, and the override may end no
            // later than 26 hours after issue.
            if((rule.OverrideMode is not (null or "blocked" or "allowed"))||(rule.OverrideMode==null)!=(rule.OverrideUntil==null)||rule.OverrideUntil>issuedAt.AddHours(26))throw new InvalidDataException("Invalid temporary control");
            var windows=rule.Windows;
            if(windows!=null) {
                if(windows.Length>14)throw new InvalidDataException("Too many windows");
                // Each window needs 1–7 distinct days in 1..7 and distinct HH:mm times; a start
                // later than the end means an overnight window.
                foreach(var window in windows)if(window.Days is not {Length:>0 and<=7}||window.Days.Any(d=>d<1||d>7)||window.Days.Distinct().Count()!=window.Days.Length||!TimeOnly.TryParseExact(window.Start,"HH:mm",out var windowStart)||!TimeOnly.TryParseExact(window.End,"HH:mm",out var windowEnd)||windowStart==windowEnd)throw new InvalidDataException("Invalid window");
            }
            if(rule.AllowedUntil>issuedAt.AddHours(26))throw new InvalidDataException("Invalid temporary permission");
            if(rule.App=="all_known"&&!seen.Add(rule.App))throw new InvalidDataException("Duplicate shared rule");
            // The shared rule must carry an empty, non-null process list, because RuleFor fills in
            // each game's processes from the catalog.
            if(rule.App=="all_known"&&(rule.Processes==null||rule.Processes.Length!=0))throw new InvalidDataException("Invalid shared rule");
            // A named app must be in the catalog, with 1–10 processes, each allowed for that app
            // by GameCatalog.Allows.
            if(rule.App!="all_known"&&(rule.App==null||!GameCatalog.Contains(rule.App)||!seen.Add(rule.App)||rule.Processes==null||rule.Processes.Length==0||rule.Processes.Length>10||rule.Processes.Any(x=>!GameCatalog.Allows(rule.App,x))))throw new InvalidDataException("Unknown application");
            // Days are 1..7, with 7 for Sunday, matching the mapping in IsAllowed.
            if(rule.Mode is not("blocked"or"schedule"or"allowed")||rule.Days==null||rule.Days.Length==0||rule.Days.Length>7||rule.Days.Any(d=>d<1||d>7)||rule.Days.Distinct().Count()!=rule.Days.Length)throw new InvalidDataException("Invalid rule");
            // Equal start and end are rejected, so IsAllowed's else branch only ever sees
            // overnight ranges.
            if(!TimeOnly.TryParseExact(rule.Start,"HH:mm",out var start)||!TimeOnly.TryParseExact(rule.End,"HH:mm",out var end)||start==end)throw new InvalidDataException("Invalid schedule");
        }
    }
    /// <summary>
    /// Inside [StartsAt, EndsAt) this returns a copy using the temporary rules and budget, with the
    /// schedule cleared; otherwise it returns the policy unchanged.
    /// </summary>
    public static Policy Effective(Policy policy,DateTimeOffset now)=>policy?.TemporarySchedule is {} s&&now>=s.StartsAt&&now<s.EndsAt?policy with{Rules=s.Rules,DailyBudget=s.DailyBudget,TemporarySchedule=null}:policy;
    /// <summary>
    /// An exact app rule wins; otherwise a catalog game gets a copy of the all_known rule, renamed
    /// to that app and given the catalog's processes; otherwise the result is null.
    /// </summary>
    public static Rule? RuleFor(Policy policy,string app)=>policy.Rules.FirstOrDefault(r=>r.App==app)??(GameCatalog.Contains(app)?policy.Rules.FirstOrDefault(r=>r.App=="all_known") is {} r?r with{App=app,Processes=GameCatalog.All.First(g=>g.Key==app).Processes}:null:null);
    public static bool UsesBudget(Policy policy,Rule? rule,DateTimeOffset now){
        var budget=policy.DailyBudget;
        // The budget applies when it exists and either covers all known games or the app has a
        // rule, and only while that rule currently allows play; a null rule counts as allowed.
        return budget!=null&&(budget.Scope=="all_known"||rule!=null&&RuleFor(policy,rule.App)!=null)&&(rule==null||IsAllowed(rule,now,policy.Timezone));
    }
    public static bool HasExtraTime(Rule? rule,DateTimeOffset now)=>rule!=null&&((rule.OverrideMode=="allowed"&&rule.OverrideUntil>now)||rule.AllowedUntil>now);
    public static bool IsAllowed(Rule rule,DateTimeOffset now,string timezone) {
        // Precedence: an active override decides first, then unexpired extra time, then a fixed
        // mode, then windows, then the schedule.
        if(rule.OverrideUntil is {} until&&now<until)return rule.OverrideMode=="allowed";
        if(rule.AllowedUntil is {} extra&&now<extra)return true;
        if(rule.Mode=="allowed")return true;
        if(rule.Mode=="blocked")return false;
        // Allowed if the rule's own schedule or any window matches; each window is checked as a
        // plain schedule rule with its own days and times.
        if(rule.Windows is {Length:>0}) return IsAllowed(rule with{Windows=null},now,timezone)||rule.Windows.Any(w=>IsAllowed(new(rule.App,rule.Processes,"schedule",w.Start,w.End,w.Days),now,timezone));
        var local=TimeZoneInfo.ConvertTime(now,TimeZoneInfo.FindSystemTimeZoneById(timezone));
        // DayOfWeek gives Sunday as 0; it becomes 7, so Monday is 1 and Sunday is 7.
        var day=(int)local.DayOfWeek is 0?7:(int)local.DayOfWeek;
        var time=TimeOnly.FromDateTime(local.DateTime);
        var start=TimeOnly.ParseExact(rule.Start,"HH:mm");
        var end=TimeOnly.ParseExact(rule.End,"HH:mm");
        if(start<end)return rule.Days.Contains(day)&&time>=start&&time<end;
        var previous=day==1?7:day-1;
        // Overnight example: 22:00–06:00 with Days=[5] allows Friday 23:00 through the first
        // clause, and Saturday 05:00 through the second, because the previous day 5 is listed and
        // 05:00 < 06:00.
        return rule.Days.Contains(day)&&time>=start||rule.Days.Contains(previous)&&time<end;
    }
}
