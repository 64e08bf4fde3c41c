/*
 * Parses and checks a signed release description, and says whether it is newer than the running
 * assembly.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GameControl;

public sealed record DesktopRelease(string Version,string Url,string Sha256,long Size)
{
    public static string CurrentVersion=>typeof(DesktopRelease).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// The RSA signature (PKCS#1, SHA-256) is checked over the raw payload bytes before the payload
    /// is parsed, so no unsigned content is ever read. A missing or non-string property throws
    /// instead of passing.
    /// </summary>
    public static DesktopRelease Verify(string envelope,string publicKey)
    {
        if(envelope.Length>16*1024)throw new InvalidDataException("Release information too large.");
        using var signed=JsonDocument.Parse(envelope);
        var root=signed.RootElement;
        if(root.GetProperty("algorithm").GetString()!="RS256")throw new InvalidDataException("Invalid update signature.");
        byte[] payload=Convert.FromBase64String(root.GetProperty("payload").GetString()!);
        using var key=RSA.Create();
        key.ImportFromPem(publicKey);
        if(!key.VerifyData(payload,Convert.FromBase64String(root.GetProperty("signature").GetString()!),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Invalid update signature.");

        using var body=JsonDocument.Parse(payload);
        var data=body.RootElement;
        var release=new DesktopRelease(data.GetProperty("version").GetString()!,data.GetProperty("url").GetString()!,
            data.GetProperty("sha256").GetString()!,data.GetProperty("size").GetInt64());
        // Even a correctly signed payload is refused unless the version parses, the URL is the one
        // fixed download address, the hash is 64 hex digits, and the size is from 1 to 400,000,000
        // bytes.
        if(!System.Version.TryParse(release.Version,out _)||release.Url!="https://updates.example/downloads/desktop-setup-preview.exe"||release.Sha256.Length!=64||!release.Sha256.All(Uri.IsHexDigit)||release.Size is<1 or>400_000_000)
            throw new InvalidDataException("Invalid update information.");
        return release;
    }
    /// <summary>
    /// Compares the release's first three parts (a missing third counts as 0) with the three-part
    /// assembly version, so a newer fourth component alone is not treated as newer.
    /// </summary>
    public bool IsNewer=>System.Version.Parse(Version) is var v&&new System.Version(v.Major,v.Minor,Math.Max(v.Build,0))>System.Version.Parse(CurrentVersion);
}
