/*
 * Shows a welcome panel after installation while connected, until someone acknowledges it.
 * Acknowledgement is remembered by a marker file. UpdateConnection sets visibility from the
 * connection and that flag. Acknowledge writes the file, hides the panel and raises Dismissed, or
 * shows an error and returns false.
 */
using System.IO;
using System.Windows.Forms;
using GameControl;
using Belvobex.Desktop;

sealed class InstallationWelcome: FlowLayoutPanel
{
    private readonly string path;
    private readonly Label error;
    private bool acknowledged;
    internal event Action? Dismissed;

    internal InstallationWelcome(string? preferencePath = null)
    {
        // A given path replaces the default file under local application data.
        path = preferencePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Belvobex", "installation-welcome-v1.txt");
        // Only the file's existence counts; its content is never read.
        acknowledged = File.Exists(path);
        AutoSize = true;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        Padding = new(16);
        Margin = new(0, 0, 0, 16);
        // High contrast mode uses the system window color instead of the fixed tint.
        BackColor = SystemInformation.HighContrast ? SystemColors.Window : Color.FromArgb(233, 241, 222);
        Visible = false;
        Controls.Add(new Label { Text = TrayLanguage.Get("Installation complete!"), AutoSize = true,
            MaximumSize = new(420, 0), Font = new("Segoe UI", 17, FontStyle.Bold), Margin = new(0, 0, 0, 10) });
        Controls.Add(new Label { Text = TrayLanguage.Get("This computer is connected to your family.\n\nNext: a parent can add games and set limits at belvobex.com/dashboard or in the Belvobex parent app.\n\nYou can close this window. Belvobex keeps running in the background."),
            AutoSize = true, MaximumSize = new(420, 0), Margin = new(0, 0, 0, 12) });
        var close = new BrandButton { Text = TrayLanguage.Get("Got it"), Height = 44, Tag = "full-width" };
        Controls.Add(close);
        error = new Label { AutoSize = true, MaximumSize = new(420, 0), Visible = false };
        Controls.Add(error);
        close.Click += (_, _) => Acknowledge();
    }

    /// <summary>
    /// Once acknowledged, the panel stays hidden whatever the connection.
    /// </summary>
    internal void UpdateConnection(bool connected) => Visible = connected && !acknowledged;
    internal bool Acknowledge()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "acknowledged");
            // State changes only after the write succeeds, so a failed save leaves the panel
            // showing and the button usable again.
            acknowledged = true; Visible = false; Dismissed?.Invoke(); return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { error.Text = TrayLanguage.Get("Could not save. Please try again."); error.Visible = true; return false; }
    }
}
