using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Pelravia;

/// <summary>
/// Pelravia's own icon, drawn in code: a blue tile with a white speech bubble. Create gives the window
/// and tray icon, at the sizes Windows asks for; Draw gives it as a picture.
/// </summary>
internal static class AppIcon
{
    private static readonly int[] IconSizes = [16, 20, 24, 32, 48, 64];

    public static Icon Create()
    {
        // An .ico file in memory: a directory, then each size as a 32-bit bottom-up DIB with its
        // (empty) AND mask, which is what an Icon reads on Windows and Mono alike.
        byte[][] images = [.. IconSizes.Select(Dib)];
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write((short)0);
        w.Write((short)1);
        w.Write((short)IconSizes.Length);
        int offset = 6 + 16 * IconSizes.Length;
        for (var i = 0; i < IconSizes.Length; i++)
        {
            w.Write((byte)IconSizes[i]);
            w.Write((byte)IconSizes[i]);
            w.Write((short)0);
            w.Write((short)1);
            w.Write((short)32);
            w.Write(images[i].Length);
            w.Write(offset);
            offset += images[i].Length;
        }
        foreach (var image in images)
        {
            w.Write(image);
        }
        w.Flush();
        stream.Position = 0;
        return new Icon(stream);
    }

    private static byte[] Dib(int px)
    {
        using var bmp = (Bitmap)Draw(px);
        int maskRow = (px + 31) / 32 * 4;
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(40);
        w.Write(px);
        w.Write(px * 2);
        w.Write((short)1);
        w.Write((short)32);
        w.Write(0);
        w.Write(px * px * 4 + maskRow * px);
        w.Write(0L);
        w.Write(0L);
        BitmapData data = bmp.LockBits(new Rectangle(0, 0, px, px), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var row = new byte[px * 4];
        for (int y = px - 1; y >= 0; y--)
        {
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
            w.Write(row);
        }
        bmp.UnlockBits(data);
        w.Write(new byte[maskRow * px]);
        w.Flush();
        return stream.ToArray();
    }

    public static Image Draw(int px)
    {
        var bmp = new Bitmap(px, px);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        var r = new RectangleF(0.5f, 0.5f, px - 1.5f, px - 1.5f);
        using (GraphicsPath tile = Glossy.Round(r, px * 0.23f))
        {
            using (var fill = new LinearGradientBrush(r, Color.FromArgb(64, 170, 255), Color.FromArgb(0, 88, 214), 90f))
            {
                g.FillPath(fill, tile);
            }
            using (var shine = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height / 2 + 2),
                       Color.FromArgb(110, Color.White), Color.FromArgb(15, Color.White), 90f))
            using (GraphicsPath top = Glossy.Round(new RectangleF(r.X, r.Y, r.Width, r.Height / 2), px * 0.23f))
            {
                g.FillPath(shine, top);
            }
            if (px >= 24)
            {
                using var edge = new Pen(Color.FromArgb(90, 0, 50, 140), px / 40f);
                g.DrawPath(edge, tile);
            }
        }
        // The bubble, with its tail at the lower left, and three dots of typing in it.
        float u = px / 24f;
        using (GraphicsPath bubble = Glossy.Round(new RectangleF(3.5f * u, 5 * u, 17 * u, 12 * u), 6 * u))
        {
            bubble.AddPolygon([new PointF(5.5f * u, 14 * u), new PointF(4 * u, 20 * u), new PointF(11 * u, 16 * u)]);
            bubble.FillMode = FillMode.Winding;
            g.FillPath(Brushes.White, bubble);
        }
        using var dot = new SolidBrush(Color.FromArgb(0, 110, 235));
        foreach (float x in new[] { 8f, 12f, 16f })
        {
            g.FillEllipse(dot, (x - 1.4f) * u, 9.6f * u, 2.8f * u, 2.8f * u);
        }
        return bmp;
    }
}
