/*
 * Drives StatusWindow through the same status file the agent writes: each test writes a
 * DisplayStatus to the shared path, builds a window, calls RefreshStatus and inspects the control
 * tree or the events raised. Events land as prefixed strings in one list, so a test can assert
 * their exact order and count. The constructor and Dispose delete the user's stored choices and
 * receipts, and Dispose also removes the status file and the test's temp folder, so no test sees
 * another's state.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using BelvobexTray;
using GameControl;

// The tests share the status file and the user's receipts, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class StatusWindowTests : IDisposable
{
    /// <summary>
    /// The same path the agent's Worker writes by default, under the common application data
    /// folder.
    /// </summary>
    static readonly string StatusPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvobexStatus", "status.json");
    // The user's choices and receipts that the window keeps at fixed paths.
    static readonly string[] Choices = new[] { "notifications.json", "subscription-receipt.json", "language.txt" }
        .Select(name => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvobex", name)).ToArray();
    /// <summary>
    /// Every day of the week, numbered 1 to 7 with Sunday as 7, as the chore test maps today.
    /// </summary>
    static readonly int[] Week = [1, 2, 3, 4, 5, 6, 7];
    /// <summary>
    /// A folder per test for the welcome and grant receipts, so a restarted window in one test
    /// finds them and other tests do not.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly List<string> raised = [];

    public StatusWindowTests() { foreach (var path in Choices) File.Delete(path); }
    public void Dispose()
    {
        File.Delete(StatusPath);
        foreach (var path in Choices) File.Delete(path);
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
    }

    /// <summary>
    /// Every descendant, each control ahead of its own children, so a query reaches labels nested
    /// in cards and rows.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
    static void Write(DisplayStatus status)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatusPath)!);
        // Serialized with the agent's options, so the window reads it as it would the agent's own
        // file.
        File.WriteAllText(StatusPath, JsonSerializer.Serialize(status, PolicyEngine.Json));
    }
    /// <summary>
    /// Both timestamps are taken at the call, time zone UTC, with the given rules.
    /// </summary>
    static DisplayStatus Status(params DisplayRule[] rules) => new(1, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, "UTC", rules, true);
    StatusWindow Window()
    {
        // The subscription receipt, notification choice and language stay at the fixed user paths
        // cleared above.
        var window = new StatusWindow(Path.Combine(temp, "welcome.txt"), Path.Combine(temp, "grants.json"));
        window.TimeWarning += app => raised.Add("warning " + app);
        window.OperationalNotice += text => raised.Add("operational " + text);
        window.BackgroundNotice += text => raised.Add("background " + text);
        window.GameClosing += app => raised.Add("closing " + app);
        return window;
    }

    [Fact]
    public void WithoutAgentShowsStatusUnavailable()
    {
        // With no status file, the window must show the unavailable text.
        File.Delete(StatusPath);
        using var window = new StatusWindow();
        window.RefreshStatus();
        Assert.Contains(All(window), c => c is Label && c.Text == "Status unavailable. Ask a parent to check Belvobex.");
    }

    [Fact]
    public void RendersRulesBudgetAndRequestsAndKeepsRowsWhileRulesStay()
    {
        // Minecraft is blocked all day and all_known allowed; the budget is 60 minutes with 3540
        // seconds used and 61 left.
        Write(Status(new DisplayRule("minecraft", "blocked", "00:00", "23:59", Week), new DisplayRule("all_known", "allowed", "00:00", "23:59", Week)) with
        {
            BudgetRemainingSeconds = 61, BudgetLimitMinutes = 60, BudgetUsedSeconds = 3540, Requests = [new("daily_budget", "pending", "30")]
        });
        using var window = Window();
        window.RefreshStatus();
        var head = All(window).Single(c => c.Text == "Minecraft · Not allowed now");
        Assert.Contains(All(window), c => c.Text == "All known games · Allowed now");
        // 61 seconds read as 00:01:01.
        Assert.Contains(All(window), c => c.Text == "Time left today: 00:01:01");
        // 3540 seconds read as 59 min, and the 60-minute limit as 1 h 00 min.
        Assert.Contains(All(window), c => c.Text == "Played today: 59 min · Daily limit: 1 h 00 min (60 min)");
        // Option 30 becomes "30 more minutes", and any status other than approved or denied reads
        // as waiting.
        Assert.Contains(All(window), c => c.Text == "30 more minutes: waiting for your parent");
        window.RefreshStatus();
        // The same rules and zone keep the fingerprint, so the head label is the same instance
        // rather than a rebuilt row.
        Assert.Same(head, All(window).Single(c => c.Text == "Minecraft · Not allowed now"));
    }

    [Fact]
    public void RaisesWarningsAndNoticesOnce()
    {
        var now = DateTimeOffset.UtcNow;
        var closing = new GameNotice("1", "minecraft", "budget", "closing", now, 3600, 60);
        // Outcome closed sends this notice to BackgroundNotice, while the closing one goes to
        // OperationalNotice.
        var closed = new GameNotice("2", "roblox", "schedule", "closed", now, null, null);
        // Minecraft's extra time ends three minutes from now, for which one time warning is
        // expected; 120 seconds left is within the five-minute budget notice; the stop ends games,
        // so its heads-up is raised.
        var status = Status(new DisplayRule("minecraft", "blocked", "00:00", "23:59", Week, AllowedUntil: now.AddMinutes(3))) with
        {
            BudgetRemainingSeconds = 120, Notices = [closing, closed], GameStop = new("3", "stop", now.AddSeconds(10), now.AddHours(1)), SubscriptionState = "active"
        };
        Write(status);
        using var window = Window();
        // Two refreshes of one status must raise each notice only once.
        window.RefreshStatus(); window.RefreshStatus();
        // The first state seen, active, raises nothing, since the receipt was cleared and a first
        // receipt reports nothing; the change to unpaid raises the not-active notice once.
        Write(status with { SubscriptionState = "unpaid" });
        window.RefreshStatus(); window.RefreshStatus();
        // The order follows Render: rule warnings, the budget notice, agent notices, the game
        // stop, then the subscription.
        Assert.Equal(new[]
        {
            "warning minecraft",
            "background 5 minutes or less left today. Save your game before time runs out.",
            "operational " + GameNoticeText.Describe(closing),
            "background " + GameNoticeText.Describe(closed),
            "operational Your parents stopped game time. Save your game now: it closes in about 10 seconds.",
            "background Your family’s Belvobex subscription is not active. Ask a parent to check Belvobex."
        }, raised);
    }

    [Fact]
    public void ConfirmsGrantsOnceAndAfterRestart()
    {
        var day = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd");
        // BudgetDay is today's UTC date, matching the snapshot's UTC zone.
        Write(Status() with { BudgetReceiptScope = "family", BudgetExtraMinutes = 0, BudgetDay = day });
        using (var window = Window())
        {
            window.RefreshStatus();
            // Extra minutes go from 0 to 15, one grant announced once over the two refreshes.
            Write(Status() with { BudgetReceiptScope = "family", BudgetExtraMinutes = 15, BudgetDay = day });
            window.RefreshStatus(); window.RefreshStatus();
        }
        using var restarted = Window();
        // The restarted window reads the same grants file, raising nothing new yet still showing
        // the confirmation.
        restarted.RefreshStatus();
        Assert.Equal(["background A parent added 15 minutes to today’s game time."], raised);
        Assert.Contains(All(restarted), c => c.Text == "A parent added 15 minutes to today’s game time.");
    }

    // A snapshot without a time zone reads as UTC: its chore shows, and ticking it sends the UTC
    // day on the pipe, played here by the test.
    [Fact]
    public async Task TicksAChoreOfAStatusWithoutTimeZone()
    {
        var now = DateTimeOffset.UtcNow;
        var id = Guid.NewGuid().ToString();
        // Today's weekday in the 1 to 7 form; revision 3 must come back in the request sent on the
        // pipe.
        Write(Status() with { Timezone = null, Chores = new(3, "2000-01-01", [], [new(id, now.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)now.DayOfWeek, "Feed the cat")]) });
        using var window = Window();
        window.RefreshStatus();
        // The test answers as the agent does: one pipe instance, one line read, and the reply
        // saved that Worker gives for a chore.
        using var pipe = new System.IO.Pipes.NamedPipeServerStream("Belvobex.TimeRequests.v1", System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
        var served = Task.Run(async () =>
        {
            await pipe.WaitForConnectionAsync();
            var line = await new StreamReader(pipe).ReadLineAsync();
            var writer = new StreamWriter(pipe) { AutoFlush = true };
            await writer.WriteLineAsync("saved");
            return line;
        });
        All(window).OfType<CheckBox>().Single(c => c.Text == "Feed the cat").Checked = true;
        // Pumps the message loop so the window's send can run until the server task has its line.
        while (!served.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
        // With Timezone null the window uses UTC, so the day sent is the UTC date of now.
        Assert.Equal($"{{\"app\":\"chores\",\"option\":\"done\",\"reason\":\"\",\"task_id\":\"{id}\",\"day\":\"{now:yyyy-MM-dd}\",\"revision\":3}}", await served);
    }

    [DllImport("user32.dll")] static extern void FakeWindow(int process);

    [Fact]
    public void ClosesOnlyGamesTheirRuleDisallowsNow()
    {
        // Two sleeping processes are listed as minecraft, whose rule blocks it all day, and
        // roblox, whose rule allows it.
        using var blocked = Process.Start("sleep", "30");
        using var allowed = Process.Start("sleep", "30");
        FakeWindow(blocked.Id); FakeWindow(allowed.Id);
        // The start time in UTC ticks, as Worker records a game's identity.
        long Start(Process p) => Process.GetProcessById(p.Id).StartTime.ToUniversalTime().Ticks;
        Write(Status(new DisplayRule("minecraft", "blocked", "00:00", "23:59", Week), new DisplayRule("roblox", "allowed", "00:00", "23:59", Week)) with
        {
            ClosingGames = [new("minecraft", blocked.Id, Start(blocked)), new("roblox", allowed.Id, Start(allowed))]
        });
        using var window = Window();
        // Two refreshes yet one event: only the game its rule disallows now is raised, and only
        // once.
        window.RefreshStatus(); window.RefreshStatus();
        blocked.Kill(); allowed.Kill();
        Assert.Equal(["closing minecraft"], raised);
    }

    [Fact]
    public void LanguageChangeIsSavedBeforeTheWindowIsRebuilt()
    {
        using var window = Window();
        var changed = 0;
        window.LanguageChanged += () => changed++;
        window.Show();
        // The index is one past the language's place in Supported, since the box holds one entry
        // ahead of that list.
        All(window).OfType<ComboBox>().Single().SelectedIndex = Array.IndexOf(TrayLanguage.Supported, "sv") + 1;
        Application.DoEvents();
        // Reloading the preference from disk shows the choice was saved before the window was
        // rebuilt.
        LanguagePreference.Load();
        using var rebuilt = Window();
        Assert.Equal(1, changed);
        Assert.Equal("sv", TrayLanguage.Current);
        Assert.Equal("svenska", All(rebuilt).OfType<ComboBox>().Single().Text);
        LanguagePreference.Save(null);
    }

    [Fact]
    public void KeepsWelcomeAndConsentChoicesAfterRestart()
    {
        Write(Status());
        using (var window = Window())
        {
            window.Show(); window.RefreshStatus();
            // With a policy, both the welcome and the consent card show one dismiss button; the
            // clicks must be remembered.
            var buttons = All(window).OfType<Button>().Where(b => b.Visible && b.Text is "Got it" or "Not now").ToArray();
            Assert.Equal(2, buttons.Length);
            foreach (var button in buttons) button.PerformClick();
        }
        using var restarted = Window();
        restarted.Show(); restarted.RefreshStatus();
        Assert.DoesNotContain(All(restarted), c => c.Visible && c.Text is "Got it" or "Not now");
        // After the restart neither dismiss button shows, while Enable notifications is visible.
        Assert.Contains(All(restarted), c => c.Visible && c.Text == "Enable notifications");
    }
}
