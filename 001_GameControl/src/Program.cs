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
        if (!owner) return;
        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext(args.Contains("--show")));
    }
}
