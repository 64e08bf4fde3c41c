using System.Diagnostics;
using System.Text.Json;
using Belvobex.Desktop;
using GameControl;
using Microsoft.Win32;

/// <summary>
/// Installs, upgrades and removes the tray and the agent, whose builds this setup file carries as
/// resources named by their place in the install folder (tray/..., agent/...), so one downloaded
/// file installs both. The window runs the install or the update.
/// </summary>
sealed class Setup : Form
{
    // Program Files is empty under Mono off Windows, where /opt stands in for it.
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) is { Length: > 0 } programs ? programs : "/opt", "Belvobex");
    static readonly string Common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    static readonly string Root = Path.Combine(Common, "GameControl");
    static readonly string Tray = Path.Combine(Folder, "tray", "BelvobexTray.exe");
    // The agent runs as the service its own Program names.
    const string Service = "GameControl", RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public Setup(bool updateUi)
    {
        Text = "Belvobex Setup";
        ClientSize = new Size(460, 300);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(250, 249, 245);
        ForeColor = Color.FromArgb(24, 61, 52);
        Font = new Font("Segoe UI", 10);
        var layout = new ContentWindow(this);
        var panel = layout.Content;
        var button = new BrandButton { Text = updateUi ? "Update" : "Install", Height = 44, Tag = "full-width" };
        var outcome = new Label { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        panel.Controls.Add(new Label { Text = updateUi ? "Update Belvobex" : "Install Belvobex", AutoSize = true, Font = new Font(Font.FontFamily, 20, FontStyle.Bold), Margin = new Padding(0, 0, 0, 8) });
        panel.Controls.Add(new Label
        {
            Text = updateUi ? "This replaces the installed Belvobex with this version. Close any game first."
                : "This installs Belvobex, the game time app and the service that keeps your family's rules on this computer.",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 16)
        });
        panel.Controls.Add(button);
        panel.Controls.Add(outcome);
        // The install uses the connection appended to this setup file; a plain setup file has none.
        string? json = null;
        if (!updateUi)
            try { json = InstallerBundle.Read(typeof(Setup).Assembly.Location) ?? throw new InvalidDataException("This setup holds no connection. Download your personal installer from your dashboard."); }
            catch (Exception e) { outcome.Text = e.Message; button.Enabled = false; }
        button.Click += async (_, _) =>
        {
            button.Enabled = false;
            outcome.Text = updateUi ? "Updating…" : "Installing…";
            try
            {
                // Off the window's thread, so the window keeps painting while the agent starts.
                await Task.Run(() => { if (updateUi) UpgradeExisting(false); else InstallJson(json!); });
                outcome.Text = updateUi ? "Belvobex is up to date." : "Belvobex is installed and running.";
            }
            catch (Exception e) { outcome.Text = e.Message; button.Enabled = true; }
            // The outcome may take more lines than the window has room for.
            layout.Fit();
        };
    }

    internal static void Install(string path) => InstallJson(File.ReadAllText(path));

    internal static void InstallJson(string json)
    {
        // Only a Connection is accepted, so a wrong file fails before anything is installed.
        JsonSerializer.Deserialize<Connection>(json, PolicyEngine.Json);
        foreach (var name in Files()) Extract(name, Path.Combine(Folder, name));
        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(Root, "connection.json"), json);
        // The path is quoted inside, so a space in Program Files cannot split it.
        Sc($"create {Service} binPath= \"\\\"{Path.Combine(Folder, "agent", "GameControl.exe")}\\\"\" start= auto");
        Start();
        using (var run = Registry.LocalMachine.CreateSubKey(RunKey)) run.SetValue("Belvobex", "\"" + Tray + "\"");
        InteractiveLaunch.Start(Tray);
    }

    internal static void UpgradeExisting(bool automatic)
    {
        // The agent stops for the swap, so it waits until no game may be running.
        if (UpdateActivity.HasPossibleGame()) throw new InvalidOperationException("A game may be running. Update once it is closed.");
        string[] names = Files(), present = [.. names.Where(n => File.Exists(Path.Combine(Folder, n)))];
        // Files new in this build have nothing to back up, so they are placed at once.
        foreach (var name in names.Except(present)) Extract(name, Path.Combine(Folder, name));
        // Candidates are staged inside the install folder, on its volume, for the transaction to
        // move into place.
        string work = Path.Combine(Folder, "upgrade-" + Guid.NewGuid().ToString("N"));
        string[] candidates = [.. present.Select((_, i) => Path.Combine(work, i.ToString()))];
        for (int i = 0; i < present.Length; i++) Extract(present[i], candidates[i]);
        try { UpgradeTransaction.Run([.. present.Select(n => Path.Combine(Folder, n))], candidates, Path.Combine(work, "backup"), Stop, Start); }
        // The previous version is back in place, so its backups are dropped; after a failed
        // recovery (AggregateException) they stay for repair.
        catch (IOException) { Directory.Delete(work, true); throw; }
        Directory.Delete(work, true);
        // The automatic upgrade runs from the agent outside any user's session, so it starts the
        // tray for every signed-in user; the interactive one starts it for this user.
        if (automatic) InteractiveLaunch.StartForLoggedOnUsers(Tray);
        else InteractiveLaunch.Start(Tray);
    }

    internal static void Uninstall()
    {
        Stop();
        Sc("delete " + Service);
        using (var run = Registry.LocalMachine.OpenSubKey(RunKey, true)) run?.DeleteValue("Belvobex", false);
        // The agent's root and status go too, so nothing of Belvobex stays.
        foreach (var folder in new[] { Folder, Root, Path.Combine(Common, "BelvobexStatus") })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    static string[] Files() => [.. typeof(Setup).Assembly.GetManifestResourceNames().Where(n => n.StartsWith("tray/") || n.StartsWith("agent/"))];

    static void Extract(string name, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var source = typeof(Setup).Assembly.GetManifestResourceStream(name)!;
        using var target = File.Create(path);
        source.CopyTo(target);
    }

    // sc.exe speaks to the service control manager; off Windows the stand-in stubs/sc.exe on PATH
    // plays both.
    static string Sc(string arguments)
    {
        using var sc = Process.Start(new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })!;
        string output = sc.StandardOutput.ReadToEnd();
        sc.WaitForExit();
        return output;
    }

    // sc.exe returns while a service is still starting or stopping, so the state is asked again
    // until it settles, for at most 30 seconds.
    static string Settle(string command)
    {
        Sc(command + " " + Service);
        string state = Sc("query " + Service);
        for (int i = 0; i < 60 && state.Contains("PENDING"); i++) { Thread.Sleep(500); state = Sc("query " + Service); }
        return state;
    }

    static void Start()
    {
        if (!Settle("start").Contains("RUNNING")) throw new InvalidOperationException("The Belvobex service did not start.");
    }

    static void Stop() => Settle("stop");
}
