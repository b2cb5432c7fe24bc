/*
 * Draws every icon at run time into a fresh square bitmap of the requested pixel size. Draw picks
 * the style. In Glossy style, Tile paints a tinted, lit rounded tile and Glyph then draws the
 * glyph filled in white. In Line style, Glyph draws the glyph in the caller's colour with almost
 * no margin. Glyph and Pin each save the Graphics state, map a 24-unit design grid onto the target
 * square through transforms, and restore the state afterwards. Because of this, each shape is
 * written in grid coordinates whatever the final size. Mic builds the animated recording picture
 * from Glossy.Sphere and the same mic glyph.
 */
using System.Drawing.Drawing2D;

namespace Pelravia;

/// <summary>
/// The program's icons, drawn in code. Glossy: a lit, coloured tile with the glyph in white (the
/// toolbars and the status bar). Line: the glyph alone in one colour (inside boxes and list rows).
/// Glyphs are drawn on a 24-unit grid.
/// </summary>
internal static class Icons
{
    /// <summary>
    /// Glossy means a tile from the Tints table with a solid white glyph. Line means an outlined
    /// glyph in the caller's colour over a transparent background.
    /// </summary>
    public enum Style { Glossy, Line }

    /// <summary>
    /// Tile colours by glyph name, used only by the Glossy style. A name with no entry gets a gray
    /// tile.
    /// </summary>
    private static readonly Dictionary<string, Color> Tints = new()
    {
        ["clock"] = Color.FromArgb(255, 149, 0),
        ["search"] = Color.FromArgb(0, 122, 255),
        ["autoreply"] = Color.FromArgb(52, 199, 89),
        ["moon"] = Color.FromArgb(88, 86, 214),
        ["muted"] = Color.FromArgb(142, 142, 147),
        ["pin"] = Color.FromArgb(255, 59, 48),
        ["new"] = Color.FromArgb(0, 122, 255),
        ["menu"] = Color.FromArgb(99, 99, 102),
        ["sun"] = Color.FromArgb(255, 184, 0),
        ["backup"] = Color.FromArgb(48, 176, 199),
        ["searchall"] = Color.FromArgb(175, 82, 222),
        ["pinsearch"] = Color.FromArgb(255, 45, 85),
        ["template"] = Color.FromArgb(172, 132, 84),
        ["palette"] = Color.FromArgb(255, 55, 95),
        ["csv"] = Color.FromArgb(30, 150, 75),
        ["mic"] = Color.FromArgb(50, 160, 230),
        ["emoji"] = Color.FromArgb(255, 170, 0),
        ["send"] = Color.FromArgb(0, 122, 255),
        ["print"] = Color.FromArgb(96, 118, 138),
        ["contact"] = Color.FromArgb(110, 120, 140),
    };

    /// <summary>
    /// The disc colour of the mic while it is live.
    /// </summary>
    private static readonly Color Live = Color.FromArgb(255, 59, 48);

    /// <summary>The icon <paramref name="name"/>, px by px. Line draws in <paramref name="color"/>;
    /// Glossy rims its tile with it, and tones the shine down when <paramref name="dark"/>.</summary>
    public static Bitmap Draw(string name, int px, Style style, Color color, bool dark)
    {
        // A new bitmap is made on each call and nothing here keeps it, so disposing it falls to
        // the caller.
        var bmp = new Bitmap(px, px);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        if (style == Style.Glossy)
        {
            // A name with neither a tint nor a case in Glyph still yields a gray tile with no
            // glyph.
            Color tint = Tints.TryGetValue(name, out var t) ? t : Color.Gray;
            Tile(g, px, tint, color, dark);
            // The glyph square starts at 20% of the side and spans 60%, which leaves an even
            // margin. Example: px 32 gives a square at 6.4 with a side of 19.2.
            Glyph(g, name, px * 0.2f, px * 0.6f, Color.White, tint, true);
        }
        else
        {
            // Line glyphs fill almost the whole bitmap, with a 4% margin. The transparent back
            // means cut-outs would be invisible, but the line style does not use them.
            Glyph(g, name, px * 0.04f, px * 0.92f, color, Color.Transparent, false);
        }
        return bmp;
    }

    /// <summary>The mic button's picture: idle (a line mic in <paramref name="idle"/>, or the glossy one
    /// when none is given), or live, a red disc that pulses out to a ring on the second phase.</summary>
    public static Image Mic(int px, bool live, bool phase2, Color idle = default)
    {
        if (!live)
        {
            // A Color left at default is Empty, so calling without idle gives the glossy mic in
            // the theme's colours.
            return idle.IsEmpty
                ? Draw("mic", px, Style.Glossy, Theme.Text, Theme.Dark)
                : Draw("mic", px, Style.Line, idle, false);
        }
        var bmp = new Bitmap(px, px);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The second phase pulls the disc in while a ring appears at the outer edge, which makes
        // the pulse. Example: px 32 gives a disc 28.44 wide in phase one and 23.32 wide in phase
        // two.
        float inset = phase2 ? px * 0.12f : px * 0.04f;
        if (phase2)
        {
            // The ring is drawn at partial alpha, so it reads as a fainter halo around the solid
            // disc.
            using var ring = new Pen(Color.FromArgb(110, Live), px * 0.07f);
            // The −1 keeps the ring's far edge inside the bitmap.
            g.DrawEllipse(ring, px * 0.04f, px * 0.04f, px * 0.92f - 1, px * 0.92f - 1);
        }
        Glossy.Sphere(g, new RectangleF(inset, inset, px - 2 * inset - 1, px - 2 * inset - 1), Live);
        // The glyph is 62% of the disc's span and is centred on it. Example: px 32 in phase one
        // gives box 18.25, placed at 6.87.
        float box = (px - 2 * inset) * 0.62f;
        Glyph(g, "mic", (px - box) / 2, box, Color.White, Live, true);
        return bmp;
    }

    /// <summary>The rounded, lit tile under a glossy glyph.</summary>
    private static void Tile(Graphics g, int px, Color tint, Color rim, bool dark)
    {
        // The half-pixel offset aligns the antialiased outline with pixel centres, and the shorter
        // side leaves room for the rim stroke.
        var r = new RectangleF(0.5f, 0.5f, px - 1.5f, px - 1.5f);
        // The corner radius is 24% of the side, so the tile keeps the same shape at every size.
        using var path = Glossy.Round(r, px * 0.24f);
        // The gradient runs top to bottom (90°), from the tint lightened toward white to the tint
        // darkened slightly toward black.
        using (var fill = new LinearGradientBrush(r, Theme.Mix(tint, Color.White, 0.25), Theme.Mix(tint, Color.Black, 0.12), 90f))
        {
            g.FillPath(fill, path);
        }
        // The shine covers only the upper half of the tile.
        var top = new RectangleF(r.X, r.Y, r.Width, r.Height * 0.5f);
        // The brush rectangle reaches one unit past the shine area at top and bottom, so the
        // gradient's wrapped edge cannot show along the boundary. The dark theme uses lower alpha,
        // for a softer highlight.
        using (var shine = new LinearGradientBrush(new RectangleF(top.X, top.Y - 1, top.Width, top.Height + 2),
                   Color.FromArgb(dark ? 70 : 120, Color.White), Color.FromArgb(dark ? 8 : 20, Color.White), 90f))
        using (var upper = Glossy.Round(top, px * 0.24f))
        {
            g.FillPath(shine, upper);
        }
        // The rim is a faint stroke of the caller's colour. Its width grows with size (px / 32)
        // but never drops below one pixel.
        using var edge = new Pen(Color.FromArgb(60, rim), Math.Max(1f, px / 32f));
        g.DrawPath(edge, path);
    }

    /// <summary>Draws a glyph into the square at (at, at) of side size. Glossy glyphs are filled
    /// where a line glyph is only outlined; back is the colour behind them, for cut-outs.</summary>
    private static void Glyph(Graphics g, string name, float at, float size, Color ink, Color back, bool solid)
    {
        // Saving lets the glyph's transform be undone at the end, leaving the caller's Graphics as
        // it was.
        GraphicsState saved = g.Save();
        g.TranslateTransform(at, at);
        // Maps the 24-unit grid onto the target square. Pen widths scale too: at size 19.2 a
        // 2-unit pen draws 1.6 px wide.
        g.ScaleTransform(size / 24f, size / 24f);
        // Every outline in a glyph shares this pen, so line weight is the same across icons.
        using var pen = new Pen(ink, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(ink);
        // The wide pen in the background colour carves a gap around a stroke that crosses a filled
        // shape. Its width of 4.5 leaves 1.25 units of gap on each side of a 2-unit line.
        using var cut = new Pen(back, 4.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Names without a case draw nothing.
        switch (name)
        {
            case "clock":
                g.DrawEllipse(pen, 2.5f, 2.5f, 19, 19);
                g.DrawLines(pen, [new PointF(12, 6.5f), new PointF(12, 12), new PointF(16, 14.5f)]);
                break;
            case "search":
                Lens(g, pen, 2.5f, 2.5f, 13);
                break;
            case "autoreply":
                Bubble(g, pen, brush, solid);
                // On the filled bubble the arrow is drawn in the background colour, so it shows as
                // a cut-out. In line style it is drawn in the ink.
                using (var arrow = new Pen(solid ? back : ink, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    g.DrawLines(arrow, [new PointF(16.5f, 6.5f), new PointF(16.5f, 10.5f), new PointF(8, 10.5f)]);
                    g.DrawLines(arrow, [new PointF(10.5f, 8), new PointF(8, 10.5f), new PointF(10.5f, 13)]);
                }
                break;
            case "moon":
                // The disc round (12, 12) less the one round (17, 7.5): the angles are where they cross.
                using (var crescent = new GraphicsPath())
                {
                    crescent.AddArc(3, 3, 18, 18, 12.7f, 250.6f);
                    crescent.AddArc(9.5f, 0, 15, 15, 216.3f, -156.6f);
                    crescent.CloseFigure();
                    g.FillPath(brush, crescent);
                }
                break;
            case "muted":
                Bell(g, pen, brush, solid);
                // The gap is carved first, so the slash that follows stands apart from the filled
                // bell.
                if (solid)
                {
                    g.DrawLine(cut, 3.5f, 2.5f, 20.5f, 21.5f);
                }
                g.DrawLine(pen, 3.5f, 2.5f, 20.5f, 21.5f);
                break;
            case "pin":
                Pin(g, brush, pen, 0, 0, 1);
                break;
            case "new":
                // The frame is left open at the top right, where the pencil crosses it.
                g.DrawLines(pen, [new PointF(12, 4.5f), new PointF(5.5f, 4.5f), new PointF(3.5f, 6.5f), new PointF(3.5f, 18.5f),
                    new PointF(5.5f, 20.5f), new PointF(17.5f, 20.5f), new PointF(19.5f, 18.5f), new PointF(19.5f, 12)]);
                // The flat start cap squares off the pencil's lower end, next to the triangle that
                // forms its point.
                using (var pencil = new Pen(ink, 3.2f) { StartCap = LineCap.Flat, EndCap = LineCap.Round })
                {
                    g.DrawLine(pencil, 11.5f, 12.5f, 20.5f, 3.5f);
                }
                g.FillPolygon(brush, [new PointF(8.5f, 15.5f), new PointF(9.5f, 11.5f), new PointF(12.5f, 14.5f)]);
                break;
            case "menu":
                // Three bars, evenly spaced 6 units apart.
                foreach (float y in new[] { 6f, 12f, 18f })
                {
                    g.DrawLine(pen, 4, y, 20, y);
                }
                break;
            case "sun":
                g.FillEllipse(brush, 7.5f, 7.5f, 9, 9);
                for (var i = 0; i < 8; i++)
                {
                    // Eight rays at 45° steps run from radius 7.2 to radius 10 around the centre.
                    // For example, i = 2 draws straight down from (12, 19.2) to (12, 22), since y
                    // grows downward.
                    double a = i * Math.PI / 4;
                    g.DrawLine(pen, 12 + 7.2f * (float)Math.Cos(a), 12 + 7.2f * (float)Math.Sin(a),
                                    12 + 10 * (float)Math.Cos(a), 12 + 10 * (float)Math.Sin(a));
                }
                break;
            case "backup":
                g.DrawLines(pen, [new PointF(3.5f, 14), new PointF(3.5f, 20.5f), new PointF(20.5f, 20.5f), new PointF(20.5f, 14)]);
                g.DrawLine(pen, 12, 3, 12, 15.5f);
                g.DrawLines(pen, [new PointF(7, 10.5f), new PointF(12, 15.5f), new PointF(17, 10.5f)]);
                break;
            case "searchall":
                g.DrawLine(pen, 3, 4, 21, 4);
                g.DrawLine(pen, 3, 9.5f, 9, 9.5f);
                g.DrawLine(pen, 3, 15, 7, 15);
                g.DrawLine(pen, 3, 20.5f, 7, 20.5f);
                // A smaller lens placed beside the short lines.
                Lens(g, pen, 10.5f, 9, 9);
                break;
            case "pinsearch":
                // The pin is shrunk to 0.68 and nudged up and left, so the lens fits in the lower
                // right.
                Pin(g, brush, pen, -1, -1, 0.68f);
                Lens(g, pen, 11.5f, 11.5f, 7.5f);
                break;
            case "template":
                Outline(g, pen, new RectangleF(4.5f, 4, 15, 18), 2.5f);
                Fill(g, brush, new RectangleF(8.5f, 2, 7, 4.5f), 1.5f);
                g.DrawLine(pen, 8, 11, 16, 11);
                g.DrawLine(pen, 8, 15, 16, 15);
                g.DrawLine(pen, 8, 19, 12.5f, 19);
                break;
            case "palette":
                using (var blob = new GraphicsPath(FillMode.Alternate))
                {
                    blob.AddEllipse(2, 3, 20, 18);
                    // With Alternate fill, this small ellipse inside the large one becomes a hole
                    // when the shape is filled.
                    blob.AddEllipse(12.5f, 14, 4.5f, 4.5f);
                    if (solid)
                    {
                        g.FillPath(brush, blob);
                    }
                    else
                    {
                        g.DrawPath(pen, blob);
                    }
                }
                // The paint dots keep fixed colours whatever the ink.
                var dots = new (float X, float Y, Color C)[]
                {
                    (5.5f, 10, Color.FromArgb(255, 59, 48)), (9.5f, 5.5f, Color.FromArgb(255, 204, 0)),
                    (15, 6, Color.FromArgb(52, 199, 89)), (17.5f, 10.5f, Color.FromArgb(0, 122, 255)),
                };
                foreach (var (x, y, c) in dots)
                {
                    using var dot = new SolidBrush(c);
                    g.FillEllipse(dot, x - 2, y - 2, 4, 4);
                }
                break;
            case "csv":
                Outline(g, pen, new RectangleF(3, 4, 18, 16), 2.5f);
                g.DrawLine(pen, 3, 9.5f, 21, 9.5f);
                g.DrawLine(pen, 3, 15, 21, 15);
                g.DrawLine(pen, 9, 9.5f, 9, 20);
                g.DrawLine(pen, 15, 9.5f, 15, 20);
                break;
            case "mic":
                Fill(g, brush, new RectangleF(8.5f, 2, 7, 12.5f), 3.5f);
                g.DrawArc(pen, 5, 6, 14, 12, 0, 180);
                g.DrawLine(pen, 12, 18, 12, 21.5f);
                g.DrawLine(pen, 8.5f, 21.5f, 15.5f, 21.5f);
                break;
            case "emoji":
                g.DrawEllipse(pen, 2.5f, 2.5f, 19, 19);
                g.FillEllipse(brush, 7.8f, 8, 2.6f, 3.4f);
                g.FillEllipse(brush, 13.6f, 8, 2.6f, 3.4f);
                g.DrawArc(pen, 7, 9, 10, 8, 25, 130);
                break;
            case "send":
                // The final point (11, 13) makes the notch on the plane's underside.
                PointF[] plane = [new(2.5f, 10.5f), new(21.5f, 2.5f), new(14, 21.5f), new(11, 13)];
                if (solid)
                {
                    g.FillPolygon(brush, plane);
                    // In solid style the fold line is drawn in the background colour, so it reads
                    // as a crease cut into the filled plane.
                    using var fold = new Pen(back, 1.6f) { EndCap = LineCap.Round };
                    g.DrawLine(fold, 11, 13, 19, 5);
                }
                else
                {
                    g.DrawPolygon(pen, plane);
                    // In line style the fold is drawn in the ink and reaches the nose.
                    g.DrawLine(pen, 11, 13, 21.5f, 2.5f);
                }
                break;
            case "print":
                Outline(g, pen, new RectangleF(2.5f, 8.5f, 19, 9), 2);
                g.DrawLines(pen, [new PointF(6.5f, 8.5f), new PointF(6.5f, 3), new PointF(17.5f, 3), new PointF(17.5f, 8.5f)]);
                // In solid style the sheet is filled with the background colour, which hides the
                // body's bottom edge where it passes through the sheet. In line style the brush is
                // transparent, so that edge shows.
                using (var paper = new SolidBrush(solid ? back : Color.Transparent))
                {
                    g.FillRectangle(paper, 6.5f, 13.5f, 11, 8);
                }
                g.DrawRectangle(pen, 6.5f, 13.5f, 11, 8);
                g.FillEllipse(brush, 17, 10.5f, 2.2f, 2.2f);
                break;
            case "contact":
                g.DrawEllipse(pen, 5.5f, 3, 8, 8);
                g.DrawArc(pen, 2, 13.5f, 15, 14, 180, 180);
                g.DrawLine(pen, 19.5f, 5, 19.5f, 12);
                g.DrawLine(pen, 16, 8.5f, 23, 8.5f);
                break;
        }
        // Undoes this glyph's transform.
        g.Restore(saved);
    }

    private static void Outline(Graphics g, Pen pen, RectangleF r, float radius)
    {
        using GraphicsPath path = Glossy.Round(r, radius);
        g.DrawPath(pen, path);
    }

    private static void Fill(Graphics g, Brush brush, RectangleF r, float radius)
    {
        using GraphicsPath path = Glossy.Round(r, radius);
        g.FillPath(brush, path);
    }

    private static void Lens(Graphics g, Pen pen, float x, float y, float d)
    {
        g.DrawEllipse(pen, x, y, d, d);
        using var handle = new Pen(pen.Color, pen.Width * 1.3f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // At 0.85 of the diameter from the corner, the handle starts about where the circle's 45°
        // lower-right point lies (d/2 + d/2·cos 45° ≈ 0.854d).
        float a = x + d * 0.85f, b = y + d * 0.85f;
        // The end is clamped to 21.5, so the handle stays on the grid. Example: searchall's lens
        // (10.5, 9, d 9) would end at 22.65 and is cut to 21.5, while search's lens ends at 20.05
        // and is not clamped.
        g.DrawLine(handle, a + 0.5f, b + 0.5f, Math.Min(21.5f, a + d * 0.5f), Math.Min(21.5f, b + d * 0.5f));
    }

    private static void Bubble(Graphics g, Pen pen, Brush brush, bool solid)
    {
        using GraphicsPath bubble = Glossy.Round(new RectangleF(2.5f, 3, 19, 14), 4.5f);
        // The tail is added as a second figure in the same path.
        bubble.AddPolygon([new PointF(5.5f, 15), new PointF(5, 21.5f), new PointF(11, 16.5f)]);
        if (solid)
        {
            // Winding makes the tail's overlap with the body fill in. With Alternate, the overlap
            // would cancel and leave a hole.
            bubble.FillMode = FillMode.Winding;
            g.FillPath(brush, bubble);
        }
        else
        {
            // Line style outlines the box and draws the tail as an open V, so no line crosses
            // where the tail joins the box.
            Outline(g, pen, new RectangleF(2.5f, 3, 19, 14), 4.5f);
            g.DrawLines(pen, [new PointF(6, 17), new PointF(5, 21.5f), new PointF(10.5f, 17)]);
        }
    }

    private static void Bell(Graphics g, Pen pen, Brush brush, bool solid)
    {
        using var bell = new GraphicsPath();
        // The dome is the top half of a circle. The lines then run down the right side, flare out,
        // cross the base and flare back in on the left.
        bell.AddArc(6, 3.5f, 12, 12, 180, 180);
        bell.AddLine(18, 9.5f, 18, 14.5f);
        bell.AddLine(18, 14.5f, 20.5f, 17.5f);
        bell.AddLine(20.5f, 17.5f, 3.5f, 17.5f);
        bell.AddLine(3.5f, 17.5f, 6, 14.5f);
        bell.CloseFigure();
        if (solid)
        {
            g.FillPath(brush, bell);
        }
        else
        {
            g.DrawPath(pen, bell);
        }
        // The clapper is the lower half of a small disc under the base. It is filled in both
        // styles.
        g.FillPie(brush, 9.5f, 17, 5, 5, 0, 180);
    }

    /// <summary>A push pin leaning right, scaled by k from the grid's top left plus (dx, dy).</summary>
    private static void Pin(Graphics g, Brush brush, Pen pen, float dx, float dy, float k)
    {
        // Pin saves its own state inside Glyph's, so restoring it returns to the glyph grid and
        // not to the raw bitmap.
        GraphicsState saved = g.Save();
        g.TranslateTransform(dx, dy);
        g.ScaleTransform(k, k);
        // With the default prepend order, points are first rotated 35° clockwise about (12, 12),
        // then scaled by k and shifted by (dx, dy). Example: for pinsearch the pivot lands at (−1
        // + 12·0.68, …) = (7.16, 7.16).
        g.TranslateTransform(12, 12);
        g.RotateTransform(35);
        g.TranslateTransform(-12, -12);
        Fill(g, brush, new RectangleF(7.5f, 1, 9, 3), 1.2f);
        g.FillPolygon(brush, [new PointF(9, 4), new PointF(15, 4), new PointF(16.5f, 11), new PointF(7.5f, 11)]);
        Fill(g, brush, new RectangleF(4.5f, 10.5f, 15, 3), 1.5f);
        using var needle = new Pen(pen.Color, 1.8f) { EndCap = LineCap.Round };
        // The needle uses the glyph's ink in a thinner, 1.8-unit stroke.
        g.DrawLine(needle, 12, 13, 12, 22.5f);
        g.Restore(saved);
    }
}
