/*
 * A fixed dialog of four groups (mode radios, background swatches, a font list and text-size
 * radios), each wired straight to a caller-supplied callback, so nothing waits for Close. It reads
 * its starting state from Theme when built. After each mode or background change, PaintSwatches
 * reads Theme again, so the swatches show the new choice only if the callback has already updated
 * Theme before returning. Close is both the accept and the cancel button and returns OK; choices
 * already handed on stay applied.
 */
namespace Pelravia;

/// <summary>Light, dark or as Windows has it; the conversation's background; the reading font and its size.
/// Each choice is handed on as it is made, so the main window changes behind this one.</summary>
internal sealed class AppearanceWindow : Form
{
    /// <summary>
    /// One button for each entry in Theme.Backgrounds, in the same order; each button's Tag holds
    /// its index, which PaintSwatches uses to look its colours up again.
    /// </summary>
    private readonly List<Button> swatches = [];

    public AppearanceWindow(Action<string> setTheme, Action<string> setBackground, Action<string?, double?> setFont)
    {
        Text = "Appearance";
        Icon = AppIcon.Create();
        Glossy.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.75f);
        ClientSize = new Size(480, 400);

        Controls.Add(Heading("Mode", 14));
        var modes = new FlowLayoutPanel { Location = new Point(18, 40), Size = new Size(450, 30) };
        foreach (var (name, mode) in new[] { ("Light", "light"), ("Dark", "dark"), ("Same as Windows", "system") })
        {
            // Checked is set before the handler is attached, so building the window doesn't call
            // setTheme; a mode matching none of the three leaves all of them unchecked.
            var radio = new RadioButton { Text = name, AutoSize = true, Checked = Theme.Mode == mode, Margin = new Padding(0, 3, 24, 0) };
            radio.CheckedChanged += (_, _) =>
            {
                // CheckedChanged fires for the radio being unchecked as well; only the newly
                // checked one passes its mode on.
                if (!radio.Checked) return;
                setTheme(mode);
                PaintSwatches();        // the backgrounds have a light and a dark shade
            };
            modes.Controls.Add(radio);
        }
        Controls.Add(modes);

        Controls.Add(Heading("Background", 84));
        var tips = new ToolTip();
        for (var i = 0; i < Theme.Backgrounds.Length; i++)
        {
            // Copied per pass of the loop, so each swatch's click hands on its own background
            // name.
            var name = Theme.Backgrounds[i].Name;
            // Eight swatches to a row, 56 pixels apart across and 44 down: index 9 lands at (18 +
            // 1 * 56, 110 + 1 * 44) = (74, 154).
            var swatch = new Button
            {
                Location = new Point(18 + i % 8 * 56, 110 + i / 8 * 44), Size = new Size(48, 36),
                FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Tag = i, AccessibleName = name,
            };
            swatch.Click += (_, _) =>
            {
                setBackground(name);
                PaintSwatches();
            };
            tips.SetToolTip(swatch, name);
            swatches.Add(swatch);
            Controls.Add(swatch);
        }
        // Painted once here so the swatches show their colours and the current ring before any
        // click.
        PaintSwatches();

        Controls.Add(Heading("Font", 208));
        var fonts = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(18, 234), Width = 220 };
        // Only installed fonts are offered, but the one in use stays in the list even if it isn't
        // installed, so the next line can select it.
        fonts.Items.AddRange([.. Theme.Fonts.Where(f => f == Theme.FontName || Theme.Installed(f))]);
        fonts.SelectedItem = Theme.FontName;
        // setFont takes null for whichever of name or size isn't changing; the size radios pass a
        // null name the same way.
        fonts.SelectedIndexChanged += (_, _) => setFont((string)fonts.SelectedItem!, null);
        Controls.Add(fonts);

        Controls.Add(Heading("Text size", 276));
        var sizes = new FlowLayoutPanel { Location = new Point(18, 302), Size = new Size(450, 30) };
        // The saved scale may lie between the offered sizes, so the closest one is checked: with
        // sizes at 1.0 and 1.15 and a scale of 1.1, the 1.15 radio is checked. First throws if
        // Theme.Sizes is empty.
        var nearest = Theme.Sizes.OrderBy(s => Math.Abs(s.Scale - Theme.Scale)).First().Scale;
        foreach (var (name, scale) in Theme.Sizes)
        {
            // Only the nearest size starts checked, before its handler is attached, so opening the
            // window doesn't send the font again.
            var radio = new RadioButton { Text = name, AutoSize = true, Checked = scale == nearest, Margin = new Padding(0, 3, 16, 0) };
            radio.CheckedChanged += (_, _) =>
            {
                if (radio.Checked) setFont(null, scale);
            };
            sizes.Controls.Add(radio);
        }
        Controls.Add(sizes);

        var close = new Button { Text = "Close", Width = 90, Height = 30, Location = new Point(372, 352), DialogResult = DialogResult.OK };
        Controls.Add(close);
        // Enter and Escape both close with OK, since every choice has already been handed on.
        AcceptButton = CancelButton = close;
    }

    private static Label Heading(string text, int y)
        => new() { Text = text, Font = new Font("Segoe UI Semibold", 10.5f), Location = new Point(18, y), AutoSize = true };

    /// <summary>Each background in the shade the current mode gives it; the one in use ringed in blue.</summary>
    private void PaintSwatches()
    {
        foreach (var swatch in swatches)
        {
            // Tag is the swatch's index into Theme.Backgrounds, set when the swatch was made.
            var (name, light, dark) = Theme.Backgrounds[(int)swatch.Tag!];
            swatch.BackColor = Theme.Dark ? dark : light;
            // Hover keeps the swatch's own colour so the flat button doesn't show a different
            // shade under the mouse.
            swatch.FlatAppearance.MouseOverBackColor = swatch.BackColor;
            // The background in use gets a 3-pixel border in Theme.Mine; every other one gets a
            // 1-pixel grey edge.
            swatch.FlatAppearance.BorderSize = name == Theme.BackgroundName ? 3 : 1;
            swatch.FlatAppearance.BorderColor = name == Theme.BackgroundName ? Theme.Mine : Color.FromArgb(188, 188, 196);
        }
    }
}
