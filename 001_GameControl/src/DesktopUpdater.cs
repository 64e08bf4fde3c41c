using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using GameControl;

/// <summary>
/// The tray's side of desktop updates: one menu item, hidden until the release feed offers a newer
/// signed release. Taking it downloads that release's setup, checks it against the signed size and
/// SHA-256, and starts it in its update mode.
/// </summary>
sealed class DesktopUpdater : IDisposable
{
    // As in the agent, redirects are disabled and buffered responses are capped at the 16 KB that
    // DesktopRelease.Verify accepts; the download itself is streamed.
    readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10), MaxResponseContentBufferSize = 16 * 1024 };
    readonly ToolStripMenuItem item = new() { Available = false };
    readonly NotifyIcon tray;
    DesktopRelease? offered;

    public DesktopUpdater(ContextMenuStrip menu, NotifyIcon tray)
    {
        this.tray = tray;
        item.Click += (_, _) => Take();
        // Index 1, between the tray's two items, where TrayContext expects it.
        menu.Items.Insert(1, item);
        Check();
    }

    async void Check()
    {
        // An unreachable feed or a refused release offers nothing; the agent still updates on its own.
        try { Offer(await http.GetStringAsync("https://updates.example/desktop/latest")); }
        catch { }
    }

    // Throws unless the release is signed with the release key; only a newer one shows the item.
    internal void Offer(string envelope)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Belvobex.ReleaseKey")!;
        var release = DesktopRelease.Verify(envelope, new StreamReader(stream).ReadToEnd());
        if (!release.IsNewer) return;
        offered = release;
        item.Text = TrayLanguage.Get("Install update") + " " + release.Version;
        item.Available = true;
    }

    async void Take()
    {
        var release = offered!;
        // A folder of its own per download, so no earlier file is started unchecked.
        var directory = Path.Combine(Path.GetTempPath(), "Belvobex-update-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(directory, "Belvobex.Setup.exe");
        item.Enabled = false;
        try
        {
            Directory.CreateDirectory(directory);
            using (var response = await http.GetAsync(release.Url + "?v=" + Uri.EscapeDataString(release.Version), HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                using var input = await response.Content.ReadAsStreamAsync();
                using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[64 * 1024];
                long total = 0;
                int count;
                // Stops as soon as the body passes the signed size; a shorter one fails below.
                while ((count = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    if ((total += count) > release.Size) throw new InvalidDataException("Update size mismatch");
                    await output.WriteAsync(buffer, 0, count);
                }
            }
            // Size and hash are checked on the file as written, right before it is started.
            using (var candidate = File.OpenRead(file))
            using (var sha = SHA256.Create())
                if (candidate.Length != release.Size || !BitConverter.ToString(sha.ComputeHash(candidate)).Replace("-", "").Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Update hash mismatch");
            // Started through the shell, net48's default, so Windows asks for the setup's elevation.
            Process.Start(new ProcessStartInfo(file, "--update-ui") { WorkingDirectory = directory })?.Dispose();
        }
        catch
        {
            try { Directory.Delete(directory, true); } catch { }
            tray.ShowBalloonTip(10000, "Belvobex", TrayLanguage.Get("The update could not be installed. Try again later."), ToolTipIcon.Warning);
        }
        finally { item.Enabled = true; }
    }

    public void Dispose() => http.Dispose();
}
