/*
 * Checks a staged update directory before use. The directory and its two files must have no
 * reparse point, and the directory must be at most seven days old. The manifest must be at most 16
 * KiB, DesktopRelease.Verify must accept it with the given public key, and the release must be
 * newer. The binary's size and SHA-256 must match the manifest, and each failed check throws
 * InvalidDataException.
 */
using System.Security.Cryptography;

namespace GameControl;

public static class PendingUpdate
{
    public static async Task<DesktopRelease> Verify(
        string directory,
        string publicKey,
        CancellationToken stop)
    {
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Linked update directory");
        if (DateTime.UtcNow - Directory.GetCreationTimeUtc(directory) > TimeSpan.FromDays(7))
            throw new InvalidDataException("Expired pending update");
        var manifest = Path.Combine(directory, "release.json");
        var binary = Path.Combine(directory, "Belvobex.Setup.exe");
        foreach (var path in new[] { manifest, binary })
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Linked update file");
        if (new FileInfo(manifest).Length > 16 * 1024)
            throw new InvalidDataException("Manifest too large");
        var release = DesktopRelease.Verify(
            await File.ReadAllTextAsync(manifest, stop),
            publicKey);
        // Size is compared before hashing, so an incomplete download fails without being read.
        if (!release.IsNewer || new FileInfo(binary).Length != release.Size)
            throw new InvalidDataException("Obsolete or incomplete update");
        await using var stream = File.OpenRead(binary);
        if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, stop))
            .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Update hash mismatch");
        return release;
    }
}
