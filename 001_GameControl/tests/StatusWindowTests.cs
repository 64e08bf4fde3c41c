using BelvobexTray;

public sealed class StatusWindowTests
{
    static readonly string StatusPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvobexStatus", "status.json");

    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    [Fact]
    public void WithoutAgentShowsStatusUnavailable()
    {
        File.Delete(StatusPath);
        using var window = new StatusWindow();
        window.RefreshStatus();
        Assert.Contains(All(window), c => c is Label && c.Text == "Status unavailable. Ask a parent to check Belvobex.");
    }
}
