/*
 * Loads and saves a language override in a small text file and applies it. It falls back to the
 * current UI culture name when no override is set.
 */
using System.IO;

internal static class LanguagePreference
{
    private static readonly string PathName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Belvobex","language.txt");
    public static string? Override { get; private set; }
    public static void Load()
    {
        try
        {
            // Files of 20 bytes or more are ignored. A value read is kept only if it is in the
            // supported list.
            if (File.Exists(PathName) && new FileInfo(PathName).Length < 20)
            {
                var value = File.ReadAllText(PathName).Trim();
                if (GameControl.TrayLanguage.Supported.Contains(value)) Override = value;
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        GameControl.TrayLanguage.Select(Override ?? System.Globalization.CultureInfo.CurrentUICulture.Name);
    }
    public static void Save(string? language)
    {
        // Applied in memory before writing, so a failed write still changes the language for this
        // run.
        Override = language; GameControl.TrayLanguage.Select(language ?? System.Globalization.CultureInfo.CurrentUICulture.Name);
        try { Directory.CreateDirectory(Path.GetDirectoryName(PathName)!); File.WriteAllText(PathName, language ?? ""); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
