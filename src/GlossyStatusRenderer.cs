using System.Drawing.Drawing2D;

namespace Pelravia;

/// <summary>
/// The main window's status bar in its back colour (the theme's chrome), lit across the top like the
/// glossy panels, with no border of its own.
/// </summary>
internal sealed class GlossyStatusRenderer : ToolStripProfessionalRenderer
{
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        Rectangle r = e.AffectedBounds;
        if (r.Width <= 0 || r.Height <= 0)
        {
            return;
        }
        // Through Control: Mono's ToolStrip hides BackColor with a field of its own, which the theme,
        // setting the colour on a Control, doesn't reach.
        Color back = ((Control)e.ToolStrip).BackColor;
        using (var fill = new SolidBrush(back))
        {
            e.Graphics.FillRectangle(fill, r);
        }
        var top = new Rectangle(r.X, r.Y, r.Width, r.Height / 2);
        using var shine = new LinearGradientBrush(new Rectangle(top.X, top.Y, top.Width, top.Height + 1),
            Color.FromArgb(back.GetBrightness() < 0.3f ? 22 : 45, Color.White), Color.FromArgb(0, Color.White), 90f);
        e.Graphics.FillRectangle(shine, top);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
    }
}
