/*
 * Reports whether users in active Windows sessions belong to the built-in Administrators group, as
 * "admin", "standard", "no_user" or "unknown". Read enumerates terminal sessions and gets each
 * active user session's token. ReadToken classifies each token, and Combine merges the per-session
 * results. A failure along the way becomes "unknown".
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GameControl;

public static class InteractiveAccountSafety
{
    /// <summary>
    /// Mirrors WTS_SESSION_INFO: session id, station name pointer and connection state.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Session
    {
        public uint Id;
        public nint Station;
        public int State;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(
        nint server,
        int reserved,
        int version,
        out nint sessions,
        out int count);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out nint token);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [StructLayout(LayoutKind.Sequential)]
    private struct SidAndAttributes
    {
        public nint Sid;
        public uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FirstGroup
    {
        public uint Count;
        public SidAndAttributes Group;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        nint token,
        int informationClass,
        nint info,
        int length,
        out int required);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Admin wins over everything, then any unexpected state gives unknown. ["admin","unknown"] is
    /// admin, ["standard","unknown"] is unknown, and an empty list, as when no active user sessions
    /// exist, is no_user.
    /// </summary>
    public static string Combine(IEnumerable<string> states)
    {
        var values = states.ToArray();
        if (values.Contains("admin")) return "admin";
        if (values.Any(state => state != "standard" && state != "no_user"))
            return "unknown";
        return values.Contains("standard") ? "standard" : "no_user";
    }

    public static string Read()
    {
        if (!OperatingSystem.IsWindows()) return "unknown";
        nint sessions = nint.Zero;
        try
        {
            // Version must be 1. The count bound limits the pointer walk below.
            if (!WTSEnumerateSessions(
                    nint.Zero,
                    0,
                    1,
                    out sessions,
                    out var count) || count is < 0 or > 4096)
                return "unknown";

            var states = new List<string>();
            var size = Marshal.SizeOf<Session>();
            for (var index = 0; index < count; index++)
            {
                var session = Marshal.PtrToStructure<Session>(
                    nint.Add(sessions, index * size));
                // Skips session 0 and any session not in the WTSActive state, which is 0.
                if (session.Id == 0 || session.State != 0) continue;
                // A session whose token cannot be obtained makes the overall result unknown unless
                // another session is admin.
                if (!WTSQueryUserToken(session.Id, out var token))
                    { states.Add("unknown"); continue; }
                try { states.Add(ReadToken(token)); }
                finally { CloseHandle(token); }
            }
            return Combine(states);
        }
        catch { return "unknown"; }
        finally
        {
            // Runs after the catch returns too, so the session array is freed on every path once
            // allocated.
            if (sessions != nint.Zero) WTSFreeMemory(sessions);
        }
    }

    [SupportedOSPlatform("windows")]
    internal static string ReadToken(nint token)
    {
        const int GroupsClass = 2;
        // The first call, with no buffer, only reports the required size; class 2 is TokenGroups.
        GetTokenInformation(token, GroupsClass, nint.Zero, 0, out var required);
        if (required < sizeof(uint) || required > 1_048_576) return "unknown";
        var buffer = Marshal.AllocHGlobal(required);
        try
        {
            if (!GetTokenInformation(
                    token,
                    GroupsClass,
                    buffer,
                    required,
                    out _)) return "unknown";
            var count = Marshal.ReadInt32(buffer);
            var offset = Marshal.OffsetOf<FirstGroup>(nameof(FirstGroup.Group)).ToInt32();
            var itemSize = Marshal.SizeOf<SidAndAttributes>();
            // Rejects counts whose group entries would run past the filled buffer.
            if (count < 0 || count > 4096 || offset + (long)count * itemSize > required)
                return "unknown";
            for (var index = 0; index < count; index++)
            {
                var item = Marshal.PtrToStructure<SidAndAttributes>(
                    nint.Add(buffer, offset + index * itemSize));
                var sid = new System.Security.Principal.SecurityIdentifier(item.Sid);
                if (sid.IsWellKnown(
                        System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid))
                    return "admin";
            }
            // Standard means no group SID matched Administrators.
            return "standard";
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
