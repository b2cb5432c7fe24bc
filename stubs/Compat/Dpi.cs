// Stand-in for Control.LogicalToDeviceUnits (.NET Framework 4.7+), which Mono's WinForms lacks. Calls made
// without `this.` inside a control find the static method through the global using static below; calls on a
// control find the extension method. Both scale by the screen's DPI, as Windows does for a DPI-aware program.
global using static Pelravia.DpiCompat;

namespace Pelravia;

internal static class DpiCompat
{
    static readonly int screenDpi = ReadScreenDpi();

    public static int LogicalToDeviceUnits(int value) => (int)Math.Round(value * screenDpi / 96.0);

    public static int LogicalToDeviceUnits(this Control control, int value) => LogicalToDeviceUnits(value);

    static int ReadScreenDpi()
    {
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(g.DpiX);
    }
}
