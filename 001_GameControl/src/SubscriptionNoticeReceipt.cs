using System.Text.Json;

/// <summary>
/// Remembers the last subscription state seen, so the child is told of each change once, even
/// across restarts.
/// </summary>
public sealed class SubscriptionNoticeReceipt
{
    private readonly string path;
    public record Receipt(string State);
    private Receipt? receipt;

    public SubscriptionNoticeReceipt(string path)
    {
        this.path = path;
        try
        {
            // Files of 4096 bytes or more are ignored, as are unreadable or malformed ones, which
            // leaves no receipt.
            if (File.Exists(path) && new FileInfo(path).Length < 4096)
                receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>
    /// True once for each state that differs from the one last seen. A first receipt reports
    /// nothing, so a new install does not tell of the state it starts in.
    /// </summary>
    public bool Changed(string state)
    {
        if (receipt?.State == state) return false;
        var first = receipt == null;
        receipt = new Receipt(state);
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(receipt)); File.Move(path + ".tmp", path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return !first;
    }
}
