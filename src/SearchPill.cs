/*
 * Draws a rounded search field with a magnifier glyph painted inside its left edge and a
 * borderless TextBox to the right of the glyph. PlaceBox reserves a 36-unit gap on the left for
 * the glyph and 10 units on the right, and centres the text box vertically. The glyph appears only
 * after ApplyTheme has run: ApplyTheme recolours the box, renders the glyph at a DPI-scaled size,
 * and repositions the box. As in RoundBox, the outline follows focus.
 */
using System.Drawing.Drawing2D;

namespace Pelravia;

/// <summary>
/// RoundBox's sibling for a search box that needs a glyph *inside* it.
/// </summary>
internal sealed class SearchPill : Panel
{
    private readonly TextBox box;
    /// <summary>
    /// The glyph stays null until ApplyTheme runs, and OnPaint skips it until then.
    /// </summary>
    private Bitmap? glyph;

    public SearchPill(TextBox box)
    {
        this.box = box;
        box.BorderStyle = BorderStyle.None;
        box.Dock = DockStyle.None;
        Controls.Add(box);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        Cursor = Cursors.IBeam;
        Click += (_, _) => box.Focus();
        Resize += (_, _) => PlaceBox();
        box.GotFocus += (_, _) => Invalidate();
        box.LostFocus += (_, _) => Invalidate();
    }

    public void ApplyTheme()
    {
        box.BackColor = Theme.InputBack;
        box.ForeColor = Theme.Text;
        // The previous bitmap is disposed before being replaced, because each theme change
        // re-renders the glyph in the current SubText colour.
        glyph?.Dispose();
        glyph = Icons.Draw("search", LogicalToDeviceUnits(18), Icons.Style.Line, Theme.SubText, false);
        PlaceBox();
        Invalidate();
    }

    private void PlaceBox()
    {
        var left = LogicalToDeviceUnits(36);
        // For example, at 100% scaling a Width of 200 places the box at 36 with a width of 154.
        box.SetBounds(left, Math.Max(0, (Height - box.Height) / 2), Math.Max(20, Width - left - LogicalToDeviceUnits(10)), box.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Chrome);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        var r = Math.Min(LogicalToDeviceUnits(18), rect.Height);
        using var path = new GraphicsPath();
        path.AddArc(rect.X, rect.Y, r, r, 180, 90);
        path.AddArc(rect.Right - r, rect.Y, r, r, 270, 90);
        path.AddArc(rect.Right - r, rect.Bottom - r, r, r, 0, 90);
        path.AddArc(rect.X, rect.Bottom - r, r, r, 90, 90);
        path.CloseFigure();
        // Unlike RoundBox, the fill uses Theme.InputBack directly instead of the inner box's
        // colour.
        using (var fill = new SolidBrush(Theme.InputBack)) g.FillPath(fill, path);
        using var line = new Pen(box.Focused
            ? Theme.Dark ? Color.FromArgb(110, 170, 255) : Color.FromArgb(0, 110, 255)
            : Theme.Dark ? Color.FromArgb(80, 80, 88) : Color.FromArgb(200, 200, 206),
            box.Focused ? 1.5f : 1f);
        g.DrawPath(line, path);
        // The glyph is drawn 12 units from the left and centred vertically, inside the gap that
        // PlaceBox leaves free.
        if (glyph != null) g.DrawImage(glyph, LogicalToDeviceUnits(12), (Height - glyph.Height) / 2);
    }
}
