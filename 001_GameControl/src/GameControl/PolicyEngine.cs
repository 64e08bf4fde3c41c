/*
 * Checks a signed policy envelope against a device connection's RSA public key, rejects any policy
 * whose fields fall outside fixed limits, and then answers at run time whether a game rule permits
 * play. Verify decodes and authenticates the payload before parsing it, and only then runs
 * ValidateRules over the main and temporary rule sets. Effective swaps in a temporary schedule
 * while it is active. RuleFor resolves an app to its own rule or to the shared all_known rule, and
 * UsesBudget and HasExtraTime build on RuleFor and IsAllowed. Verify's own checks throw
 * InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameControl;

public static class PolicyEngine
{
    /// <summary>
    /// Snake_case names, exact case and no unknown members, so a payload with an extra or
    /// misspelled field fails to deserialize; the tests sign with these same options.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Returns the policy only after every check passes; a null minimumIssuedAt skips the lower
    /// bound on IssuedAt.
    /// </summary>
    public static Policy Verify(string input, Connection connection, DateTimeOffset? minimumIssuedAt = null)
    {
        // Length counts UTF-16 chars, so the cap is 262,144 characters, checked before any
        // parsing.
        if (input.Length > 256 * 1024) throw new InvalidDataException("Policy too large");
        var envelope = JsonSerializer.Deserialize<Envelope>(input, Json) ?? throw new InvalidDataException("Missing envelope");
        if (envelope.Algorithm != "RS256") throw new InvalidDataException("Unsupported signature algorithm");
        // Bad base64 in either field throws FormatException here rather than InvalidDataException.
        byte[] payload = Convert.FromBase64String(envelope.Payload);
        byte[] signature = Convert.FromBase64String(envelope.Signature);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(connection.PublicKey);
        // The signature covers the raw payload bytes, so the policy is deserialized only after
        // they are authenticated.
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Invalid signature");
        var policy = JsonSerializer.Deserialize<Policy>(payload, Json) ?? throw new InvalidDataException("Missing policy");
        // The device id must match the connection's, so a policy signed for one device is refused
        // by another; 60 is the only accepted poll interval.
        if (policy.SchemaVersion != 1 || policy.DeviceId != connection.DeviceId || policy.PollSeconds != 60 ||
            policy.Rules is null || policy.Rules.Length > 30)
            throw new InvalidDataException("Unsupported policy");
        // A policy issued up to 5 minutes ahead of the local clock still passes; with
        // minimumIssuedAt set, anything issued earlier than it is rejected.
        if (policy.IssuedAt > DateTimeOffset.UtcNow.AddMinutes(5) ||
            minimumIssuedAt is not null && policy.IssuedAt < minimumIssuedAt)
            throw new InvalidDataException("Policy time rejected");
        // Called only for its throw when Timezone is not a known system zone id; IsAllowed later
        // looks up the same id.
        TimeZoneInfo.FindSystemTimeZoneById(policy.Timezone);
        if (policy.TemporarySchedule is { } temporary)
        {
            // A temporary routine must run forward, last at most 91 days and start within 91 days
            // of issue; issued at noon, it may start no later than noon 91 days on.
            if (temporary.StartsAt >= temporary.EndsAt || temporary.EndsAt - temporary.StartsAt > TimeSpan.FromDays(91) ||
                temporary.StartsAt > policy.IssuedAt.AddDays(91) || temporary.Rules is null || temporary.Rules.Length > 30)
                throw new InvalidDataException("Invalid temporary routine");
            // Its rules pass the same checks as the main rules, measured against its own budget.
            ValidateRules(temporary.Rules!, temporary.DailyBudget, policy.IssuedAt);
        }
        // A game stop needs a GUID id, one of four actions, a window of at most 26 hours, and a
        // start no more than 5 minutes after issue.
        if (policy.GameStop is { } gameStop &&
            (!Guid.TryParse(gameStop.Id, out _) || gameStop.Action is not ("stop" or "notify" or "finish" or "grace") ||
             gameStop.StartsAt >= gameStop.EndsAt || gameStop.EndsAt - gameStop.StartsAt > TimeSpan.FromHours(26) ||
             gameStop.StartsAt > policy.IssuedAt.AddMinutes(5)))
            throw new InvalidDataException("Invalid game stop");
        policy.Chores?.Validate();
        ValidateRules(policy.Rules, policy.DailyBudget, policy.IssuedAt);
        return policy;
    }

    /// <summary>
    /// Throws on the first invalid budget field or rule; issuedAt bounds every per-rule expiry to
    /// 26 hours after issue.
    /// </summary>
    static void ValidateRules(Rule[] rules, BudgetLimit? budget, DateTimeOffset issuedAt)
    {
        // Each daily minute count lies in 15..720 and the extra in -720..720; a nonzero extra
        // needs an ExtraDay in yyyy-MM-dd form, while a zero extra may still carry one.
        if (budget is { } limit && (limit.WeekdayMinutes is < 15 or > 720 || limit.WeekendMinutes is < 15 or > 720 ||
            limit.ExtraMinutes is < -720 or > 720 || (limit.ExtraDay is not null &&
            !DateOnly.TryParseExact(limit.ExtraDay, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)) ||
            (limit.ExtraMinutes != 0 && limit.ExtraDay is null) || limit.Scope is not ("selected" or "all_known") ||
            limit.Action is not ("stop" or "notify" or "finish" or "grace")))
            throw new InvalidDataException("Invalid daily budget");
        // Holds every app name seen so far, so each app, and all_known, may have at most one rule.
        var sharedRules = new HashSet<string>();
        foreach (var rule in rules)
        {
            // OverrideMode and OverrideUntil are set together or not at all, and the override may
            // end at most 26 hours past issue.
            if (rule.OverrideMode is not (null or "blocked" or "allowed") ||
                (rule.OverrideMode is null) != (rule.OverrideUntil is null) ||
                rule.OverrideUntil > issuedAt.AddHours(26))
                throw new InvalidDataException("Invalid temporary control");
            if (rule.Windows is { } windows)
            {
                // Each window needs 1 to 7 distinct days in 1..7 and distinct HH:mm start and end;
                // an end before the start wraps past midnight, as IsAllowed reads it.
                if (windows.Length > 14) throw new InvalidDataException("Too many windows");
                foreach (var window in windows)
                    if (window.Days is null or { Length: < 1 or > 7 } || window.Days.Any(d => d is < 1 or > 7) ||
                        window.Days.Distinct().Count() != window.Days.Length ||
                        !TimeOnly.TryParseExact(window.Start, "HH:mm", out var windowStart) ||
                        !TimeOnly.TryParseExact(window.End, "HH:mm", out var windowEnd) || windowStart == windowEnd)
                        throw new InvalidDataException("Invalid window");
            }
            if (rule.AllowedUntil is { } allowedUntil && allowedUntil > issuedAt.AddHours(26))
                throw new InvalidDataException("Invalid temporary permission");
            if (rule.App == "all_known" && !sharedRules.Add(rule.App))
                throw new InvalidDataException("Duplicate shared rule");
            // all_known must carry an empty, non-null process list, since RuleFor fills processes
            // in from the catalog.
            if (rule.App == "all_known" && (rule.Processes is null || rule.Processes.Length != 0))
                throw new InvalidDataException("Invalid shared rule");
            // Any other rule must name a catalog app not seen before, with 1 to 10 processes, each
            // allowed for that app by the catalog.
            if (rule.App != "all_known" &&
                (rule.App is null || !GameCatalog.Contains(rule.App) || !sharedRules.Add(rule.App) ||
                 rule.Processes is null || rule.Processes.Length is 0 or > 10 || rule.Processes.Any(x => !GameCatalog.Allows(rule.App, x))))
                throw new InvalidDataException("Unknown application");
            if (rule.Mode is not ("blocked" or "schedule" or "allowed") || rule.Days is null || rule.Days.Length is 0 or > 7 ||
                rule.Days.Any(d => d is < 1 or > 7) || rule.Days.Distinct().Count() != rule.Days.Length)
                throw new InvalidDataException("Invalid rule");
            // Equal start and end is refused; IsAllowed would otherwise send it down its overnight
            // branch.
            if (!TimeOnly.TryParseExact(rule.Start, "HH:mm", out var start) ||
                !TimeOnly.TryParseExact(rule.End, "HH:mm", out var end) ||
                start == end)
                throw new InvalidDataException("Invalid schedule");
        }
    }

    /// <summary>
    /// Between StartsAt inclusive and EndsAt exclusive, returns a copy whose rules and budget come
    /// from the temporary schedule, with the schedule itself cleared; a temporary schedule without
    /// a budget leaves the copy with none. Otherwise the policy, or null, comes back unchanged.
    /// </summary>
    public static Policy? Effective(Policy? policy, DateTimeOffset now)
    {
        if (policy?.TemporarySchedule is not { } temporary || now < temporary.StartsAt || now >= temporary.EndsAt) return policy;
        return policy with
        {
            Rules = temporary.Rules,
            DailyBudget = temporary.DailyBudget,
            TemporarySchedule = null
        };
    }

    /// <summary>
    /// An exact app rule wins; otherwise a catalog app falls back to the all_known rule, copied
    /// with this app's name and catalog processes, and an app outside the catalog with no rule of
    /// its own gets null.
    /// </summary>
    public static Rule? RuleFor(Policy policy, string app) =>
        policy.Rules.FirstOrDefault(r => r.App == app) is { } exact
            ? exact
            : GameCatalog.Contains(app) && policy.Rules.FirstOrDefault(r => r.App == "all_known") is { } shared
                ? shared with { App = app, Processes = GameCatalog.All.First(g => g.Key == app).Processes }
                : null;

    /// <summary>
    /// True only with a daily budget, when its scope is all_known or the rule's app resolves
    /// through RuleFor, and when the rule, if given, is allowed now; a null rule under all_known
    /// scope counts.
    /// </summary>
    public static bool UsesBudget(Policy policy, Rule? rule, DateTimeOffset now) =>
        policy.DailyBudget is not null &&
        (policy.DailyBudget.Scope == "all_known" || rule is not null && RuleFor(policy, rule.App) is not null) &&
        (rule is null || IsAllowed(rule, now, policy.Timezone));

    /// <summary>
    /// A null OverrideUntil or AllowedUntil compares false, so only a future end grants extra time.
    /// </summary>
    public static bool HasExtraTime(Rule? rule, DateTimeOffset now) =>
        rule is not null && (rule.OverrideMode == "allowed" && rule.OverrideUntil > now || rule.AllowedUntil > now);

    /// <summary>
    /// Precedence runs from an active override of either mode, to an active AllowedUntil, to fixed
    /// allowed or blocked modes, to windows, to the rule's own schedule.
    /// </summary>
    public static bool IsAllowed(Rule rule, DateTimeOffset now, string timezone)
    {
        if (rule.OverrideUntil is { } overrideUntil && now < overrideUntil)
            return rule.OverrideMode == "allowed";
        if (rule.AllowedUntil is { } allowedUntil && now < allowedUntil) return true;
        if (rule.Mode == "allowed") return true;
        if (rule.Mode == "blocked") return false;
        if (rule.Windows is { Length: > 0 } windows)
            return IsAllowed(rule with { Windows = null }, now, timezone) ||
                   windows.Any(w => IsAllowed(new(rule.App, rule.Processes, "schedule", w.Start, w.End, w.Days), now, timezone));
        var local = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.FindSystemTimeZoneById(timezone));
        // Maps DayOfWeek to 1 for Monday through 7 for Sunday: Sunday 0 gives (0+6)%7+1 = 7,
        // Monday 1 gives 7%7+1 = 1.
        int day = ((int)local.DayOfWeek + 6) % 7 + 1;
        var time = TimeOnly.FromDateTime(local.DateTime);
        var start = TimeOnly.ParseExact(rule.Start, "HH:mm");
        var end = TimeOnly.ParseExact(rule.End, "HH:mm");
        // A same-day span such as 09:00 to 18:00 is half-open: allowed at 09:00, not at 18:00.
        if (start < end) return rule.Days.Contains(day) && time >= start && time < end;
        // An overnight span such as 22:00 to 07:00 allows 23:00 on a listed day and 03:00 on the
        // day after one; Tuesday at 03:00 needs Monday (1) in Days.
        int previous = day == 1 ? 7 : day - 1;
        return rule.Days.Contains(day) && time >= start || rule.Days.Contains(previous) && time < end;
    }
}
