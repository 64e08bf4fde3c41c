using GameControl;
using Belvobex.Desktop;
using System.Diagnostics;
using System.Text.Json;

namespace BelvobexTray;

internal sealed partial class StatusWindow
{
    private void Render(DisplayStatus status)
    {
        var now = DateTimeOffset.UtcNow;
        var zone = status.Timezone ?? "UTC";
        // Fresh by the closer's measure: written in the last 20 seconds and at most 5 seconds
        // ahead. Only a fresh status raises notices or lets chores be ticked.
        var fresh = now - status.UpdatedAt <= TimeSpan.FromSeconds(20) && status.UpdatedAt <= now.AddSeconds(5);
        service.Text = fresh ? L("Belvobex is running.") : L("Belvobex has not updated for a while. The times below may be out of date.");
        service.ForeColor = fresh ? ForeColor : Color.DarkOrange;
        sync.Text = status.LastSyncAt is { } synced ? L("Rules last updated: ") + At(synced, zone) : L("Not yet connected to your family.");
        explanation.Text = status.GameStop?.Active(now) == true ? L("Paused by your parents.")
            : status.Chores?.Blocks(now, zone) == true ? L("Complete today’s to-do list before gaming.") : "";
        RenderChores(status, now, fresh);

        summary.Text = GameNoticeText.Budget(status.BudgetUsedSeconds, status.BudgetLimitMinutes);
        var playedKey = JsonSerializer.Serialize(status.PlayedToday);
        if (playedKey != playedFingerprint)
        {
            playedFingerprint = playedKey;
            foreach (Control item in played.Controls.Cast<Control>().ToArray()) item.Dispose(); played.Controls.Clear();
            foreach (var game in status.PlayedToday ?? [])
                played.Controls.Add(new Label { Text = GameCatalog.Name(game.App) + " · " + GameNoticeText.Duration(game.Seconds), AutoSize = true, BackColor = Color.White, Margin = new Padding(0, 6, 0, 0) });
        }

        // The agent's seconds are shown as written, since they run down only while a budgeted game
        // runs; the 10 extra minutes of the grace action run on the clock.
        budgetStatus.Text = status.BudgetRemainingSeconds switch
        {
            null => "",
            int left when left > 0 => L("Time left today: ") + Remaining(TimeSpan.FromSeconds(left)),
            _ when status.BudgetGraceEndsAt is { } grace && grace > now => L("Extra time to save your game: ") + Remaining(grace - now),
            _ => L("Today's game budget is used up.")
        };
        budgetAsk.Visible = status.BudgetLimitMinutes is not null;
        budgetRequestStatus.Text = Requests(status, "daily_budget");
        var added = grants.Observe(status, fresh);
        if (added > 0) BackgroundNotice?.Invoke(string.Format(L("A parent added {0} minutes to today’s game time."), added));
        // The latest grant of the day stays confirmed, also after a restart, from the receipt.
        grantConfirmation.Text = string.Format(L("A parent added {0} minutes to today’s game time."), grants.LatestMinutes);
        grantConfirmation.Visible = grants.LatestMinutes > 0;
        running.Text = status.RunningGames is { Length: > 0 } playing ? L("Running now:") + "\n" + string.Join("\n", playing.Select(g => GameCatalog.Name(g.App) +
            (g.HasExtraTime ? " · " + L("extra time") : g.UsesBudget ? " · " + L("counts toward today’s budget") : ""))) : "";
        // A label with nothing to say leaves the flow, so its line and margins reserve no space.
        foreach (var label in new[] { explanation, budgetStatus, budgetRequestStatus, running }) label.Visible = label.Text != "";

        // Rows are rebuilt only when the rules or their time zone change; otherwise only their
        // texts follow the clock.
        var key = JsonSerializer.Serialize(new { status.Timezone, status.Rules });
        if (key != fingerprint)
        {
            fingerprint = key;
            foreach (Control item in games.Controls.Cast<Control>().ToArray()) item.Dispose(); games.Controls.Clear(); rows.Clear(); transitions.Clear();
            foreach (var rule in status.Rules)
            {
                var app = rule.App;
                // The shared all_known rule names no game to ask for: the pipe takes catalogued
                // games only.
                var ask = new BrandButton { Text = L("Ask for more time"), Width = 220, Height = 36, Visible = GameCatalog.Contains(app), Margin = new Padding(0, 6, 0, 0) };
                ask.Click += async (_, _) => await Ask(app);
                var row = (Head: new Label { AutoSize = true, Font = new Font(Font, FontStyle.Bold) }, Detail: new Label { AutoSize = true }, Reset: new Label { AutoSize = true, ForeColor = Color.DimGray }, Ask: ask);
                rows[app] = row;
                var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 14, 0, 0) };
                panel.Controls.AddRange(new Control[] { row.Head, row.Detail, row.Reset, ask });
                games.Controls.Add(panel);
            }
        }
        // The next change walks up to eight days of minutes, so it is worked out once a minute per
        // rule.
        if (now.ToUnixTimeSeconds() / 60 != minute) { minute = now.ToUnixTimeSeconds() / 60; transitions.Clear(); }
        foreach (var rule in status.Rules)
        {
            var row = rows[rule.App];
            var scheduled = PolicyEngine.IsAllowed(rule.AsRule(), now, zone);
            var allowed = scheduled && !rule.BudgetBlocked;
            if (!transitions.TryGetValue(rule.App, out var next)) transitions[rule.App] = next = ScheduleStatus.NextChange(rule.AsRule(), now, zone);
            row.Head.Text = GameCatalog.Name(rule.App) + " · " + (allowed ? L("Allowed now") : L("Not allowed now"));
            row.Detail.Text = string.Join("\n", new[]
            {
                Schedule(rule),
                rule.BudgetBlocked ? L("Today's game budget is used up.") : "",
                next is { } at ? (scheduled ? L("Allowed until ") : L("Allowed from ")) + At(at, zone) : "",
                Requests(status, rule.App)
            }.Where(line => line != ""));
            // A parent's override or extra time ends at its latest end; then the usual rules apply.
            var reset = new[] { rule.OverrideUntil, rule.AllowedUntil }.Where(end => end > now).Max();
            row.Reset.Text = reset is { } back ? L("Your usual rules return at ") + At(back, zone) : "";
            row.Reset.Visible = reset is not null;
            if (warnings.ShouldNotify(rule.App, next, now, fresh, allowed)) TimeWarning?.Invoke(rule.App);
        }

        if (warnings.ShouldNotifyBudget(status.BudgetRemainingSeconds, now, fresh))
            BackgroundNotice?.Invoke(L("5 minutes or less left today. Save your game before time runs out."));
        var action = status.BudgetAction ?? "stop";
        if (warnings.ShouldNotifyEnd(status.BudgetExhaustedAt, action, fresh))
            BackgroundNotice?.Invoke(L("Today's game budget is used up.") + action switch
            {
                "notify" => "",
                "finish" => "\n" + L("You can finish this game. New games are blocked."),
                "grace" => "\n" + L("You have 10 more minutes to save your game."),
                _ => "\n" + L("Save your game now.")
            });
        // Uptime comes from the monotonic stopwatch, so a changed clock neither hurries nor delays
        // the 15-minute reminders.
        var finishing = warnings.FinishReminders(status.BudgetExhaustedAt, action, status.BudgetRemainingSeconds, status.RunningGames ?? [], fresh, Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
        if (finishing.Length > 0)
            BackgroundNotice?.Invoke(string.Join(", ", finishing.Select(GameCatalog.Name)) + "\n" + L("Today's game budget is used up.") + " " + L("Please finish your game."));

        // Each notice is raised once, from a fresh status: a game being stopped now pops up, a game
        // already gone is told in the background.
        var notices = status.Notices ?? [];
        foreach (var notice in notices)
            if (fresh && seenNotices.Add(notice.Id))
                (notice.Outcome is "closed" or "finished" ? BackgroundNotice : OperationalNotice)?.Invoke(GameNoticeText.Describe(notice));
        // Ids the agent no longer lists are forgotten, so the set stays bounded; the agent drops
        // notices after five minutes and never reuses an id.
        seenNotices.IntersectWith(notices.Select(n => n.Id));
        // The heads-up for a parent's game stop pops up once per stop.
        if (fresh && status.GameStop is { } stop && stop.Id != lastManualStop)
        {
            lastManualStop = stop.Id;
            OperationalNotice?.Invoke(stop.Action switch
            {
                "notify" => L("Your parents ask you to stop playing now."),
                "finish" => L("Your parents stopped game time. You can finish this game. New games are blocked."),
                "grace" => L("Your parents stopped game time. You have a few minutes to save your game."),
                _ => L("Your parents stopped game time. Save your game now: it closes in about 10 seconds.")
            });
        }
        // The receipt keeps the state across restarts, so each change is told once.
        if (fresh && status.SubscriptionState is { } state && subscriptionReceipt.Changed(state))
            BackgroundNotice?.Invoke(state == "active" ? L("Your family’s Belvobex subscription is active.")
                : L("Your family’s Belvobex subscription is not active. Ask a parent to check Belvobex."));

        welcome.UpdateConnection(status.HasPolicy);
        notificationConsent.UpdateConnection(status.HasPolicy);
        controlHelp.Visible = status.HasPolicy;
        layout.Fit();
    }

    // Times are shown as weekday and time in the family's time zone, the one the rules use.
    private static string At(DateTimeOffset time, string zone)
    {
        var local = TimeZoneInfo.ConvertTime(time, TimeZoneInfo.FindSystemTimeZoneById(zone));
        return TrayLanguage.Day((int)local.DayOfWeek) + " " + local.ToString("HH:mm");
    }

    // A schedule reads as its days and hours, one line per extra window after it.
    private static string Schedule(DisplayRule rule) => rule.Mode switch
    {
        "allowed" => L("Always allowed"),
        "blocked" => L("Not allowed"),
        _ => string.Join("\n", new[] { new TimeWindow(rule.Start, rule.End, rule.Days) }.Concat(rule.Windows ?? [])
            .Select(w => string.Join(" ", w.Days.Select(TrayLanguage.Day)) + " " + w.Start + "–" + w.End))
    };

    // One line per request for the app: what was asked and where it stands.
    private static string Requests(DisplayStatus status, string app) => string.Join("\n", (status.Requests ?? [])
        .Where(r => r.App == app).Select(r => (r.Option == "today" ? L("Unlock for today") : L(r.Option + " more minutes")) + ": " + r.Status switch
        {
            "approved" => L("approved"),
            "denied" => L("not approved"),
            _ => L("waiting for your parent")
        }));
}
