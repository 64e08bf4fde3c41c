using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

// These install for real, as root: the programs into /opt/Belvobex, the agent as a service of the
// SCM stand-in (stubs/sc.exe on PATH). Each test uninstalls after itself.
public sealed class SetupTests : IDisposable
{
    const string Json = "{\"schema_version\":1,\"device_id\":7,\"policy_url\":\"http://127.0.0.1:9/policy\",\"token\":\"t\",\"public_key\":\"k\"}";
    const string Agent = "/opt/Belvobex/agent/GameControl.dll", Connection = "/usr/share/GameControl/connection.json";
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory, SetupFile = Path.Combine(Here, "Belvobex.Setup.exe");

    public void Dispose() => Setup.Uninstall();

    static void Install()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, Json);
        try { Setup.Install(file); } finally { File.Delete(file); }
    }

    static (int Code, string Output) Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    // A copy of this setup file, changed, alone in a folder of its own, as a downloaded setup runs.
    static string SetupCopy(string name, byte[] content)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Belvobex.Setup.Tests")).FullName, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    // As the service control manager sees it: running, after having said it started.
    static bool AgentRuns() => Run("sc.exe", "query GameControl").Output.Contains("RUNNING");

    static object? RunValue() => Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("Belvobex");

    [Fact]
    public void InstallsFromAConnectionFile()
    {
        Install();
        Assert.True(File.Exists("/opt/Belvobex/tray/BelvobexTray.exe"));
        Assert.Equal(Json, File.ReadAllText(Connection));
        Assert.Contains("AUTO_START", Run("sc.exe", "qc GameControl").Output);
        Assert.Equal("\"/opt/Belvobex/tray/BelvobexTray.exe\"", RunValue());
        Assert.True(AgentRuns());
    }

    [Fact]
    public void InstallsTheConnectionBundledInTheSetupFile()
    {
        // A personal installer: the connection, its length and the marker appended to the setup.
        var json = Encoding.UTF8.GetBytes(Json);
        var bundled = SetupCopy("Belvobex.Setup.bundled.exe", [.. File.ReadAllBytes(SetupFile), .. json, .. BitConverter.GetBytes(json.Length), .. Encoding.ASCII.GetBytes("BELVOBEX-CONN1")]);
        Assert.Equal((0, ""), Run("mono", bundled + " --install-bundled"));
        Assert.Equal(Json, File.ReadAllText(Connection));
        Assert.True(AgentRuns());
    }

    [Fact]
    public void RollsBackAnUpgradeWhoseAgentFailsToStart()
    {
        Install();
        var agent = File.ReadAllBytes(Agent);
        // A build whose agent cannot load: this setup with the first byte of its embedded agent
        // spoilt.
        var setup = File.ReadAllBytes(SetupFile);
        int at = Enumerable.Range(0, setup.Length - agent.Length).First(i => new ArraySegment<byte>(setup, i, agent.Length).SequenceEqual(agent));
        setup[at] ^= 0xff;
        var (code, output) = Run("mono", SetupCopy("Belvobex.Setup.broken.exe", setup) + " --upgrade");
        Assert.Equal(1, code);
        Assert.Contains("previous version restored", output);
        Assert.Equal(agent, File.ReadAllBytes(Agent));
        Assert.True(AgentRuns());
    }

    [Fact]
    public void UninstallsTheAgentAndTheFiles()
    {
        Install();
        Setup.Uninstall();
        // The SCM keeps a running service that is deleted until it stops.
        Assert.Contains("1060", Run("sc.exe", "query GameControl").Output);
        Assert.False(Directory.Exists("/opt/Belvobex") || Directory.Exists("/usr/share/GameControl"));
        Assert.Null(RunValue());
    }

    [Fact]
    public void ASecondSetupExitsWith1618()
    {
        // The first setup holds its window open; Linux keeps only the low byte of an exit code.
        using var first = Process.Start("mono", SetupFile)!;
        try
        {
            Assert.False(first.WaitForExit(3000));
            Assert.Equal(1618 & 0xff, Run("mono", SetupFile + " --uninstall").Code);
        }
        finally { first.Kill(); }
    }
}
