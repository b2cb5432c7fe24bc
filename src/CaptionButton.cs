/*
 * A borderless control painted in code. Mouse events set two flags, over and down, and each change
 * invalidates, so OnPaint redraws from those flags and from the form's window state. A click acts
 * on whatever form contains the button, looked up on each click, so a button not yet on a form
 * does nothing. Colours come from BackColor and ForeColor, except the close button's red hover.
 */
using System.Drawing.Drawing2D;

namespace Pelravia;

/// <summary>
/// One of the minimize, maximize and close buttons the main window draws in its own title bar.
/// It acts on the form it sits in; the colours are set by the form's theme.
/// </summary>
internal sealed class CaptionButton : Control
{
    public enum Kind { Minimize, Maximize, Close }

    private readonly Kind kind;
    /// <summary>
    /// over: the mouse is on the button; down: the left mouse button is held on it.
    /// </summary>
    private bool over, down;

    public CaptionButton(Kind kind)
    {
        this.kind = kind;
        // Not a tab stop, so keyboard focus never lands on a title bar button.
        TabStop = false;
        // With UserPaint and double buffering, OnPaint draws every pixel; ResizeRedraw repaints it
        // at a new size.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        over = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving clears down too, so dragging off the button drops the pressed look.
        over = down = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only the left mouse button shows as pressed.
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

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (FindForm() is not { } form)
        {
            return;
        }
        switch (kind)
        {
            case Kind.Minimize:
                form.WindowState = FormWindowState.Minimized;
                break;
            case Kind.Maximize:
                form.WindowState = form.WindowState == FormWindowState.Maximized
                    ? FormWindowState.Normal : FormWindowState.Maximized;
                break;
            default:
                form.Close();
                break;
        }
        // Cleared after acting, so the next paint shows the button unhovered.
        over = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        bool red = kind == Kind.Close && over;
        // Close hovers red, lighter while pressed; the others mix toward ForeColor by 0.15 on
        // hover and 0.25 while pressed.
        Color back = red ? (down ? Color.FromArgb(241, 112, 122) : Color.FromArgb(232, 17, 35))
            : over ? Theme.Mix(BackColor, ForeColor, down ? 0.25 : 0.15)
            : BackColor;
        g.Clear(back);
        // At least one device pixel wide, so the glyph lines stay visible at any scaling.
        using var pen = new Pen(red ? Color.White : ForeColor, Math.Max(1f, LogicalToDeviceUnits(1)));
        // The glyph is a 10-logical-pixel square centred in the button: at 150% s is 15, and in a
        // 46×30 control it starts at (15, 7).
        int s = LogicalToDeviceUnits(10);
        int x = (Width - s) / 2, y = (Height - s) / 2;
        switch (kind)
        {
            case Kind.Minimize:
                g.DrawLine(pen, x, y + s / 2, x + s, y + s / 2);
                break;
            // While maximized the glyph is two squares offset by d, the restore symbol; otherwise
            // it is one square.
            case Kind.Maximize when FindForm()?.WindowState == FormWindowState.Maximized:
                int d = LogicalToDeviceUnits(2);
                g.DrawRectangle(pen, x, y + d, s - d, s - d);
                g.DrawLines(pen, [new Point(x + d, y + d), new Point(x + d, y), new Point(x + s, y), new Point(x + s, y + s - d), new Point(x + s - d, y + s - d)]);
                break;
            case Kind.Maximize:
                g.DrawRectangle(pen, x, y, s, s);
                break;
            default:
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawLine(pen, x, y, x + s, y + s);
                g.DrawLine(pen, x + s, y, x, y + s);
                break;
        }
    }
}
