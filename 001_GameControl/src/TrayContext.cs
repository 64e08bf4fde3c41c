/*
 * Runs the app as a tray icon whose menu, balloon-tip clicks and left clicks all open one status
 * window, which a one-second timer keeps refreshed. The window raises events that become balloon
 * tips only when notification consent is on, while operational notices always reach the popup. A
 * language change replaces the window and relabels the menu. Hiding the icon ends the message
 * loop, and ExitThreadCore then disposes everything the context owns.
 */
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using GameControl;
using BelvobexTray;

internal sealed class TrayContext : ApplicationContext
{
    readonly NotifyIcon tray;
    readonly DesktopUpdater updater;
    readonly GameNoticePopup popup = new();
    readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    StatusWindow window;

    public TrayContext(bool show = false)
    {
        LanguagePreference.Load();
        window = CreateWindow();
        var menu = new ContextMenuStrip();
        menu.Items.Add(L("Show game times"), null, (_, _) => Show());
        // The language-change handler relabels these entries by position (Items[0] and Items[2]),
        // so changing the menu's order would change which entries it relabels.
        menu.Items.Add(L("Hide icon (rules stay active)"), null, (_, _) => ExitThread());

        using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("TrayIcon");
        // The icon is cloned because the stream and source icon are disposed when the constructor
        // ends; the tray keeps the clone, which ExitThreadCore disposes.
        using var sourceIcon = new Icon(source!);
        tray = new NotifyIcon
        {
            Icon = (Icon)sourceIcon.Clone(), Text = "Belvobex v" + DesktopRelease.CurrentVersion, Visible = true, ContextMenuStrip = menu
        };
        updater = new DesktopUpdater(menu, tray);
        popup.SummaryRequested += Show;
        tray.BalloonTipClicked += (_, _) => Show();
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Show(); };
        timer.Tick += (_, _) => window.RefreshStatus();
        timer.Start();
        window.RefreshStatus();
        if (show) Show();
    }

    StatusWindow CreateWindow()
    {
        var created = new StatusWindow();
        created.BackgroundNotice += message =>
        {
            if (NotificationConsent.Enabled) ShowBackgroundNotice(tray, message);
        };
        created.OperationalNotice += message =>
        {
            popup.Present(message);
            if (NotificationConsent.Enabled) tray.ShowBalloonTip(10000, "Belvobex", message, ToolTipIcon.Info);
        };
        created.TimeWarning += app => { if (NotificationConsent.Enabled) ShowTimeWarning(tray, app); };
        created.GameClosing += app => { if (NotificationConsent.Enabled) ShowGameClosing(tray, app); };
        // A user close only hides the form, so it survives and can be shown again; other close
        // reasons let it close normally.
        created.FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; created.Hide(); } };
        created.LanguageChanged += () =>
        {
            // The replacement window is assigned before the old one is disposed, so the timer
            // tick, which reads the field, always reaches a live window.
            var previous = window;
            window = CreateWindow();
            previous.Dispose();
            tray.ContextMenuStrip!.Items[0].Text = L("Show game times");
            tray.ContextMenuStrip!.Items[2].Text = L("Hide icon (rules stay active)");
            Show();
        };
        return created;
    }

    internal static void ShowBackgroundNotice(NotifyIcon icon, string message) =>
        icon.ShowBalloonTip(10000, "Belvobex", message, ToolTipIcon.Info);

    internal static void ShowTimeWarning(NotifyIcon icon, string app) =>
        icon.ShowBalloonTip(10000, "Belvobex · " + GameCatalog.Name(app),
            L("5 minutes or less left. Save your game before time runs out."), ToolTipIcon.Info);

    internal static void ShowGameClosing(NotifyIcon icon, string app) =>
        icon.ShowBalloonTip(10000, "Belvobex · " + GameCatalog.Name(app),
            L("Game time is over. Closing the game."), ToolTipIcon.Info);

    /// <summary>
    /// Refreshes before showing so the window opens with current data, then restores it from a
    /// minimized state and brings it to the front.
    /// </summary>
    void Show() { window.RefreshStatus(); window.Show(); window.ScrollToSummary(); window.WindowState = FormWindowState.Normal; window.Activate(); }

    protected override void ExitThreadCore()
    {
        timer.Stop();
        timer.Dispose();
        updater.Dispose();
        tray.Visible = false;
        tray.Icon?.Dispose();
        tray.Dispose();
        window.Dispose();
        popup.Dispose();
        base.ExitThreadCore();
    }

    internal static string L(string en) => TrayLanguage.Get(en);
}
