/*
 * Reads a UTF-8 payload appended to a file in the layout payload, then a 4-byte little-endian
 * length, then an ASCII marker; returns null when the marker is absent.
 */
using System.Buffers.Binary;
using System.Text;

namespace GameControl;

public static class InstallerBundle
{
    public static string? Read(string path)
    {
        using var stream = File.OpenRead(path);
        var marker = Encoding.ASCII.GetBytes("BELVOBEX-CONN1");
        if (stream.Length < marker.Length + 4) return null;
        stream.Seek(-marker.Length, SeekOrigin.End);
        Span<byte> tail = stackalloc byte[marker.Length];
        stream.ReadExactly(tail);
        if (!tail.SequenceEqual(marker)) return null;
        stream.Seek(-marker.Length - 4, SeekOrigin.End);
        Span<byte> size = stackalloc byte[4];
        stream.ReadExactly(size);
        var length = BinaryPrimitives.ReadInt32LittleEndian(size);
        // Lengths outside 2 to 16384 bytes, or longer than the bytes before the length field,
        // throw instead of returning null.
        if (length < 2 || length > 16 * 1024 || length > stream.Length - marker.Length - 4)
            throw new InvalidDataException("Invalid personal installer. Download it again from your dashboard.");
        // With a 14-byte marker, a 1000-byte file and a length of 100, the payload starts at
        // offset 882.
        stream.Seek(-marker.Length - 4 - length, SeekOrigin.End);
        var payload = new byte[length];
        stream.ReadExactly(payload);
        return Encoding.UTF8.GetString(payload);
    }
}
