/*
 * Reports whether an update should wait because a game may be running. Any process outside session
 * 0 whose name the game catalog matches counts, unless it is excluded by its name, its path or its
 * command line. Failing to inspect a process also counts as a possible game, but an
 * InvalidOperationException just skips that process.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

namespace GameControl;

public sealed record CatalogGame(string Key,string Name,string[] Processes);

public static class UpdateActivity
{
    public static bool HasPossibleGame()
    {
        var all=Process.GetProcesses();
        try
        {
         foreach(var process in all)
         {
             try
             {
                 string name=process.ProcessName;
                 if(!GameCatalog.MatchingProcesses([name]).Any()||process.SessionId==0)continue;
                 if(name.Equals("busybox64",StringComparison.OrdinalIgnoreCase))continue;
                 if(name.Equals("Windows10Universal",StringComparison.OrdinalIgnoreCase))
                 {if(process.MainModule?.FileName.Contains(
                     "ROBLOX",StringComparison.OrdinalIgnoreCase)??true)return true;continue;}
                 if(name.Equals("dotnet",StringComparison.OrdinalIgnoreCase)||
                    name.Equals("java",StringComparison.OrdinalIgnoreCase)||
                    name.Equals("javaw",StringComparison.OrdinalIgnoreCase))
                 {
                  // For these runtimes, the command line read through WMI lets the catalog decide
                  // whether the process blocks the update.
                  using var wmiProcess=new ManagementObject("Win32_Process.Handle='"+process.Id+"'");
                  if(GameCatalog.RuntimeBlocksUpdate(name,wmiProcess["CommandLine"] as string))return true;
                  continue;
                 }
                 return true;
             }
             catch(InvalidOperationException){}
             catch(Win32Exception){return true;}
             catch(ManagementException){return true;}
             catch(COMException){return true;}
         }
        }
        finally{foreach(var process in all)process.Dispose();}
        return false;
    }
}
