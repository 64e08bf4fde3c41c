/*
 * Keeps the tray's current language and its string catalogs. Catalog is filled from every
 * supported language's JSON resource before Current is resolved from the UI culture. Get looks a
 * key up in the current language, then English, then returns the key itself.
 */
using System.Globalization;
using System.Text.Json;

namespace GameControl;

public static class TrayLanguage
{
    public static readonly string[] Supported =
    [
        "en","sv","de","da","nb","fi","fr","es","it","pt","nl","pl","cs","ro","uk","ru","tr",
        "ja","ko","zh"
    ];

    private static readonly Dictionary<string, Dictionary<string, string>> Catalog = Load();
    public static string Current { get; private set; } = Resolve(CultureInfo.CurrentUICulture.Name);

    public static string Resolve(string? culture)
    {
        try
        {
            // Reduces a culture name such as "de-AT" to "de"; Norwegian "no" and "nn" become "nb",
            // and unsupported or unknown names become "en".
            var language = CultureInfo.GetCultureInfo(culture ?? "").TwoLetterISOLanguageName;
            if (language is "no" or "nn")
                language = "nb";
            return Supported.Contains(language) ? language : "en";
        }
        catch (CultureNotFoundException)
        {
            return "en";
        }
    }

    public static void Select(string language) => Current = Resolve(language);
    public static string Get(string key) => Catalog[Current].TryGetValue(key, out var value)
        ? value
        : Catalog["en"].GetValueOrDefault(key, key);
    /// <summary>
    /// Day 7 wraps to 0, Sunday; 1 is Monday.
    /// </summary>
    public static string Day(int day) => CultureInfo.GetCultureInfo(Current).DateTimeFormat
        .GetAbbreviatedDayName((DayOfWeek)(day % 7));
    /// <summary>
    /// Throws KeyNotFoundException for codes outside Supported, since nothing resolves the argument
    /// first.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Strings(string language) => Catalog[language];

    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        var result = new Dictionary<string, Dictionary<string, string>>();
        foreach (var language in Supported)
        {
            // A missing or null-deserializing resource throws, failing type initialization.
            using var stream = typeof(TrayLanguage).Assembly
                .GetManifestResourceStream($"Belvobex.Languages.{language}.json")
                ?? throw new InvalidDataException("Missing language resource");
            result[language] = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
                ?? throw new InvalidDataException("Invalid language resource");
        }
        return result;
    }
}
