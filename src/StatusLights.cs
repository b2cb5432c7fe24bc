namespace Pelravia;

/// <summary>
/// The status bar's connection light, read from the phone status text: green when the iPhone is
/// connected, red when it isn't, orange while connecting or paused.
/// </summary>
internal static class StatusLights
{
    public enum Light { Red, Orange, Green }

    public static Light For(string phoneText)
        => phoneText.Contains("not connected", StringComparison.OrdinalIgnoreCase) ? Light.Red
            : phoneText.Contains("connected to", StringComparison.OrdinalIgnoreCase) ? Light.Green
            : Light.Orange;

    public static Image Orb(Light light, int px)
    {
        var bmp = new Bitmap(px, px);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        Color color = light switch
        {
            Light.Red => Color.FromArgb(255, 59, 48),
            Light.Green => Color.FromArgb(52, 199, 89),
            _ => Color.FromArgb(255, 159, 10),
        };
        Glossy.Sphere(g, new RectangleF(0.5f, 0.5f, px - 1.5f, px - 1.5f), color);
        return bmp;
    }
}
