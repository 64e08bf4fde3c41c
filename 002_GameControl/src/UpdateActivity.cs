using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

namespace GameControl;

/// <summary>
/// Whether a game may be running, asked before a staged update is installed. Each
/// process is examined independently and any proof of a possible game wins, so
/// one process disappearing between the snapshot and its module-path read cannot
/// hide a game in another.
/// </summary>
public static class UpdateActivity
{
    /// <summary>
    /// Every catalog executable is proof by its name alone, but for the hosts that
    /// other programs share: busybox64 never counts, Windows10Universal counts unless
    /// its path rules out Roblox, and the dotnet and Java runtimes count only when
    /// their command line names a game.
    /// Access denial or WMI failure while reading a command line fails closed;
    /// a process that exited before it could be queried is skipped.
    /// </summary>
    public static bool HasPossibleGame()
    {
        // Every process is disposed in the finally block below, including the ones skipped or
        // returned past.
        var processes = Process.GetProcesses();
        try
        {
            foreach (var process in processes)
            {
                try
                {
                    var name = process.ProcessName;
                    // No catalog process is in session 0. Querying inaccessible
                    // SYSTEM processes can spend the idle interactivity deadline.
                    if (GameCatalog.MatchingProcesses([name]).Any() && process.SessionId != 0)
                    {
                        // A catalog name that is never treated as proof of a game, even outside
                        // session 0.
                        if (name.Equals("busybox64", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (name.Equals("Windows10Universal", StringComparison.OrdinalIgnoreCase))
                        {
                            // A null main module counts as a possible game, so only a path
                            // readable without the text rules this host out.
                            if (process.MainModule?.FileName.Contains("ROBLOX", StringComparison.OrdinalIgnoreCase) ?? true)
                            {
                                return true;
                            }
                            continue;
                        }
                        if (name.Equals("dotnet", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("java", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("javaw", StringComparison.OrdinalIgnoreCase))
                        {
                            // The command line is read through WMI.
                            using var wmiProcess = new ManagementObject("Win32_Process.Handle='" + process.Id + "'");
                            // A null command line is passed through and left to the catalog rule
                            // to decide.
                            if (GameCatalog.RuntimeBlocksUpdate(name, wmiProcess["CommandLine"] as string))
                            {
                                return true;
                            }
                            continue;
                        }
                        // Any other catalog executable is proof by name alone, with no path or
                        // command line read.
                        return true;
                    }
                }
                catch (InvalidOperationException)
                {
                    // Skipping here keeps one vanished process from hiding games in the remaining
                    // processes.
                    continue; // accepted Process race: exited between enumeration and query
                }
                catch (Win32Exception)
                {
                    // Returning true here assumes a game when a candidate cannot be inspected, so
                    // updates wait.
                    return true; // access denied: the candidate cannot be proven harmless
                }
                catch (ManagementException)
                {
                    return true; // WMI faults cannot prove the candidate harmless
                }
                catch (COMException)
                {
                    return true; // other WMI/DCOM faults cannot prove the candidate harmless
                }
            }
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
        // Reached only when no process gave proof of a possible game, or the list was empty.
        return false;
    }
}
