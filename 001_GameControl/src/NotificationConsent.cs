/*
 * A panel asking whether to enable game-time warnings, storing the answer and its time as JSON.
 * Read runs on every Enabled query and every UpdateConnection. A missing or unreadable file counts
 * as disabled and declined at MinValue, so the prompt shows at once. Save writes the choice,
 * refreshes the panel through UpdateConnection, then raises Changed.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using GameControl;
using Belvobex.Desktop;

sealed class NotificationConsent : FlowLayoutPanel
{
    internal record Choice(bool Enabled, DateTimeOffset DeclinedAt);
    private static string PreferencePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvobex", "notifications.json");
    private readonly Label explanation;
    private readonly Button later;
    private readonly CheckBox enabled;
    private bool updating;

    private static Choice Read()
    {
        // Any failure, including bad JSON, gives the default choice.
        try { return JsonSerializer.Deserialize<Choice>(File.ReadAllText(PreferencePath)) ?? new(false, DateTimeOffset.MinValue); }
        catch { return new(false, DateTimeOffset.MinValue); }
    }
    /// <summary>
    /// Reads the file on each access, with no cached value.
    /// </summary>
    internal static bool Enabled => Read().Enabled;
    internal event Action? Changed;

    internal NotificationConsent()
    {
        AutoSize = true; FlowDirection = FlowDirection.TopDown; WrapContents = false; Padding = new(12); Margin = new(0, 12, 0, 12);
        BackColor = Color.FromArgb(233, 241, 222); Visible = false;
        explanation = new Label { Text = TrayLanguage.Get("Get game-time warnings? If you say no, we will ask again after 45 days."), AutoSize = true, MaximumSize = new(420, 0), Margin = new(0, 0, 0, 10) };
        enabled = new CheckBox { Text = TrayLanguage.Get("Enable notifications"), AutoSize = true, MinimumSize = new(0, 40) };
        later = new BrandButton { Text = TrayLanguage.Get("Not now"), Height = 44, Tag = "full-width" };
        var settings = new BrandButton { Text = TrayLanguage.Get("Windows notification settings"), Height = 44, Tag = "full-width" };
        // Failures to open the settings page are ignored.
        settings.Click += (_, _) => { try { Process.Start(new ProcessStartInfo("ms-settings:notifications") { UseShellExecute = true }); } catch { } };
        // The updating flag stops the programmatic Checked update in UpdateConnection from saving
        // again.
        enabled.CheckedChanged += (_, _) => { if (!updating) Save(enabled.Checked); };
        // Saving false with the current time starts the 45-day wait before the prompt returns.
        later.Click += (_, _) => Save(false);
        Controls.Add(explanation); Controls.Add(enabled); Controls.Add(later);
        Controls.Add(settings);
    }

    private void Save(bool allow)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
            File.WriteAllText(PreferencePath, JsonSerializer.Serialize(new Choice(allow, DateTimeOffset.UtcNow)));
            // Refreshing before Changed lets listeners see the panel already updated.
            UpdateConnection(true); Changed?.Invoke();
        }
        catch (IOException) { MessageBox.Show(TrayLanguage.Get("Could not save. Please try again.")); }
        catch (UnauthorizedAccessException) { MessageBox.Show(TrayLanguage.Get("Could not save. Please try again.")); }
    }
    internal void UpdateConnection(bool connected)
    {
        // When disconnected the panel is hidden and the file is not read.
        Visible = connected;
        if (!connected) return;
        var choice = Read(); updating = true; enabled.Checked = choice.Enabled; updating = false;
        // Declined 10 days ago hides the prompt, while 45 days or more, or never answered, shows
        // it. An enabled choice always hides it.
        var retry = !choice.Enabled && DateTimeOffset.UtcNow - choice.DeclinedAt >= TimeSpan.FromDays(45);
        explanation.Visible = retry; later.Visible = retry;
    }
}
