using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameControl;

/// <summary>
/// The agent's loop: keeps the family's policy in sync, enforces it on the games it finds, counts
/// the daily budget and usage, and writes, every second, the status that the tray and
/// AutomaticUpdate read.
/// </summary>
public sealed class Worker : BackgroundService
{
    readonly ILogger<Worker> logger;
    readonly string root, status;
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    // The last verified policy and when it was fetched, swapped whole so both loops see one pair.
    (Policy? Policy, DateTimeOffset? Sync) current;
    string? subscription;
    DisplayRequest[]? requests;
    // Enforcement state, touched by the status loop alone; the history is shared with the report.
    readonly ProcessScanSchedule schedule = new();
    readonly GracefulShutdown shutdown = new();
    readonly GameNotices notices = new();
    readonly HistoryCheckpoint checkpoint = new();
    DailyBudget budget = new();
    UsageHistory history = new();
    Policy? scanned;
    // Game processes of the last scan by identity (pid and start time), and those it found new.
    Dictionary<string, Game> games = [];
    HashSet<string> fresh = [];

    record Game(int Pid, long Start, string App);

    public Worker(ILogger<Worker> logger, string? root = null, string? status = null)
    {
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        this.logger = logger;
        this.root = root ?? Path.Combine(common, "GameControl");
        this.status = status ?? Path.Combine(common, "BelvobexStatus", "status.json");
    }

    string PolicyPath => Path.Combine(root, "policy.json");
    string BudgetPath => Path.Combine(root, "budget.json");
    string HistoryPath => Path.Combine(root, "usage.json");

    Connection? ReadConnection()
    {
        var path = Path.Combine(root, "connection.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Connection>(File.ReadAllText(path), PolicyEngine.Json) : null;
    }

    protected override Task ExecuteAsync(CancellationToken stop)
    {
        // The envelope kept on disk is verified again, so the rules hold through restarts and
        // outages; its write time is the last sync.
        try
        {
            if (ReadConnection() is { } connection && File.Exists(PolicyPath))
                current = (PolicyEngine.Verify(File.ReadAllText(PolicyPath), connection), File.GetLastWriteTimeUtc(PolicyPath));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or FormatException or CryptographicException or ArgumentException)
        {
            logger.LogWarning("Stored policy refused ({Type}).", error.GetType().Name);
        }
        // Counted time survives restarts; an unreadable file starts afresh.
        try { Directory.CreateDirectory(root); budget = DailyBudget.Load(BudgetPath); history = UsageHistory.Load(HistoryPath); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            logger.LogWarning("Budget or usage state refused ({Type}).", error.GetType().Name);
        }
        // Syncing and the request pipe run beside the status loop, so a slow server never lets the
        // status go stale.
        return Task.WhenAll(Poll(stop), Tick(stop), RequestPipe.Serve(Submit, stop));
    }

    async Task Poll(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            // Each poll reads the connection once: setup may install it while the agent runs.
            Connection? connection = null;
            try { connection = ReadConnection(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                logger.LogWarning("Connection not read ({Type}).", error.GetType().Name);
            }
            if (connection is not null)
            {
                await Sync(connection, stop);
                await Report(connection, stop);
                await ReadRequests(connection, stop);
            }
            try { await Task.Delay(TimeSpan.FromSeconds(current.Policy?.PollSeconds ?? 60), stop); }
            catch (OperationCanceledException) { return; }
        }
    }

    // Every call to the family server carries the connection's bearer token; the other routes
    // resolve against the policy address.
    async Task<HttpResponseMessage> Call(Connection connection, HttpMethod method, string? route, CancellationToken stop, HttpContent? content = null)
    {
        var address = new Uri(connection.PolicyUrl);
        using var request = new HttpRequestMessage(method, route is null ? address : new Uri(address, route)) { Content = content };
        request.Headers.Authorization = new("Bearer", connection.Token);
        return await http.SendAsync(request, stop);
    }

    async Task Sync(Connection connection, CancellationToken stop)
    {
        try
        {
            using var response = await Call(connection, HttpMethod.Get, null, stop);
            response.EnsureSuccessStatusCode();
            var envelope = await response.Content.ReadAsStringAsync(stop);
            // A policy older than the one in force is refused, so a replayed answer cannot roll
            // the rules back.
            var policy = PolicyEngine.Verify(envelope, connection, current.Policy?.IssuedAt);
            File.WriteAllText(PolicyPath + ".tmp", envelope);
            File.Move(PolicyPath + ".tmp", PolicyPath, true);
            current = (policy, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        // A failed or refused fetch keeps the last good policy and its sync time.
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or InvalidDataException or JsonException or FormatException or CryptographicException or ArgumentException)
        {
            logger.LogWarning("Policy sync failed ({Type}); the last policy stays in force.", error.GetType().Name);
        }
    }

    // Reports the usage history with the account state; the answer tells the subscription state.
    async Task Report(Connection connection, CancellationToken stop)
    {
        try
        {
            JsonNode report;
            lock (history) { history.DeviceId = connection.DeviceId; report = JsonSerializer.SerializeToNode(history.Report())!; }
            report["account"] = InteractiveAccountSafety.Read();
            using var response = await Call(connection, HttpMethod.Post, "usage", stop, JsonContent.Create(report));
            response.EnsureSuccessStatusCode();
            subscription = (await response.Content.ReadFromJsonAsync<JsonObject>(stop))?["subscription_state"]?.GetValue<string>();
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or InvalidOperationException or JsonException or FormatException or UriFormatException)
        {
            logger.LogWarning("Usage report failed ({Type}).", error.GetType().Name);
        }
    }

    // Hands a child's request or chore to the family server: accepted is "sent" ("saved" for a
    // chore), refused is "rejected", and any other outcome reads as offline in the tray.
    async Task<string> Submit(TimeRequest request, CancellationToken stop)
    {
        try
        {
            if (ReadConnection() is not { } connection) return "offline";
            using var response = await Call(connection, HttpMethod.Post, "requests", stop, JsonContent.Create(request, options: PolicyEngine.Json));
            if (response.IsSuccessStatusCode) return request.App == "chores" ? "saved" : "sent";
            return (int)response.StatusCode is >= 400 and < 500 ? "rejected" : "offline";
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or JsonException or UriFormatException)
        {
            return "offline";
        }
    }

    // The states of the child's requests, shown by the tray.
    async Task ReadRequests(Connection connection, CancellationToken stop)
    {
        try
        {
            using var response = await Call(connection, HttpMethod.Get, "requests", stop);
            response.EnsureSuccessStatusCode();
            requests = (await response.Content.ReadFromJsonAsync<RequestStatus>(PolicyEngine.Json, stop))?.Requests;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or JsonException or UriFormatException)
        {
            logger.LogWarning("Request states not read ({Type}).", error.GetType().Name);
        }
    }

    async Task Tick(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        do
        {
            try { WriteStatus(DateTimeOffset.UtcNow); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning("Status not written ({Type}).", error.GetType().Name);
            }
        }
        while (await Ticked(timer, stop));
    }

    static async Task<bool> Ticked(PeriodicTimer timer, CancellationToken stop)
    {
        try { return await timer.WaitForNextTickAsync(stop); }
        catch (OperationCanceledException) { return false; }
    }

    void WriteStatus(DateTimeOffset now)
    {
        var snapshot = Enforce(now);
        // Temp file and move, so the tray never reads half a status.
        Directory.CreateDirectory(Path.GetDirectoryName(status)!);
        File.WriteAllText(status + ".tmp", JsonSerializer.Serialize(snapshot, PolicyEngine.Json));
        File.Move(status + ".tmp", status, true);
    }

    DisplayStatus Enforce(DateTimeOffset now)
    {
        var (stored, sync) = current;
        var policy = PolicyEngine.Effective(stored, now);
        if (policy is null) return DisplayStatus.Create(null, now, sync, requests) with { SubscriptionState = subscription };
        var zone = policy.Timezone;
        var uptime = Environment.TickCount64 / 1000d;
        var limit = policy.DailyBudget?.Minutes(now, zone);
        var action = policy.DailyBudget?.Action ?? "stop";
        var exhausted = budget.Exhaustion.BeganAt is not null;
        // Near or past the budget's end every tick scans; a new policy scans at once.
        if (ProcessScanSchedule.NeedsFastDiscovery(action, limit is { } cap ? budget.Remaining(cap) / 60 : null, exhausted) |
            schedule.IsDue(uptime, !ReferenceEquals(stored, scanned)))
            Scan();
        scanned = stored;

        Rule? RuleOf(string app) => PolicyEngine.RuleFor(policy, app);
        bool Budgeted(string app) => PolicyEngine.UsesBudget(policy, RuleOf(app), now);
        var day = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.FindSystemTimeZoneById(zone)).ToString("yyyy-MM-dd");
        budget.Tick(now, zone, uptime, games.Values.Any(g => Budgeted(g.App)));
        int? remaining = limit is { } minutes ? budget.Remaining(minutes) : null;
        int? used = limit is null ? null : (int)budget.UsedSeconds;
        budget.Exhaustion.Update(day, remaining, action, now, uptime, games.Where(g => Budgeted(g.Value.App)).Select(g => g.Key));
        // A game stop is tracked like an exhausted budget, keyed by the stop so a new one starts over.
        var stop = policy.GameStop;
        budget.ManualStop.Update(stop?.Id ?? "", stop?.Active(now) == true ? 0 : null, stop?.Action ?? "stop", now, uptime, games.Keys);
        bool BudgetStops(string identity) => remaining == 0 &&
            (action == "stop" || action == "finish" && budget.Exhaustion.ForceNow(identity) || action == "grace" && budget.Exhaustion.GraceExpired);

        // Why a game must stop now, in the words of the tray's GameNoticeText; null lets it run.
        string? Reason(string identity, string app)
        {
            var rule = RuleOf(app);
            if (rule is not null && !PolicyEngine.IsAllowed(rule, now, zone)) return "outside_hours";
            if (policy.Chores?.Blocks(now, zone) == true) return "chores";
            if (stop?.Active(now) == true && (stop.Action == "stop" || stop.Action == "finish" && budget.ManualStop.ForceNow(identity) ||
                stop.Action == "grace" && budget.ManualStop.GraceExpired)) return "paused";
            // Extra time from a parent outlasts the budget.
            if (!Budgeted(app) || PolicyEngine.HasExtraTime(rule, now) || !BudgetStops(identity)) return null;
            return action == "grace" ? "budget_grace" : "budget";
        }

        // A game gone since the last tick while it was being stopped is told as closed, before the
        // stops still pending are pruned; the games let finish are passed as a copy, since the
        // exhaustion prunes its own set of them.
        notices.Observe(games.ToDictionary(g => g.Key, g => g.Value.App), now, action == "finish" && remaining == 0, used, limit, [.. budget.Exhaustion.Continuing]);
        var closing = new List<ClosingGame>();
        var stopping = new HashSet<string>();
        foreach (var (identity, game) in games)
        {
            if (Reason(identity, game.App) is not { } reason) continue;
            stopping.Add(identity);
            notices.Stopping(identity, game.App, reason, fresh.Contains(identity), now, used, limit);
            // Chores are not among the closing games: the tray closes only what the rules disallow.
            if (reason != "chores") closing.Add(new(game.App, game.Pid, game.Start));
            // The game is asked to close first and ended once the grace has passed.
            if (shutdown.ShouldForce(game.Pid, game.Start, Environment.TickCount64)) End(game);
        }
        shutdown.RetainOnly([.. games.Where(g => stopping.Contains(g.Key)).Select(g => (g.Value.Pid, g.Value.Start))]);
        notices.RetainStopping(stopping);

        PlayedGame[] played;
        lock (history)
        {
            history.Tick(now, zone, uptime, games.Values.Select(g => g.App).Distinct());
            checkpoint.SaveWhenDue(uptime, () => history.Save(HistoryPath));
            played = [.. history.Counters.Where(c => c.Day == day && !c.App.StartsWith("__")).Select(c => new PlayedGame(c.App, (int)c.Seconds))];
        }
        budget.Save(BudgetPath);

        var status = DisplayStatus.Create(policy, now, sync, requests);
        return status with
        {
            Rules = [.. status.Rules.Select(r => r with { BudgetBlocked = PolicyEngine.UsesBudget(policy, r.AsRule(), now) && BudgetStops("") })],
            ClosingGames = [.. closing],
            RunningGames = [.. games.Values.Select(g => g.App).Distinct().Select(app => new RunningGame(app, Budgeted(app), PolicyEngine.HasExtraTime(RuleOf(app), now)))],
            BudgetRemainingSeconds = remaining,
            BudgetUsedSeconds = used,
            BudgetLimitMinutes = limit,
            BudgetScope = policy.DailyBudget?.Scope,
            BudgetAction = policy.DailyBudget?.Action,
            BudgetExhaustedAt = limit is null ? null : budget.Exhaustion.BeganAt,
            BudgetGraceEndsAt = limit is null ? null : budget.Exhaustion.Deadline,
            BudgetReceiptScope = policy.DailyBudget is { } limits ? $"{policy.DeviceId}:{limits.Scope}" : null,
            PlayedToday = played,
            Notices = notices.Snapshot(),
            SubscriptionState = subscription,
            // The heads-up stands from ten seconds before a stop that ends games until it is over.
            GameStop = stop is not null && stop.Action != "notify" && now >= stop.StartsAt.AddSeconds(-10) && now < stop.EndsAt ? stop : null
        };
    }

    // Finds the running catalog games; a process is told apart by its pid and start time.
    void Scan()
    {
        var found = new Dictionary<string, Game>();
        foreach (var process in Process.GetProcesses())
            using (process)
                try
                {
                    var name = process.ProcessName;
                    // The runtime check reads the executable's file name, and the command line only
                    // for a dotnet host.
                    if (GameCatalog.MatchingProcesses([name]).FirstOrDefault(g =>
                            GameCatalog.IsGameRuntime(g.Key, name + ".exe", name.Equals("dotnet", StringComparison.OrdinalIgnoreCase) ? CommandLine(process.Id) : "")) is not { } game) continue;
                    var start = process.StartTime.ToUniversalTime().Ticks;
                    found[$"{process.Id}:{start}"] = new(process.Id, start, game.Key);
                }
                catch (Exception error) when (error is InvalidOperationException or Win32Exception or NotSupportedException) { }
        fresh = [.. found.Keys.Where(key => !games.ContainsKey(key))];
        games = found;
    }

    static string CommandLine(int pid)
    {
        try
        {
            using var process = new ManagementObject("Win32_Process.Handle='" + pid + "'");
            return process["CommandLine"] as string ?? "";
        }
        catch (Exception error) when (error is ManagementException or PlatformNotSupportedException or System.Runtime.InteropServices.COMException) { return ""; }
    }

    static void End(Game game)
    {
        try
        {
            using var process = Process.GetProcessById(game.Pid);
            if (process.StartTime.ToUniversalTime().Ticks == game.Start) process.Kill();
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException) { }
    }
}
