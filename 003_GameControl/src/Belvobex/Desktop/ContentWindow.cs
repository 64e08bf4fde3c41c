/*
 * Hosts a form's controls in a scrolling, top-down flow panel and keeps them fitted to the window.
 * Arrange pushes the viewport width down through nested panels on every resize. Fit sizes the form
 * to the content's preferred height within the screen's working area and then keeps it on screen.
 * Fit runs when the form is shown and, off Mono, after each DPI change.
 */
namespace Belvobex.Desktop;

sealed class ContentWindow
{
    readonly Form form;
    readonly Panel viewport = new() { Dock = DockStyle.Fill, AutoScroll = true };
    internal FlowLayoutPanel Content { get; }
    bool arranging;
    /// <summary>
    /// The content height last used to size the form; -1 makes the next Fit resize, and a DPI
    /// change resets it to that.
    /// </summary>
    int lastPreferredHeight = -1;

    public ContentWindow(Form form, int padding = 22)
    {
        this.form = form;
        Content = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(padding),
            Margin = Padding.Empty
        };
        viewport.Controls.Add(Content);
        form.Controls.Add(viewport);
        form.Shown += (_, _) => Fit();
        form.Resize += (_, _) => Arrange();
        // Mono has neither DpiChanged nor DeviceDpi and fails a whole method that names one, so
        // both stand in methods of their own that run only off Mono.
        if (!OnMono) WatchDpi();
    }

    static readonly bool OnMono = Type.GetType("Mono.Runtime") is not null;

    void WatchDpi() => form.DpiChanged += (_, _) =>
    {
        lastPreferredHeight = -1;
        form.BeginInvoke(new Action(() => Fit()));
    };

    int Dpi() => form.DeviceDpi;

    void Widths(FlowLayoutPanel panel, int width)
    {
        panel.MinimumSize = new Size(width, 0);
        panel.MaximumSize = new Size(width, 0);
        panel.Width = width;
        foreach (Control control in panel.Controls)
        {
            // The width left for a child after the panel's padding and the child's margins, at
            // least 1; for example, width 400 with padding 22 per side and margin 3 per side gives
            // 400-44-6=350.
            int childWidth = Math.Max(1, width - panel.Padding.Horizontal - control.Margin.Horizontal);
            if (control is FlowLayoutPanel nested) Widths(nested, childWidth);
            else if (control is Label label)
            {
                label.MaximumSize = new Size(childWidth, 0);
                label.AutoSize = true;
            }
            else if (control is ComboBox || control.Tag as string == "full-width")
                control.Width = childWidth;
            else if (control.Width > childWidth) control.Width = childWidth;
        }
        panel.PerformLayout();
    }

    void Arrange()
    {
        // Setting widths can raise events that lead back here, so the flag makes nested calls
        // return at once and also makes Fit skip while it is set.
        if (arranging) return;
        arranging = true;
        try
        {
            Widths(Content, Math.Max(
                1,
                viewport.ClientSize.Width - SystemInformation.VerticalScrollBarWidth));
        }
        finally
        {
            arranging = false;
        }
    }

    internal void Fit(Rectangle? workArea = null)
    {
        if (arranging || form.IsDisposed || form.WindowState == FormWindowState.Minimized) return;
        Rectangle work = workArea ?? Screen.FromControl(form).WorkingArea;
        // A 12-pixel screen margin at 96 DPI, scaled to the form's DPI: 144 DPI gives 18. Mono
        // always uses 96.
        int margin = (int)Math.Round(12d * (OnMono ? 96 : Dpi()) / 96d);
        int maxWidth = Math.Max(1, work.Width - margin * 2);
        int maxHeight = Math.Max(1, work.Height - margin * 2);
        form.MinimumSize = Size.Empty;
        if (form.Width > maxWidth) form.Width = maxWidth;

        Arrange();
        int preferred = Content.PreferredSize.Height;
        // When the height is unchanged and already fits, a height the user chose is left alone.
        if (preferred != lastPreferredHeight || form.Height > maxHeight)
        {
            lastPreferredHeight = preferred;
            int nonClient = form.Height - form.ClientSize.Height;
            form.Height = Math.Min(maxHeight, preferred + nonClient);
            // Measure again at the final viewport width.
            Arrange();
        }
        // Moves a visible form back inside the work area; when it is larger than the area, Max
        // pins it to the left or top edge.
        if (form.Visible) form.Location = new Point(
            Math.Clamp(form.Left, work.Left, Math.Max(work.Left, work.Right - form.Width)),
            Math.Clamp(form.Top, work.Top, Math.Max(work.Top, work.Bottom - form.Height)));
    }
}
