using GameControl;

namespace BelvobexTray;

internal sealed partial class StatusWindow
{
    // Written by issue 6, "The tray's My game time window and its notices".
    private void Render(DisplayStatus status) { }
}
