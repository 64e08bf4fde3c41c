/*
 * Builds a WinForms window that shows a child their game time, chores and budget. It fills one
 * scrolling content panel in the constructor, then reads a JSON status file from the common
 * application data folder on each refresh. It checks that file, hands it to the game closer and
 * renders it; when that fails, every section is cleared and an unavailable message is shown. Chore
 * checkmarks and time requests go to a helper over the named pipe "Belvobex.TimeRequests.v1" as
 * one JSON line, and the helper answers with a short word. Fingerprint fields let each section
 * skip rebuilding when its data has not changed. The choresSending flag keeps the chores panel
 * fixed while one change is in flight.
 */
using GameControl;
using Belvobex.Desktop;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvobexTray;

internal sealed partial class StatusWindow : Form
{
    /// <summary>
    /// Tracks budget grant notices against a receipt file; the constructor chooses that file's
    /// path.
    /// </summary>
    private readonly BudgetGrantNotifications grants;
    private readonly Label grantConfirmation;
    private readonly SubscriptionNoticeReceipt subscriptionReceipt;
    private readonly FlowLayoutPanel choresPanel;
    /// <summary>
    /// Serialized key of the chores state last drawn. Null forces the next RenderChores call to
    /// rebuild the panel.
    /// </summary>
    private string? choresFingerprint;
    /// <summary>
    /// True while CheckChore is waiting on the helper. During that time RenderChores leaves the
    /// panel alone, and further checkbox clicks are ignored.
    /// </summary>
    private bool choresSending;
    private readonly Label explanation;
    private readonly Label summary;
    private readonly FlowLayoutPanel played;
    private readonly HashSet<string> seenNotices = new();
    /// <summary>
    /// Like choresFingerprint, but for the played list; cleared when the status cannot be read.
    /// </summary>
    private string? playedFingerprint;
    public event Action<string>? TimeWarning;
    public event Action<string>? GameClosing;
    public event Action<string>? BackgroundNotice;
    public event Action<string>? OperationalNotice;
    /// <summary>
    /// Its Closing event is forwarded to GameClosing in the constructor, so listeners on this
    /// window hear about games being closed.
    /// </summary>
    private readonly GracefulGameCloser closer = new();
    private string? lastManualStop;
    private readonly GameTimeWarnings warnings = new();

    /// <summary>
    /// Looks up the current-language text for an English source string through TrayLanguage.
    /// </summary>
    private static string L(string en) => TrayLanguage.Get(en);
    private readonly ContentWindow layout;
    private readonly InstallationWelcome welcome;
    private readonly NotificationConsent notificationConsent = new();
    private readonly Label service;
    private readonly Label controlHelp;
    private readonly Button budgetAsk;
    private readonly Label budgetRequestStatus;
    private readonly Label budgetStatus;
    private readonly Label running;
    private readonly Label sync;
    private readonly FlowLayoutPanel games;
    /// <summary>
    /// One set of row controls per game, keyed by a string; cleared together with the games panel
    /// when the status is unavailable.
    /// </summary>
    private readonly Dictionary<string, (Label Head, Label Detail, Label Reset, Button Ask)> rows = new();
    /// <summary>
    /// The last status read successfully; ScrollToSummary reads its chores and time zone.
    /// </summary>
    private DisplayStatus? snapshot;
    private string? fingerprint;
    private long minute = -1;
    private readonly Dictionary<string, DateTimeOffset?> transitions = new();
    public event Action? LanguageChanged;

    /// <summary>
    /// Both paths are optional; a null grantReceiptPath falls back to a file under the user's local
    /// application data folder.
    /// </summary>
    public StatusWindow(string? welcomePath = null, string? grantReceiptPath = null)
    {
        grants = new BudgetGrantNotifications(grantReceiptPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvobex", "budget-grant-receipt.json"));
        subscriptionReceipt = new SubscriptionNoticeReceipt(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvobex", "subscription-receipt.json"));
        grantConfirmation = new Label { AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 8, 0, 12), Visible = false };
        choresPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, MaximumSize = new Size(420, 0), Margin = new Padding(0, 12, 0, 12) };
        // Re-raise the closer's event from the window so callers only need to subscribe here.
        closer.Closing += app => GameClosing?.Invoke(app);
        Text = "Belvobex · " + L("My game time");
        ClientSize = new Size(560, 620);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(250, 249, 245);
        ForeColor = Color.FromArgb(24, 61, 52);
        Font = new Font("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Sections are added to layout.Content in display order, so the order of the Add calls
        // below is the order on screen.
        layout = new ContentWindow(this, 22);
        var panel = layout.Content;
        welcome = new InstallationWelcome(welcomePath);
        // Dismissing the welcome or changing notification consent alters the content height, so
        // the layout is fitted again.
        welcome.Dismissed += () => layout.Fit();
        panel.Controls.Add(welcome);
        notificationConsent.Changed += () => layout.Fit();
        panel.Controls.Add(notificationConsent);
        panel.Controls.Add(new Label
        {
            Text = L("Your game time"),
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Font = new Font(Font.FontFamily, 20, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 8)
        });
        service = new Label { AutoSize = true, MaximumSize = new Size(420, 0) };
        panel.Controls.Add(service);
        sync = new Label { AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = Color.DimGray };
        panel.Controls.Add(sync);
        explanation = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Margin = new Padding(0, 8, 0, 12)
        };
        panel.Controls.Add(explanation);
        panel.Controls.Add(choresPanel);
        // The card is 440 wide and its labels are capped at 410, leaving room for the card's own
        // padding.
        var card = new GameStatusCard { Width = 440 };
        card.Controls.Add(new Label
        {
            Text = L("Today’s game summary"),
            AutoSize = true,
            Font = new Font(Font.FontFamily, 14, FontStyle.Bold),
            BackColor = Color.White,
            Margin = new Padding(0, 0, 0, 12)
        });
        summary = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(410, 0),
            BackColor = Color.White
        };
        card.Controls.Add(summary);
        played = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.White
        };
        card.Controls.Add(played);
        panel.Controls.Add(card);
        budgetStatus = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Margin = new Padding(0, 12, 0, 8),
            Font = new Font("Segoe UI", 11, FontStyle.Bold)
        };
        panel.Controls.Add(budgetStatus);
        panel.Controls.Add(grantConfirmation);
        // Stays hidden until a rendered status shows it. A click asks for more of the shared
        // "daily_budget" pool rather than for one game.
        budgetAsk = new BrandButton { Text = L("Ask for more time today"), Height = 44, Tag = "full-width", Visible = false };
        budgetAsk.Click += async (_, _) => await Ask("daily_budget");
        panel.Controls.Add(budgetAsk);
        budgetRequestStatus = new Label { AutoSize = true, MaximumSize = new Size(410, 0) };
        panel.Controls.Add(budgetRequestStatus);
        running = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Margin = new Padding(0, 8, 0, 0)
        };
        panel.Controls.Add(running);
        games = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };
        panel.Controls.Add(games);
        controlHelp = new Label
        {
            Text = L("Other games are allowed. Only your parents can change these rules.\nSave your game before time runs out.\nDaily budgets count while a controlled game is running, including in the background."),
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Margin = new Padding(0, 16, 0, 0),
            ForeColor = Color.DimGray
        };
        panel.Controls.Add(controlHelp);
        // The icon comes from the embedded "TrayIcon" resource; a copy is kept because the loaded
        // icon is disposed when the constructor ends.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TrayIcon")!;
        using var icon = new Icon(stream);
        Icon = (Icon)icon.Clone();
        var brand = new StatusBrand(icon.ToBitmap());
        panel.Controls.Add(brand);
        // Move the brand header above the welcome and every other section.
        panel.Controls.SetChildIndex(brand, 0);

        var languages = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, AccessibleName = L("Language") };
        // Index 0 means "follow Windows" with no override. Every later entry is
        // TrayLanguage.Supported shifted by one.
        languages.Items.Add("Windows");
        foreach (var code in TrayLanguage.Supported) languages.Items.Add(CultureInfo.GetCultureInfo(code).NativeName);
        // An override missing from Supported gives IndexOf -1, and -1 + 1 selects the "Windows"
        // entry.
        languages.SelectedIndex = LanguagePreference.Override is null ? 0 : Array.IndexOf(TrayLanguage.Supported, LanguagePreference.Override) + 1;
        languages.SelectedIndexChanged += (_, _) =>
        {
            LanguagePreference.Save(languages.SelectedIndex == 0 ? null : TrayLanguage.Supported[languages.SelectedIndex - 1]);
            // Deferred with BeginInvoke so LanguageChanged runs after the combo box's own event
            // handling has returned.
            BeginInvoke(() => LanguageChanged?.Invoke());
        };
        panel.Controls.Add(new Label { Text = L("Language"), AutoSize = true, Margin = new Padding(0, 18, 0, 4) });
        panel.Controls.Add(languages);
    }

    internal void FitToWorkArea(Rectangle area) => layout.Fit(area);
    internal void ScrollToSummary()
    {
        // Scroll to the chores panel only when chores currently block gaming. A null chore list
        // makes the comparison with true fail, so the summary card is shown instead.
        if (layout.Content.Parent is ScrollableControl parent)
            parent.ScrollControlIntoView(snapshot?.Chores?.Blocks(DateTimeOffset.UtcNow, snapshot.Timezone ?? "UTC") == true
                ? choresPanel : summary.Parent!);
    }

    public void RefreshStatus()
    {
        try
        {
            // Read fresh on every call from ProgramData\BelvobexStatus\status.json.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvobexStatus", "status.json");
            // Files over 128 KiB (131072 bytes) are refused before anything is read.
            if (new FileInfo(path).Length > 131072) throw new InvalidDataException();
            // Sharing ReadWrite and Delete lets the writer replace or rewrite the file while the
            // window holds it open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            snapshot = JsonSerializer.Deserialize<DisplayStatus>(stream, PolicyEngine.Json);
            // Only schema version 1 with at most 30 rules is accepted; anything else is handled
            // like a read failure.
            if (snapshot is null || snapshot.SchemaVersion != 1 || snapshot.Rules.Length > 30) throw new InvalidDataException();
            // The closer sees each new snapshot before it is drawn, with the same current time.
            closer.Apply(snapshot, DateTimeOffset.UtcNow);
            Render(snapshot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException or TimeZoneNotFoundException or InvalidTimeZoneException or FormatException)
        {
            // Only the listed exception types end up here; any other exception leaves this method.
            // Clearing every fingerprint makes the next good status rebuild each section from
            // scratch.
            welcome.UpdateConnection(false);
            service.Text = L("Status unavailable. Ask a parent to check Belvobex.");
            service.ForeColor = Color.DarkOrange;
            sync.Text = "";
            budgetStatus.Text = "";
            budgetAsk.Visible = false;
            budgetRequestStatus.Text = "";
            summary.Text = L("Status unavailable. Ask a parent to check Belvobex.");
            played.Controls.Clear(); playedFingerprint = null;
            running.Text = "";
            games.Controls.Clear(); rows.Clear(); fingerprint = null;
            choresPanel.Controls.Clear(); choresPanel.Visible = false; choresFingerprint = null;
            layout.Fit();
        }
    }

    private void RenderChores(DisplayStatus status, DateTimeOffset now, bool fresh)
    {
        // While a send is in flight, the disabled checkboxes must not be replaced by freshly
        // enabled ones.
        if (choresSending) return;
        var chores = status.Chores;
        // A status without a time zone reads as UTC, as in the rest of the window: the list, its
        // checkmarks and the day a tick is sent for all use this one zone.
        var zone = status.Timezone ?? "UTC";
        var today = chores?.Today(now, zone) ?? Array.Empty<ChoreTask>();
        // The key covers the revision, the completed day, the date of now, today's tasks, the
        // completed ids and freshness, so a change in any of them rebuilds the panel.
        var key = JsonSerializer.Serialize(new { chores?.Revision, chores?.CompletedDay, Day = now.ToString("yyyy-MM-dd"), today, completed = chores?.CompletedIds, fresh });
        if (key == choresFingerprint) return; choresFingerprint = key;
        // Clear alone removes the controls without disposing them, so each old control is disposed
        // first.
        foreach (Control item in choresPanel.Controls.Cast<Control>().ToArray()) item.Dispose(); choresPanel.Controls.Clear();
        // An empty panel must be out of flow and must reserve no 12+12px.
        choresPanel.Visible = chores is not null;
        if (chores is null) return;
        choresPanel.Controls.Add(new Label { Text = L("To do"), AutoSize = true, Font = new Font(Font.FontFamily, 15, FontStyle.Bold) });
        choresPanel.Controls.Add(new Label { Text = L("Check off today’s tasks before gaming. Normal gaming limits still apply."), AutoSize = true, MaximumSize = new Size(410, 0) });
        if (today.Length == 0) choresPanel.Controls.Add(new Label { Text = L("No tasks today."), AutoSize = true });
        foreach (var task in today)
        {
            // Checked is set before the handler is attached, so building a box sends nothing.
            // Boxes can be used only when the status is fresh.
            var box = new CheckBox { Text = task.Label, Checked = chores.Done(task.Id, now, zone), Enabled = fresh, AutoSize = true, MaximumSize = new Size(410, 0), Margin = new Padding(0, 10, 0, 6) };
            // The handler keeps the list and zone from this render, so the revision sent is the
            // one the child saw.
            box.CheckedChanged += async (_, _) => await CheckChore(task.Id, box.Checked, chores, zone);
            choresPanel.Controls.Add(box);
        }
        choresPanel.Controls.Add(new Label { Text = L("Connect to the internet to save checkmarks. They reset at local midnight."), AutoSize = true, MaximumSize = new Size(410, 0), ForeColor = Color.DimGray });
        // The panel height changed, so the window is fitted again.
        layout.Fit();
    }

    private async Task CheckChore(string id, bool done, ChoreList list, string timezone)
    {
        if (choresSending) return;
        choresSending = true;
        // Lock every chores control so only one change can be sent at a time.
        foreach (Control control in choresPanel.Controls) control.Enabled = false;
        try
        {
            // A single 14-second budget covers both connecting and waiting for the reply.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(14));
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "Belvobex.TimeRequests.v1", System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);
            await pipe.ConnectAsync(deadline.Token);
            // UTF-8 without a BOM, with AutoFlush so the line leaves at once. Both writer and
            // reader leave the pipe open, because the pipe is disposed separately.
            using var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false), 1024, true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, false, 1024, true);
            // Local midnight is the administrator's clock, not UTC's.
            var day = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(timezone)).ToString("yyyy-MM-dd");
            // The chore change reuses the time-request message shape: the app is "chores", the
            // reason empty, and the chore id, the day and the list revision the child saw travel in
            // their own members.
            await writer.WriteLineAsync(JsonSerializer.Serialize(new
            {
                App = "chores",
                Option = done ? "done" : "undo",
                Reason = "",
                TaskId = id,
                Day = day,
                Revision = list.Revision
            }, PolicyEngine.Json));
            // Any reply other than "saved" counts as a failure, including a null from a closed
            // pipe.
            if (await reader.ReadLineAsync(deadline.Token) != "saved") MessageBox.Show(this, L("Could not save. Connect to the internet and refresh today’s list."), "Belvobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, L("Could not save. Connect to the internet and refresh today’s list."), "Belvobex");
        }
        finally { choresSending = false; choresFingerprint = null; RefreshStatus(); }
    }

    private async Task Ask(string app)
    {
        using var dialog = new Form
        {
            Text = L("Ask for more time"),
            ClientSize = new Size(460, 390),
            StartPosition = FormStartPosition.CenterParent,
            Font = Font,
            BackColor = BackColor,
            ForeColor = ForeColor,
            AutoScaleMode = AutoScaleMode.Dpi,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var content = new ContentWindow(dialog, 18);
        var panel = content.Content;
        panel.Controls.Add(new Label { Text = L("What would you like?"), AutoSize = true });
        var option = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 410 };
        // The positions of these entries line up with the option codes "15", "30", "60" and
        // "today" used when the request is built.
        option.Items.AddRange(new object[] { L("15 more minutes"), L("30 more minutes"), L("60 more minutes"), L("Unlock for today") });
        // Only a daily pool has no meaningful "today" without a known grant.
        if (app == "daily_budget") option.Items.RemoveAt(3);
        option.SelectedIndex = 0;
        panel.Controls.Add(option);
        panel.Controls.Add(new Label { Text = L("Why?"), AutoSize = true, Margin = new Padding(0, 14, 0, 0) });
        var reason = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 410 };
        reason.Items.AddRange(new object[] { L("Finish this round"), L("Playing with friends"), L("Homework is done"), L("A little more time") });
        reason.SelectedIndex = 0;
        panel.Controls.Add(reason);
        panel.Controls.Add(new Label { Text = L("Message to your parent (optional)"), AutoSize = true, Margin = new Padding(0, 14, 0, 0) });
        var message = new TextBox { Multiline = true, MaxLength = 300, Height = 70, Width = 410 };
        panel.Controls.Add(message);
        panel.Controls.Add(new Label
        {
            Text = L("A parent must approve. Your current rules apply until then."),
            AutoSize = true,
            MaximumSize = new Size(410, 0),
            Margin = new Padding(0, 14, 0, 14)
        });
        var send = new BrandButton { Text = L("Send request"), Height = 44, Tag = "full-width", DialogResult = DialogResult.OK };
        panel.Controls.Add(send);
        dialog.AcceptButton = send;
        // Closing or cancelling the dialog sends nothing.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string result;
        try
        {
            // 20 seconds covers the whole exchange, and the connect step below gives up after 3000
            // ms on its own.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "Belvobex.TimeRequests.v1",
                System.IO.Pipes.PipeDirection.InOut,
                System.IO.Pipes.PipeOptions.Asynchronous);
            await pipe.ConnectAsync(3000, deadline.Token);
            var request = JsonSerializer.Serialize(new
            {
                App = app,
                Option = (new[] { "15", "30", "60", "today" })[option.SelectedIndex],
                Reason = (new[] { "finish_round", "friends", "homework_done", "other" })[reason.SelectedIndex],
                Message = message.Text.Trim()
            }, PolicyEngine.Json);
            // The newline marks the end of the request for the helper.
            await pipe.WriteAsync(System.Text.Encoding.UTF8.GetBytes(request + "\n"), deadline.Token);
            // Helper results are short fixed words: a malformed or malicious
            // peer must not make us allocate unbounded memory or block.
            var response = new byte[32];
            var got = 0;
            while (got < response.Length)
            {
                // Reading one byte at a time stops exactly at the newline and never past 32 bytes.
                // For example, "sent\n" ends with got = 5 and trims to "sent".
                var read = await pipe.ReadAsync(response.AsMemory(got, 1), deadline.Token);
                if (read == 0) break;
                got += read;
                if (response[got - 1] == '\n') break;
            }
            result = System.Text.Encoding.UTF8.GetString(response, 0, got).Trim();
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException) { result = "offline"; }
        // The window may have been closed while the request was awaiting the helper.
        if (IsDisposed) return;
        // Any reply other than the three known words, including "offline", shows the generic text,
        // which tells the child to check request status before asking again.
        MessageBox.Show(this, result switch
        {
            "sent" => L("Sent! Your parent can approve in Belvobex. The answer reaches this computer in about a minute."),
            "wait" => L("Please wait before asking again."),
            "rejected" => L("This request could not be sent. Refresh your rules and try again."),
            _ => L("Could not send. Check your internet connection and that Belvobex is running. Check request status before trying again.")
        }, "Belvobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static string Remaining(TimeSpan remaining)
    {
        // Rounds up to whole seconds and clamps negative values to zero. For example, 3725.2 s
        // becomes 3726, which is shown as "01:02:06". Hours do not wrap, so 100 hours or more
        // prints three digits.
        var total = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
        return $"{total / 3600:00}:{total / 60 % 60:00}:{total % 60:00}";
    }
}
