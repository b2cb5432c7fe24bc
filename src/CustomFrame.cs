using System.Runtime.InteropServices;

namespace Pelravia;

/// <summary>
/// The main window's own title bar: Windows keeps the resize edges while the window draws the
/// caption itself (its brand bar), which still drags, double-clicks and resizes from the top.
/// </summary>
internal static class CustomFrame
{
    public delegate void Handler(ref Message m);

    private const int HtClient = 1, HtCaption = 2, HtTop = 12, HtTopLeft = 13, HtTopRight = 14;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>WM_NCCALCSIZE: lets Windows work out the frame, then gives the title bar back to the
    /// client area. Maximized, Windows hangs the frame off the screen, so the top stays a frame's width in.
    /// Elsewhere (Mono on X11) the window manager draws the frame outside the window: nothing to give back.</summary>
    public static void CalcSize(ref Message m, Handler basic)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            basic(ref m);
            return;
        }
        // The message's NCCALCSIZE_PARAMS starts with the proposed window rectangle.
        var before = Marshal.PtrToStructure<Rect>(m.LParam);
        basic(ref m);
        var after = Marshal.PtrToStructure<Rect>(m.LParam);
        after.Top = before.Top;
        if (Control.FromHandle(m.HWnd) is Form { WindowState: FormWindowState.Maximized })
        {
            after.Top += after.Left - before.Left;
        }
        Marshal.StructureToPtr(after, m.LParam, false);
    }

    /// <summary>WM_NCHITTEST over the client area: the top edge resizes, the caption's empty space
    /// (and its name and logo) drags; its buttons stay buttons.</summary>
    public static nint HitTest(Form form, Control caption, nint lParam)
    {
        var screen = new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF));
        Point p = form.PointToClient(screen);
        int edge = form.LogicalToDeviceUnits(6);
        if (form.WindowState == FormWindowState.Normal && p.Y >= 0 && p.Y < edge)
        {
            return p.X < edge ? HtTopLeft : p.X >= form.ClientSize.Width - edge ? HtTopRight : HtTop;
        }
        if (caption.RectangleToScreen(caption.ClientRectangle).Contains(screen)
            && caption.GetChildAtPoint(caption.PointToClient(screen)) is not (ButtonBase or CaptionButton))
        {
            return HtCaption;
        }
        return HtClient;
    }
}
