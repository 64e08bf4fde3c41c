using System.Text;
using GameControl;

public sealed class InstallerBundleTests
{
    static string SetupFile(byte[] trailer)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, [.. Encoding.ASCII.GetBytes("MZ setup program"), .. trailer]);
        return path;
    }

    static byte[] Trailer(string json, int length) =>
        [.. Encoding.UTF8.GetBytes(json), .. BitConverter.GetBytes(length), .. Encoding.ASCII.GetBytes("BELVOBEX-CONN1")];

    [Fact]
    public void ReadsTheConnectionAppendedToTheSetupFile()
    {
        const string json = "{\"device_id\":7}";
        Assert.Equal(json, InstallerBundle.Read(SetupFile(Trailer(json, Encoding.UTF8.GetByteCount(json)))));
        // A plain setup file has no connection, and a marked one with a bad length is refused.
        Assert.Null(InstallerBundle.Read(SetupFile([])));
        // A length of 1 << 20 (1,048,576) far exceeds the 15-byte JSON before the marker.
        Assert.Throws<InvalidDataException>(() => InstallerBundle.Read(SetupFile(Trailer(json, 1 << 20))));
    }
}
