namespace BelvobexTray;

/// <summary>
/// The window's header: the tray icon beside the product name.
/// </summary>
sealed class StatusBrand : FlowLayoutPanel
{
    public StatusBrand(Image icon)
    {
        AutoSize = true;
        WrapContents = false;
        Margin = new Padding(0, 0, 0, 12);
        Controls.Add(new PictureBox { Image = icon, Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 10, 0) });
        Controls.Add(new Label { Text = "Belvobex", AutoSize = true, Font = new Font("Segoe UI", 14, FontStyle.Bold), Margin = new Padding(0, 4, 0, 0) });
    }
}
