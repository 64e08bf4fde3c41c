/*
 * Tracks extra budget minutes granted in status updates and reports how many were newly added
 * since the last one seen. It keeps the last receipt as JSON so that a restart does not report the
 * same grant again. The constructor loads that receipt when a path is given. Observe checks each
 * fresh status against it, replaces it, and saves it through a temporary file.
 */
using System.Text.Json;
using GameControl;

public sealed class BudgetGrantNotifications
{
    private readonly string? path;
    public int LatestMinutes => receipt?.LatestMinutes ?? 0;
    public record Receipt(string Scope, string Day, int Total, int LatestMinutes);
    private Receipt? receipt;

    public BudgetGrantNotifications(string? path = null)
    {
        this.path = path;
        if (path == null) return;
        try
        {
            // Files of 4096 bytes or more are ignored, so no receipt is loaded.
            if (File.Exists(path) && new FileInfo(path).Length < 4096)
                receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public int Observe(DisplayStatus status, bool fresh)
    {
        if (!fresh || !status.HasPolicy || string.IsNullOrWhiteSpace(status.BudgetReceiptScope) ||
            status.BudgetExtraMinutes is not { } total || total is < 0 or > 720 ||
            !DateOnly.TryParseExact(status.BudgetDay, "yyyy-MM-dd", out _)) return 0;
        bool sameScope = receipt?.Scope == status.BudgetReceiptScope;
        bool sameDay = sameScope && receipt!.Day == status.BudgetDay;
        // Stored scope A, day D, total 30; status A, D, 45 gives 15. The same scope on a new day
        // with total 20 gives 20. With no receipt or a different scope the result is 0.
        int added = receipt == null || !sameScope ? 0 : Math.Max(0, total - (sameDay ? receipt.Total : 0));
        // Keeps the earlier grant size on the same day when nothing was added, and resets it to 0
        // on another day.
        int latest = added > 0 ? added : sameDay ? receipt!.LatestMinutes : 0;
        var next = new Receipt(status.BudgetReceiptScope!, status.BudgetDay, total, latest);
        // Record equality makes an unchanged status return 0 without writing.
        if (next == receipt) return 0;
        receipt = next;
        if (path != null)
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(receipt)); File.Move(path + ".tmp", path, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return added;
    }
}
