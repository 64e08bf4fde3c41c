// Written by issue 7, "Desktop updates: the tray's updater and the agent's automatic update".
sealed class DesktopUpdater(ContextMenuStrip menu, NotifyIcon tray) : IDisposable
{
    public void Dispose() { }
}
