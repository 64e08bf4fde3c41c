namespace BelvobexTray;

/// <summary>
/// The white card that holds today's summary: a top-down panel whose padding leaves the 410-pixel
/// labels inside its 440-pixel width.
/// </summary>
sealed class GameStatusCard : FlowLayoutPanel
{
    public GameStatusCard()
    {
        AutoSize = true;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        BackColor = Color.White;
        Padding = new Padding(15);
        Margin = new Padding(0, 4, 0, 4);
    }
}
