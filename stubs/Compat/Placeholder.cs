// Stand-in for TextBox.PlaceholderText (.NET Core 3.0+), which Mono's WinForms lacks: the grey hint is drawn
// over the box after Mono paints it, while the box is empty and not focused.
using System.Runtime.CompilerServices;

namespace Pelravia;

internal static class PlaceholderCompat
{
    static readonly ConditionalWeakTable<TextBox, Hint> hints = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => hints.TryGetValue(box, out var hint) ? hint.Text : "";
            set
            {
                hints.GetValue(box, b => new Hint(b)).Text = value ?? "";
                box.Invalidate();
            }
        }
    }

    sealed class Hint : NativeWindow
    {
        readonly TextBox box;
        public string Text = "";

        public Hint(TextBox box)
        {
            this.box = box;
            box.HandleCreated += (_, _) => AssignHandle(box.Handle);
            box.HandleDestroyed += (_, _) => ReleaseHandle();
            box.Enter += (_, _) => box.Invalidate();
            box.Leave += (_, _) => box.Invalidate();
            box.TextChanged += (_, _) => box.Invalidate();
            if (box.IsHandleCreated)
                AssignHandle(box.Handle);
        }

        // The box's own window has handled the message already: Mono hands it to every NativeWindow on the handle,
        // and a second default handling here would leave the box unpainted.
        protected override void WndProc(ref Message m)
        {
            if (m.Msg != 0x000F || Text.Length == 0 || box.TextLength > 0 || box.Focused)
                return;
            using var g = box.CreateGraphics();
            TextRenderer.DrawText(g, Text, box.Font, box.ClientRectangle, SystemColors.GrayText, box.BackColor,
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis
                | (box.Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine));
        }
    }
}
