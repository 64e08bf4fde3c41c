/*
 * Swaps installed binaries for staged ones, matched by position, and rolls back on failure. Before
 * calling stop, it checks that each staged file exists and backs up each installed one. On any
 * later failure it stops again, restores the replaced files, restarts and throws IOException. If
 * that recovery fails too, an AggregateException carries both errors.
 */
namespace GameControl;

public static class UpgradeTransaction
{
    public static void Run(string[] installed, string[] candidates,
        string backupDirectory, Action stop, Action startAndVerify)
    {
        Directory.CreateDirectory(backupDirectory);
        string[] backups=installed.Select((_,i)=>Path.Combine(
         backupDirectory,i+".bak")).ToArray();
        // Verify every candidate before stopping anything and preserving
        // every previously installed binary before stopping anything.
        for(int i=0;i<installed.Length;i++)
        {
            if(!File.Exists(candidates[i]))throw new IOException("Missing staged binary");
            // Passing false for overwrite makes a leftover backup throw here, before anything is
            // stopped.
            File.Copy(installed[i],backups[i],false);
        }
        bool[] replaced=new bool[installed.Length];
        try
        {
            stop();
            for(int i=0;i<installed.Length;i++)
            {
                File.Move(candidates[i],installed[i],true);replaced[i]=true;
            }
            startAndVerify();
        }
        catch(Exception e)
        {
            try
            {
                stop();
                for(int i=0;i<installed.Length;i++)
                    if(replaced[i])File.Copy(backups[i],installed[i],true);
                startAndVerify();
            }
            catch(Exception recovery)
            {
                throw new AggregateException(
                    "Update and recovery failed; retained backup requires repair.",
                    e,recovery);
            }
            throw new IOException("Update failed; previous version restored.",e);
        }
    }
}
