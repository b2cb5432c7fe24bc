using System.Drawing;
using System.Windows.Forms;

namespace Pelravia;

/// <summary>
/// Renders a menu item whose Tag is a Color in two parts: the text up to its " (" in the
/// item's own colour, and the rest in bold in the tagged colour.
/// </summary>
sealed class TwoToneMenuRenderer : ToolStripProfessionalRenderer
{
    Font? bold;
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        int paren = e.Text.IndexOf(" (", StringComparison.Ordinal);
        if (e.Item.Tag is not Color accent || paren < 0 || !e.Item.Enabled)
        {
            base.OnRenderItemText(e);
            return;
        }
        // The stock renderer only takes one colour at a time, so split the draw: the first
        // part left-aligned at the text's start, then the accent part right after it, placed
        // by measuring the first part with and without padding.
        TextFormatFlags flags = (e.TextFormat | TextFormatFlags.NoPrefix) & ~(TextFormatFlags.HorizontalCenter | TextFormatFlags.Right);
        string first = e.Text[..(paren + 1)];
        int Width(TextFormatFlags f) => TextRenderer.MeasureText(e.Graphics, first, e.TextFont,
                                                                 e.TextRectangle.Size, f).Width;
        TextRenderer.DrawText(e.Graphics, first, e.TextFont, e.TextRectangle, e.TextColor, flags);
        int firstWidth = Width(flags | TextFormatFlags.NoPadding);
        int extra = (Width(flags & ~TextFormatFlags.NoPadding) - firstWidth) / 2;
        int x = e.TextRectangle.X + extra + firstWidth;
        Rectangle rest = new(x, e.TextRectangle.Y, Math.Max(0, e.TextRectangle.Right - x + 40), e.TextRectangle.Height);
        flags |= TextFormatFlags.NoPadding;
        if (bold is null || bold.Size != e.TextFont.Size || bold.FontFamily.Name != e.TextFont.FontFamily.Name)
        {
            bold?.Dispose();
            bold = new Font(e.TextFont, FontStyle.Bold);
        }
        TextRenderer.DrawText(e.Graphics, e.Text[(paren + 1)..], bold, rest, accent, flags);
    }
}
