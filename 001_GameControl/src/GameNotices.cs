/*
 * Shows game notices and asks games to close once their rules stop allowing them.
 * GracefulGameCloser.Apply goes through the games a status lists as closing. It asks each one's
 * windows to close once per process start and raises Closing at most once per app per call.
 * GameNoticeText builds the message shown. GameNoticePopup shows that message in the bottom-right
 * of the primary screen without activation and hides after 15 seconds or when clicked. A click on
 * the text or button also raises SummaryRequested.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GameControl;
using Belvobex.Desktop;

sealed class GameNoticePopup: Form
{
    internal event Action? SummaryRequested;
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x08000000; return p; } }
    protected override void WndProc(ref Message message) { if (message.Msg == 0x21) { message.Result = (IntPtr)3; return; } base.WndProc(ref message); }
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr handle, int command);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr handle, IntPtr after, int x, int y, int width, int height, uint flags);
    readonly BrandButton button = new() { Height = 44, Tag = "full-width" };
    readonly Label text = new() { AutoSize = true, MaximumSize = new Size(350, 0), Margin = new Padding(0, 0, 0, 12) };
    readonly System.Windows.Forms.Timer timeout = new() { Interval = 15_000 };
    internal GameNoticePopup()
    {
        Text = "Belvobex"; ShowInTaskbar = false; FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.Manual; Font = new("Segoe UI", 10); BackColor = Color.White;
        ForeColor = Color.FromArgb(24, 61, 52); AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new(390, 180);
        var panel = new ContentWindow(this, 16);
        panel.Content.Controls.Add(text);
        button.Text = TrayLanguage.Get("Show today's summary");
        button.Click += (_, _) => { Hide(); SummaryRequested?.Invoke(); };
        text.Click += (_, _) => { Hide(); SummaryRequested?.Invoke(); };
        panel.Content.Controls.Add(button);
        timeout.Tick += (_, _) => { timeout.Stop(); Hide(); };
        // Closing by the user only hides the popup, so the same instance can be presented again;
        // other close reasons go ahead.
        FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
    }
    internal void Present(string message)
    {
        button.Text = TrayLanguage.Get("Show today's summary");
        text.Text = message;
        // Height follows the text plus 100, capped at 320: text 60 high gives 160.
        ClientSize = new(390, Math.Min(320, text.PreferredHeight + 100));
        var area = Screen.PrimaryScreen!.WorkingArea;
        // Leaves a 16-pixel gap from the working area's right and bottom edges.
        Location = new(area.Right - Width - 16, area.Bottom - Height - 16);
        CreateControl();
        ShowWindow(Handle, 4);
        SetWindowPos(Handle, new(-1), Left, Top, Width, Height, 0x0050);
        // Stopping first restarts the countdown, so each Present gets the full 15 seconds.
        timeout.Stop(); timeout.Start();
    }
    /// <summary>
    /// Hides through the native handle as well when one exists, then through the base form.
    /// </summary>
    public new void Hide()
    {
        if (IsHandleCreated) ShowWindow(Handle, 0);
        base.Hide();
    }
    protected override void Dispose(bool disposing) { if (disposing) timeout.Dispose(); base.Dispose(disposing); }
}

static class GameNoticeText
{
    /// <summary>
    /// Under an hour gives whole minutes, with negatives clamped to 0: 125 gives "2 min". From an
    /// hour up it gives "3725" as "1 h 02 min".
    /// </summary>
    internal static string Duration(int seconds)
    {
        if (seconds < 3_600) return $"{Math.Max(0, seconds) / 60} min";
        return $"{seconds / 3_600} h {seconds / 60 % 60:00} min";
    }

    internal static string Describe(GameNotice n)
    {
        // Unknown outcomes fall back to the time-is-over text, and unknown reasons fall back to
        // outside allowed hours.
        string action = n.Outcome switch
        {
            "closed" => "Game closed",
            "blocked" => "New game session blocked",
            "finished" => "Game session finished",
            _ => "Game time is over. Closing the game."
        };
        string reason = n.Reason switch
        {
            "chores" => "Complete today’s to-do list before gaming.",
            "budget_grace" => "The extra 10 minutes are over.",
            "budget" => "Today's game budget is used up.",
            "paused" => "Paused by your parents.",
            "repair" => "Status unavailable. Ask a parent to check Belvobex.",
            _ => "Outside allowed hours."
        };
        // The played and limit line is added only for the two budget reasons.
        return GameCatalog.Name(n.App) + " · " + TrayLanguage.Get(action) + "\n" +
            TrayLanguage.Get(reason) + (n.Reason == "budget" || n.Reason == "budget_grace" ? "\n" + Budget(n.UsedSeconds, n.LimitMinutes) : "");
    }
    /// <summary>
    /// With no used value the waiting text shows. A limit of 90 adds " · Daily limit: 1 h 30 min
    /// (90 min)".
    /// </summary>
    internal static string Budget(int? used, int? limit) =>
        (used is { } u ? TrayLanguage.Get("Played today: ") + Duration(u) : TrayLanguage.Get("Waiting for your family’s rules…")) +
        (limit is { } l ? " · " + TrayLanguage.Get("Daily limit: ") + Duration(l * 60) + $" ({l} min)" : "");
}

sealed class GracefulGameCloser
{
    delegate bool EnumWindow(IntPtr window, IntPtr param);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindow callback, IntPtr param);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll", CharSet = CharSet.Auto)] static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    readonly HashSet<(int, long)> requested = [];
    internal event Action<string>? Closing;
    internal void Apply(DisplayStatus status, DateTimeOffset now)
    {
        // A status older than 20 seconds, or more than 5 seconds in the future, changes nothing,
        // not even the requested set.
        if (now - status.UpdatedAt > TimeSpan.FromSeconds(20) || status.UpdatedAt > now.AddSeconds(5)) return;
        var active = new HashSet<(int, long)>(); var applications = new HashSet<string>();
        // At most 256 targets are handled per call.
        foreach (var target in (status.ClosingGames ?? []).Take(256))
        {
            // A target is skipped unless its app is in the catalog and some rule for that app
            // disallows now in the status timezone. With no timezone, no rule matches.
            if (!GameCatalog.Contains(target.App) ||
                !status.Rules.Any(r => r.App == target.App && status.Timezone is { } zone &&
                    !PolicyEngine.IsAllowed(r.AsRule(), now, zone))) continue;
            // Pairing the process ID with its start ticks makes a reused ID for a new process
            // count as a new target.
            var key = (target.ProcessId, target.StartedAtUtcTicks);
            active.Add(key);
            // A close is requested once per key. A failed request is not recorded, so the next
            // Apply tries again.
            if (!requested.Contains(key) && RequestClose(target.ProcessId, target.StartedAtUtcTicks))
            {
                requested.Add(key);
                if (applications.Add(target.App)) Closing?.Invoke(target.App);
            }
        }
        // Keys no longer listed are dropped, which keeps the set small and lets a process that is
        // listed again be asked again.
        requested.IntersectWith(active);
    }
    /// <summary>
    /// Refuses this process, processes in other sessions, and processes whose start time differs
    /// from start. It posts a message to each visible top-level window the process owns and returns
    /// true if any post succeeded. The caught exceptions, such as an ID with no process, give
    /// false.
    /// </summary>
    internal static bool RequestClose(int processId, long start)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            using var current = Process.GetCurrentProcess();
            if (processId == current.Id || process.SessionId != current.SessionId ||
                process.StartTime.ToUniversalTime().Ticks != start) return false;
            bool found = false;
            EnumWindows((window, _) =>
            {
                GetWindowThreadProcessId(window, out var owner);
                if ((int)owner != processId || !IsWindowVisible(window)) return true;
                // Refreshing before each post means an exited or replaced process gets no message.
                process.Refresh();
                if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != start) return true;
                if (PostMessage(window, 0x0010, IntPtr.Zero, IntPtr.Zero)) found = true;
                // Returning true keeps the enumeration going, so every window of the process is
                // reached.
                return true;
            }, IntPtr.Zero);
            return found;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
            System.ComponentModel.Win32Exception or NotSupportedException) { return false; }
    }
}
