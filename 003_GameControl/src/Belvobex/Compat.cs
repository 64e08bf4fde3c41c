// Members that net48 lacks and no package gives, for the tray and setup under Mono. Only the
// members the code calls are here.
#if NETFRAMEWORK
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace System
{
    readonly record struct DateOnly(DateTime Date)
    {
        public static bool TryParseExact(string? s, string format, out DateOnly result) =>
            TryParseExact(s, format, null, DateTimeStyles.None, out result);
        public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
        {
            var parsed = DateTime.TryParseExact(s, format, provider, style, out var value);
            result = new(value.Date);
            return parsed;
        }
    }

    readonly record struct TimeOnly(TimeSpan Time) : IComparable<TimeOnly>
    {
        public static TimeOnly FromDateTime(DateTime value) => new(value.TimeOfDay);
        public static TimeOnly ParseExact(string s, string format) =>
            TryParseExact(s, format, out var result) ? result : throw new FormatException();
        // NoCurrentDateDefault keeps a time-only format on day one, so only the time is read.
        public static bool TryParseExact(string? s, string format, out TimeOnly result)
        {
            var parsed = DateTime.TryParseExact(s, format, null, DateTimeStyles.NoCurrentDateDefault, out var value);
            result = new(value.TimeOfDay);
            return parsed;
        }
        public int CompareTo(TimeOnly other) => Time.CompareTo(other.Time);
        public static bool operator <(TimeOnly left, TimeOnly right) => left.Time < right.Time;
        public static bool operator >(TimeOnly left, TimeOnly right) => left.Time > right.Time;
        public static bool operator <=(TimeOnly left, TimeOnly right) => left.Time <= right.Time;
        public static bool operator >=(TimeOnly left, TimeOnly right) => left.Time >= right.Time;
    }
}

static class Compat
{
    // PEM holds a SubjectPublicKeyInfo ("PUBLIC KEY") or a PKCS#1 "RSA PUBLIC KEY"; either reads
    // as RSA parameters.
    public static void ImportFromPem(this RSA rsa, string pem) =>
        rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaKeyParameters)new PemReader(new StringReader(pem)).ReadObject()));

    public static IEnumerable<T> Select<T>(this MatchCollection matches, Func<Match, T> selector) =>
        matches.Cast<Match>().Select(selector);

    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    extension(Application)
    {
        // net48 has only process-wide DPI awareness; Mono has no user32 to set it and scales
        // nothing, so it answers false there.
        public static bool SetHighDpiMode(HighDpiMode mode) => Type.GetType("Mono.Runtime") is null && SetProcessDPIAware();
    }
}

enum HighDpiMode { SystemAware }
#endif
