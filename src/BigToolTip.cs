namespace Pelravia;

/// <summary>A tooltip with room to read: 11pt Segoe UI with padding, drawn in the system's tooltip colours.</summary>
internal sealed class BigToolTip : ToolTip
{
    private const int Pad = 6;

    private static readonly Font TipFont = new("Segoe UI", 11f);

    public BigToolTip()
    {
        // Without owner drawing, the Draw handler never runs and the tip keeps the default font.
        OwnerDraw = true;
        Popup += (_, e) =>
        {
            var size = TextRenderer.MeasureText(GetToolTip(e.AssociatedControl!), TipFont);
            // Six pixels each side, so 100x20 text gives a 112x32 tip.
            e.ToolTipSize = new(size.Width + Pad * 2, size.Height + Pad * 2);
        };
        Draw += (_, e) =>
        {
            e.DrawBackground();
            e.DrawBorder();
            // NoPrefix shows an ampersand as written instead of underlining the next letter.
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, TipFont, e.Bounds,
                SystemColors.InfoText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        };
    }
}
