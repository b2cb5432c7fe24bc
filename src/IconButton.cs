/*
 * Paints a borderless button by hand: a rounded fill in the button's own colours, then its Image
 * and Text centred together as one group. The mouse handlers only set two flags and invalidate,
 * and OnPaint reads those flags to pick between BackColor and the FlatAppearance hover and press
 * colours. ContentHeight, when it lies between zero and the control's height, shrinks the painted
 * area to a strip along the bottom edge. Everything outside that area is cleared to the parent's
 * background.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Pelravia;

/// <summary>
/// A chromeless button with a drawn icon, and its label beside it when it has one, centred together.
/// The colours are the button's own (Theme.IconButtons sets them). When the button stands taller
/// than its ContentHeight, as the compose bar's tiles do beside a growing message, only that much of
/// it at the bottom is coloured.
/// </summary>
internal class IconButton : Button
{
    /// <summary>
    /// Zero, or any value at least the control's height, means the whole client area is painted.
    /// </summary>
    private int contentHeight;
    /// <summary>
    /// Set only by the mouse handlers and read only by OnPaint.
    /// </summary>
    private bool over, down;

    public IconButton()
    {
        // OnPaint draws every pixel, so the system background pass is skipped and double buffering
        // avoids flicker. ResizeRedraw is needed because the fill strip and the centring both
        // depend on the current size.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    public int ContentHeight
    {
        get => contentHeight;
        set
        {
            contentHeight = value;
            // Repaint so the new strip height shows at once.
            Invalidate();
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        over = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving also clears the pressed look, so a press that is dragged off the button does not
        // stay shown as pressed.
        over = down = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only a left press shows the pressed colour.
        down = e.Button == MouseButtons.Left;
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        down = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent's colour makes the rounded corners, and the unpainted top when
        // ContentHeight is set, match what lies behind the button.
        g.Clear(Parent?.BackColor ?? BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle r = ClientRectangle;
        // Example: a 60 px tall button with ContentHeight 36 paints the rectangle from y = 24 to
        // 60.
        if (contentHeight > 0 && contentHeight < r.Height)
        {
            r = new Rectangle(0, r.Height - contentHeight, r.Width, contentHeight);
        }
        // A disabled button ignores hover and press. A hover or press colour left Empty falls back
        // to BackColor.
        Color fill = !Enabled ? BackColor
            : down && !FlatAppearance.MouseDownBackColor.IsEmpty ? FlatAppearance.MouseDownBackColor
            : over && !FlatAppearance.MouseOverBackColor.IsEmpty ? FlatAppearance.MouseOverBackColor
            : BackColor;
        // The half-pixel trim keeps the antialiased right and bottom edges inside the client area.
        // The corner radius is 8 logical units, scaled for DPI.
        using (var path = Glossy.Round(new RectangleF(r.X, r.Y, r.Width - 0.5f, r.Height - 0.5f), LogicalToDeviceUnits(8)))
        using (var brush = new SolidBrush(fill))
        {
            g.FillPath(brush, path);
        }

        Size text = Text.Length == 0 ? Size.Empty
            : TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding);
        int imageWidth = Image?.Width ?? 0;
        // The gap is added only when there is both an image and text.
        int gap = imageWidth > 0 && text.Width > 0 ? LogicalToDeviceUnits(6) : 0;
        // Example: width 100, a 16 px image, gap 6 and text 40 wide gives x = (100 − 62) / 2 = 19,
        // and the text starts at 41.
        int x = r.X + (r.Width - imageWidth - gap - text.Width) / 2;
        if (Image is { } image)
        {
            var at = new Rectangle(x, r.Y + (r.Height - image.Height) / 2, image.Width, image.Height);
            if (Enabled)
            {
                g.DrawImage(image, at);
            }
            else
            {
                using var faded = new ImageAttributes();
                // Matrix33 scales alpha, so a disabled image is drawn at 40% opacity.
                faded.SetColorMatrix(new ColorMatrix { Matrix33 = 0.4f });
                g.DrawImage(image, at, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, faded);
            }
        }
        if (text.Width > 0)
        {
            TextRenderer.DrawText(g, Text, Font, new Point(x + imageWidth + gap, r.Y + (r.Height - text.Height) / 2),
                Enabled ? ForeColor : Theme.Mix(ForeColor, fill, 0.5), TextFormatFlags.NoPadding);
        }
    }
}
