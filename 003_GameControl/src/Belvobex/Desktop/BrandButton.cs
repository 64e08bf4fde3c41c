/*
 * Paints a button with fixed brand colors: dark with white text when enabled, pale with dark text
 * when disabled, and system control colors under high contrast. The text is centered and wrapped,
 * and a focus rectangle is drawn four pixels inside the edge.
 */
namespace Belvobex.Desktop;

sealed class BrandButton : Button
{
    protected override void OnPaint(PaintEventArgs e)
    {
        Color back = SystemInformation.HighContrast ? SystemColors.Control
            : Enabled ? Color.FromArgb(23, 59, 51) : Color.FromArgb(219, 232, 224);
        Color fore = SystemInformation.HighContrast ? SystemColors.ControlText
            : Enabled ? Color.White : Color.FromArgb(23, 59, 51);
        e.Graphics.Clear(back);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4), fore, back);
    }
}
