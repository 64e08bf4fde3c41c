using System.Threading;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The session-local named mutex allows one tray instance per user session, and a second
        // launch exits at once.
        using var mutex = new Mutex(true, @"Local\BelvobexTray", out var owner);
        if (!owner || !UserLock()) return;
        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext(args.Contains("--show")));
    }

    static FileStream? userLock;
    // Mono shares a named mutex only within one process, so there a lock on a file in this user's
    // tray folder, held while this process lives, keeps a second tray out too.
    static bool UserLock()
    {
        if (Type.GetType("Mono.Runtime") is null) return true;
        var folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvobex"));
        try { userLock = new FileStream(Path.Combine(folder.FullName, "tray.lock"), FileMode.OpenOrCreate); userLock.Lock(0, 0); return true; }
        catch (IOException) { return false; }
    }
}
