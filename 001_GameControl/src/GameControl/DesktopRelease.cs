/*
 * Checks a signed release envelope and exposes the release it carries, plus whether that release
 * is ahead of the running build. Verify should succeed before IsNewer is used, since IsNewer
 * reparses Version without checking it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace GameControl;

// Signed desktop release metadata.
public sealed record DesktopRelease(string Version, string Url, string Sha256, long Size)
{
    // Compiled assembly version.
    public static string CurrentVersion => typeof(DesktopRelease).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// The signature covers the exact base64-decoded payload bytes, so the inner JSON is read only
    /// after RSA PKCS#1 SHA-256 verification passes; a missing property or bad base64 throws from
    /// the JSON or Convert calls instead of returning.
    /// </summary>
    public static DesktopRelease Verify(string envelope, string publicKey)
    {
        if (envelope.Length > 16 * 1024) throw new InvalidDataException("Release information too large.");
        using var document = JsonDocument.Parse(envelope);
        var root = document.RootElement;
        if (root.GetProperty("algorithm").GetString() != "RS256") throw new InvalidDataException("Invalid update signature.");
        var payload = Convert.FromBase64String(root.GetProperty("payload").GetString()!);
        using var key = RSA.Create();
        key.ImportFromPem(publicKey);
        if (!key.VerifyData(payload, Convert.FromBase64String(root.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Invalid update signature.");
        using var inner = JsonDocument.Parse(payload);
        var value = inner.RootElement;
        var release = new DesktopRelease(value.GetProperty("version").GetString()!, value.GetProperty("url").GetString()!,
            value.GetProperty("sha256").GetString()!, value.GetProperty("size").GetInt64());
        // Accepts only a parseable version, one fixed download address, a 64-character hex digest
        // and a size from 1 to 400,000,000 bytes.
        if (!System.Version.TryParse(release.Version, out _) || release.Url != "https://updates.example/downloads/desktop-setup-preview.exe" ||
            release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit) || release.Size is < 1 or > 400_000_000)
            throw new InvalidDataException("Invalid update information.");
        return release;
    }
    /// <summary>
    /// Revision is dropped and a missing build becomes 0, so "2.1" compares as 2.1.0 and is not
    /// newer than a 2.1.0 build.
    /// </summary>
    public bool IsNewer => System.Version.Parse(Version) is var v && new System.Version(v.Major, v.Minor, Math.Max(v.Build, 0)) > System.Version.Parse(CurrentVersion);
}
