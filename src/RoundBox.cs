/*
 * Wraps a text box or list box in a panel that paints a rounded, theme-coloured outline around it.
 * The constructor removes the inner control's own border. A single-line TextBox is then positioned
 * by PlaceBox, which centres it vertically inside the padding on every resize or font change. Any
 * other control is docked to fill. Focus and enabled changes force a repaint, so the outline's
 * colour and width follow focus. ApplyTheme recolours the inner control, and OnPaint fills the
 * rounded shape with that same back colour, so the panel and the control read as one surface.
 */
using System.Drawing.Drawing2D;

namespace Pelravia;

/// <summary>
/// A rounded, themed box around a borderless control.
/// </summary>
internal sealed class RoundBox : Panel
{
    private readonly Control box;

    /// <summary>
    /// Single-line text boxes keep their own font-based height, so PlaceBox positions them instead
    /// of docking them.
    /// </summary>
    private bool OneLine => box is TextBox t && !t.Multiline;

    public RoundBox(Control box)
    {
        this.box = box;
        if (box is TextBoxBase tb) tb.BorderStyle = BorderStyle.None;
        // With IntegralHeight off, the list fills the panel exactly rather than snapping to whole
        // rows.
        if (box is ListBox lb) { lb.BorderStyle = BorderStyle.None; lb.IntegralHeight = false; }
        box.Dock = OneLine ? DockStyle.None : DockStyle.Fill;
        Controls.Add(box);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        Cursor = box is TextBox ? Cursors.IBeam : Cursors.Default;
        // Clicks on the padding around the inner control pass focus to it.
        Click += (_, _) => box.Focus();
        box.GotFocus += (_, _) => Invalidate();
        box.LostFocus += (_, _) => Invalidate();
        box.EnabledChanged += (_, _) => Invalidate();
        Resize += (_, _) => PlaceBox();
        box.FontChanged += (_, _) => PlaceBox();
        Padding = Inner();
    }

    /// <summary>
    /// List boxes get an even 6-unit margin, and text boxes get a wider left and top inset. All
    /// values are DPI-scaled.
    /// </summary>
    private Padding Inner() => box is ListBox
        ? new Padding(LogicalToDeviceUnits(6))
        : new Padding(LogicalToDeviceUnits(10), LogicalToDeviceUnits(7), LogicalToDeviceUnits(6), LogicalToDeviceUnits(5));

    private void PlaceBox()
    {
        if (!OneLine) return; // fills via Dock
        // For example, Height 40 and box.Height 20 give a top of 10. The width never drops below
        // 20, even when the panel is narrower than its padding.
        box.SetBounds(Padding.Left, Math.Max(0, (Height - box.Height) / 2),
            Math.Max(20, Width - Padding.Horizontal), box.Height);
    }

    protected void OnDpiChangedAfterParent(EventArgs e)
    {
        Padding = Inner();
        PlaceBox();
    }

    public void ApplyTheme()
    {
        box.BackColor = Theme.InputBack;
        box.ForeColor = Theme.Text;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Match the parent's background rather than going transparent.
        g.Clear(Parent?.BackColor ?? Theme.Chrome);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel offset centres a 1-pixel pen on pixel rows, and shrinking by 1.5 keeps
        // the right and bottom edges inside the control.
        var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        // Capping the arc size at the rect height turns short panels into a pill shape without
        // overlapping arcs. For example, at 100% scaling a 12-pixel-tall panel uses 10.5 instead
        // of 18.
        var r = Math.Min(LogicalToDeviceUnits(18), rect.Height);
        using var path = new GraphicsPath();
        path.AddArc(rect.X, rect.Y, r, r, 180, 90);
        path.AddArc(rect.Right - r, rect.Y, r, r, 270, 90);
        path.AddArc(rect.Right - r, rect.Bottom - r, r, r, 0, 90);
        path.AddArc(rect.X, rect.Bottom - r, r, r, 90, 90);
        path.CloseFigure();
        using (var fill = new SolidBrush(box.BackColor)) g.FillPath(fill, path);
        // When focused, the outline is blue and 1.5 wide; otherwise it is grey and 1 wide.
        // Theme.Dark picks the shade in both cases.
        using var line = new Pen(box.Focused
            ? Theme.Dark ? Color.FromArgb(110, 170, 255) : Color.FromArgb(0, 110, 255)
            : Theme.Dark ? Color.FromArgb(80, 80, 88) : Color.FromArgb(200, 200, 206),
            box.Focused ? 1.5f : 1f);
        g.DrawPath(line, path);
    }
}
