// Stand-in for WMI's System.Management, which is not there off Windows: a non-Windows build of the
// agent compiles this in place of the package, so UpdateActivity reads process command lines here
// too. It holds only what UpdateActivity uses: a Win32_Process object by handle and its
// "CommandLine", read from /proc/<pid>/cmdline.
using System.Text;

namespace System.Management;

public sealed class ManagementObject(string path) : IDisposable
{
    // The handle is the process id between the quotes of "Win32_Process.Handle='123'".
    readonly string pid = path.Split('\'')[1];

    // UpdateActivity asks only for "CommandLine".
    public object? this[string property]
    {
        get
        {
            byte[] bytes;
            // A process that is gone has no object, as WMI answers "Not found".
            try { bytes = File.ReadAllBytes("/proc/" + pid + "/cmdline"); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { throw new ManagementException(error.Message); }
            // Arguments are NUL-separated; they join with spaces, quoted where they hold one, as a
            // Windows command line shows them. Kernel threads and zombies have none: WMI gives null.
            var args = Encoding.UTF8.GetString(bytes).Split('\0', StringSplitOptions.RemoveEmptyEntries);
            return args.Length == 0 ? null : string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
        }
    }

    public void Dispose() { }
}

public sealed class ManagementException(string message) : Exception(message);
