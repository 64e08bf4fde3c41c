/*
 * Reads a UTF-8 payload appended to the end of a file in the order payload bytes, four-byte
 * little-endian length, then a fixed ASCII marker. Returns null when the marker is absent. Throws
 * when the length is below 2, above 16384 or larger than the file can hold.
 */
namespace GameControl;
public static class InstallerBundle
{
 public static string? Read(string path)
 {
  using var stream=File.OpenRead(path);
  byte[] marker=System.Text.Encoding.ASCII.GetBytes("BELVOBEX-CONN1");
  if(stream.Length<marker.Length+4)return null;
  stream.Seek(-marker.Length,SeekOrigin.End);
  byte[] end=new byte[marker.Length];stream.ReadExactly(end);
  if(!end.SequenceEqual(marker))return null;
  stream.Seek(-marker.Length-4,SeekOrigin.End);
  Span<byte> size=stackalloc byte[4];
  stream.ReadExactly(size);
  int length=System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(size);
  if(length<2||length>16384||length>stream.Length-marker.Length-4)
   throw new InvalidDataException("Invalid personal installer. Download it again from your dashboard.");
  stream.Seek(-marker.Length-4-length,SeekOrigin.End);
  byte[] json=new byte[length];stream.ReadExactly(json);
  return System.Text.Encoding.UTF8.GetString(json);
 }
}
