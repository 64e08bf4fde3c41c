using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GameControl;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

public sealed class WorkerTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    string Family => Path.Combine(dir, "family");
    string Root => Path.Combine(dir, "agent");

    readonly List<Process> started = [];

    public void Dispose()
    {
        foreach (var process in started) { if (!process.HasExited) process.Kill(); process.Dispose(); }
        Directory.Delete(dir, true);
    }

    // A stand-in game: a copy of sleep named like the catalog's craftsman.
    Process Game()
    {
        var path = Path.Combine(dir, "craftsman");
        if (!File.Exists(path)) File.Copy("/bin/sleep", path);
        var process = Process.Start(path, "300");
        started.Add(process);
        return process;
    }

    static string Today => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd");

    WebApplication Server() => FamilyServer.Start(["--data", Family, "--urls", "http://127.0.0.1:0"]);

    // Setup's part: the stand-in's connection installed in the agent's root.
    void Install()
    {
        Directory.CreateDirectory(Root);
        File.Copy(Path.Combine(Family, "connection.json"), Path.Combine(Root, "connection.json"), true);
    }

    void EditParent(Action<JsonNode> edit)
    {
        var path = Path.Combine(Family, "parent.json");
        var parent = JsonNode.Parse(File.ReadAllText(path))!;
        edit(parent);
        File.WriteAllText(path, parent.ToJsonString());
    }

    Worker Agent() => new(NullLogger<Worker>.Instance, Root, Path.Combine(dir, "status.json"));

    // Waits until the status file satisfies the condition.
    async Task<DisplayStatus> Until(Func<DisplayStatus, bool> until, int seconds = 10)
    {
        for (var attempt = 0; attempt < seconds * 10; attempt++)
        {
            await Task.Delay(100);
            try
            {
                var status = JsonSerializer.Deserialize<DisplayStatus>(File.ReadAllText(Path.Combine(dir, "status.json")), PolicyEngine.Json)!;
                if (until(status)) return status;
            }
            catch (IOException) { }
        }
        throw new TimeoutException();
    }

    // Runs a new worker until its status file satisfies the condition.
    async Task<DisplayStatus> Run(Func<DisplayStatus, bool> until, int seconds = 10)
    {
        File.Delete(Path.Combine(dir, "status.json"));
        var worker = Agent();
        await worker.StartAsync(default);
        try { return await Until(until, seconds); }
        finally { await worker.StopAsync(default); }
    }

    [Fact]
    public async Task WritesTheFetchedPolicyToTheStatus()
    {
        await using var server = Server();
        // Without a connection the agent still writes a status, without a policy.
        Assert.False((await Run(_ => true)).HasPolicy);
        var task = Guid.NewGuid().ToString();
        EditParent(parent =>
        {
            parent["policy"]!["timezone"] = "Europe/Madrid";
            parent["policy"]!["chores"] = JsonNode.Parse($$"""{"revision": 3, "completed_day": "2026-01-01", "completed_ids": [], "tasks": [{"id": "{{task}}", "day": 1, "label": "Make the bed"}]}""");
        });
        Install();
        var status = await Run(s => s.HasPolicy);
        Assert.Equal(["craftsman"], status.Rules.Select(r => r.App));
        Assert.Equal("Europe/Madrid", status.Timezone);
        Assert.Equal(task, status.Chores!.Tasks.Single().Id);
        Assert.NotNull(status.LastSyncAt);
    }

    [Fact]
    public async Task RefusedPolicyLeavesTheLastGoodOneInForce()
    {
        DisplayStatus good;
        await using (Server()) { Install(); good = await Run(s => s.HasPolicy); }
        EditParent(parent => parent["policy"]!["rules"]![0]!["mode"] = "blocked");

        // A new server key: its answers no longer verify against the installed connection, while
        // the stored policy still does after the restart.
        var key = File.ReadAllText(Path.Combine(Family, "signing-key.pem"));
        File.Delete(Path.Combine(Family, "signing-key.pem"));
        await using (Server())
        {
            var restarted = DateTimeOffset.UtcNow;
            var kept = await Run(s => s.UpdatedAt > restarted.AddSeconds(2));
            Assert.Equal("schedule", kept.Rules.Single().Mode);
            Assert.Equal(good.LastSyncAt!.Value.ToUnixTimeSeconds(), kept.LastSyncAt!.Value.ToUnixTimeSeconds());
        }

        // The same key again, but the policy in force was issued later than the server's answer.
        File.WriteAllText(Path.Combine(Family, "signing-key.pem"), key);
        File.Delete(Path.Combine(Family, "connection.json"));
        await using (Server())
        {
            Install();
            using var rsa = RSA.Create();
            rsa.ImportFromPem(key);
            var stored = JsonNode.Parse(Convert.FromBase64String(JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "policy.json")))!["payload"]!.GetValue<string>()))!;
            stored["issued_at"] = DateTimeOffset.UtcNow.AddMinutes(4);
            File.WriteAllText(Path.Combine(Root, "policy.json"), FamilyServer.Envelope(Encoding.UTF8.GetBytes(stored.ToJsonString()), rsa));
            var started = DateTimeOffset.UtcNow;
            Assert.Equal("schedule", (await Run(s => s.UpdatedAt > started.AddSeconds(2))).Rules.Single().Mode);
        }
    }

    [Fact]
    public async Task EndsAGameItsRuleBlocksAfterTheGrace()
    {
        await using var server = Server();
        EditParent(parent => parent["policy"]!["rules"]![0]!["mode"] = "blocked");
        Install();
        var game = Game();
        // Listed for the tray to close at once, and ended 30 seconds later.
        var listed = false;
        var status = await Run(s => (listed |= s.ClosingGames?.Any(c => c.ProcessId == game.Id && c.App == "craftsman") == true) && game.HasExited, 40);
        Assert.True(listed);
        Assert.Contains(status.Notices!, n => n.App == "craftsman" && n.Reason == "outside_hours" && n.Outcome == "blocked");
    }

    [Fact]
    public async Task CountsBudgetedPlayThroughARestartAndReportsIt()
    {
        await using var server = Server();
        EditParent(parent => parent["policy"]!["rules"]![0]!["mode"] = "allowed");
        Install();
        Game();
        var first = await Run(s => s.PlayedToday?.Any(p => p.App == "craftsman" && p.Seconds >= 16) == true, 30);
        Assert.Contains(new RunningGame("craftsman", true), first.RunningGames!);
        Assert.True(first.BudgetUsedSeconds >= 15);
        Assert.InRange(first.BudgetLimitMinutes!.Value * 60 - first.BudgetUsedSeconds!.Value - first.BudgetRemainingSeconds!.Value, 0, 1);

        // Counted time survives the restart, and the report carries the saved usage to the server.
        var usage = Path.Combine(Family, "usage.json");
        var second = await Run(s => s.SubscriptionState is not null && File.ReadAllText(usage).Contains("craftsman"));
        Assert.True(second.BudgetUsedSeconds >= first.BudgetUsedSeconds);
        Assert.Contains(JsonNode.Parse(File.ReadAllText(usage))!["usage"]!.AsArray(), u => (string)u!["app"]! == "craftsman" && (int)u["seconds"]! >= 14);
        Assert.Equal("unpaid", second.SubscriptionState);
    }

    [Fact]
    public async Task StopsForEachReasonAsItsActionSays()
    {
        await using var server = Server();
        Install();
        var running = Game();
        // Each case runs an agent on a spent budget of 15 minutes until it has the case's policy and
        // has scanned the game.
        async Task<DisplayStatus> Spent(string action, string? exhaustion = "{}", Action<JsonNode>? edit = null)
        {
            EditParent(parent =>
            {
                parent["policy"]!["rules"]![0]!["mode"] = "allowed";
                parent["policy"]!["daily_budget"] = JsonNode.Parse($$"""{"weekday_minutes": 15, "weekend_minutes": 15, "scope": "selected", "action": "{{action}}"}""");
                edit?.Invoke(parent["policy"]!);
            });
            // The last case's policy is not kept, so nothing is enforced before this one arrives.
            File.Delete(Path.Combine(Root, "policy.json"));
            if (exhaustion is not null) File.WriteAllText(Path.Combine(Root, "budget.json"), $$"""{"Day": "{{Today}}", "UsedSeconds": 900, "Exhaustion": {{exhaustion}}}""");
            return await Run(s => s.BudgetAction == action && s.RunningGames?.Length > 0 && s.BudgetRemainingSeconds == 0);
        }
        string[] Stopped(DisplayStatus s) => [.. s.Notices!.Select(n => n.Reason)];

        var notify = await Spent("notify");
        Assert.Empty(Stopped(notify));
        Assert.NotNull(notify.BudgetExhaustedAt);
        var stop = await Spent("stop");
        Assert.Equal(["budget"], Stopped(stop));
        Assert.Equal([running.Id], stop.ClosingGames!.Select(c => c.ProcessId));
        // Grace ends ten minutes after the budget ran out.
        Assert.Empty(Stopped(await Spent("grace")));
        var began = DateTimeOffset.UtcNow.AddMinutes(-11).ToString("O");
        Assert.Equal(["budget_grace"], Stopped(await Spent("grace", $$"""{"BeganAt": "{{began}}", "LatestAt": "{{began}}", "Day": "{{Today}}", "Action": "grace"}""")));
        // Finish lets the game that was running play on, but not one started later.
        var finish = await Spent("finish");
        Assert.Empty(finish.ClosingGames!);
        Assert.True(finish.Rules.Single().BudgetBlocked);
        var later = Game();
        File.Delete(Path.Combine(dir, "status.json"));
        var worker = Agent();
        await worker.StartAsync(default);
        try
        {
            Assert.Equal([later.Id], (await Until(s => s.ClosingGames?.Length > 0)).ClosingGames!.Select(c => c.ProcessId));
            // The stopped game's end is told as closed, the end of the one let finish as finished.
            later.Kill();
            running.Kill();
            var ended = await Until(s => s.RunningGames?.Length == 0);
            Assert.Contains(ended.Notices!, n => n.Reason == "budget" && n.Outcome == "closed");
            Assert.Contains(ended.Notices!, n => n.Reason == "budget" && n.Outcome == "finished");
        }
        finally { await worker.StopAsync(default); }
        Game();

        // Unticked chores and an active game stop stop every game, whatever the budget says.
        Assert.Equal(["chores"], Stopped(await Spent("notify", edit: policy => policy["chores"] = JsonNode.Parse($$"""
            {"revision": 1, "completed_day": "{{Today}}", "completed_ids": [], "tasks": [{"id": "{{Guid.NewGuid()}}", "day": {{((int)DateTime.UtcNow.DayOfWeek + 6) % 7 + 1}}, "label": "Homework"}]}
            """))).Distinct());
        Assert.Equal(["paused"], Stopped(await Spent("notify", edit: policy =>
        {
            policy.AsObject().Remove("chores");
            policy["game_stop"] = JsonNode.Parse($$"""
                {"id": "{{Guid.NewGuid()}}", "action": "stop", "starts_at": "{{DateTimeOffset.UtcNow.AddMinutes(-1):O}}", "ends_at": "{{DateTimeOffset.UtcNow.AddHours(1):O}}"}
                """);
        })).Distinct());
    }

    // What the tray does: one line of JSON on the pipe, one reply line back.
    static async Task<string?> Send(string line)
    {
        // Spaced as a child's clicks are: a Unix socket takes a connection even while the agent
        // is between pipe instances, where a busy Windows pipe would make the client wait.
        await Task.Delay(300);
        using var pipe = new NamedPipeClientStream(".", RequestPipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
        return await reader.ReadLineAsync();
    }

    [Fact]
    public async Task TakesRequestsAndChoresThroughThePipe()
    {
        var server = Server();
        var task = Guid.NewGuid().ToString();
        EditParent(parent => parent["policy"]!["chores"] = JsonNode.Parse($$"""
            {"revision": 1, "completed_day": "2026-01-01", "completed_ids": [], "tasks": [{"id": "{{task}}", "day": 1, "label": "Homework"}]}
            """));
        Install();
        string Chore(int revision) => $$"""{"app": "chores", "option": "done", "reason": "", "task_id": "{{task}}", "day": "{{Today}}", "revision": {{revision}}}""";
        var worker = Agent();
        await worker.StartAsync(default);
        try
        {
            await Until(s => s.HasPolicy);
            Assert.Equal("invalid", await Send("""{"app": "minecraft", "option": "45", "reason": "friends"}"""));
            Assert.Equal("sent", await Send("""{"app": "minecraft", "option": "30", "reason": "friends", "message": "One more round"}"""));
            Assert.Equal("wait", await Send("""{"app": "daily_budget", "option": "15", "reason": "other"}"""));
            // Chores wait for no one; a tick against a revision the server has moved past is refused.
            Assert.Equal("saved", await Send(Chore(1)));
            Assert.Equal("rejected", await Send(Chore(1)));
            await server.DisposeAsync();
            Assert.Equal("offline", await Send(Chore(2)));
        }
        finally { await worker.StopAsync(default); }

        // The stored request and the ticked chore reach the status from the server's next answers.
        await using (Server())
        {
            Install();
            var status = await Run(s => s.Requests?.Length > 0 && s.Chores?.Revision == 2);
            Assert.Equal(new DisplayRequest("minecraft", "pending", "30"), status.Requests!.Single());
            Assert.Equal([task], status.Chores!.CompletedIds);
        }
    }
}
