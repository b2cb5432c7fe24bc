// Stand-in for the TaskDialog family (.NET 5+), which Mono's WinForms lacks (Windows draws the real one with
// comctl32's TaskDialogIndirect): a small modal form with the page's icon, heading, text, verification box,
// buttons and footnote.
namespace Pelravia;

internal enum TaskDialogStartupLocation
{
    CenterScreen,
    CenterOwner,
}

/// <summary>
/// Only None and Warning exist here, and the constructor is private. .NET's TaskDialogIcon also has
/// Information, Error, Shield and others, and can wrap any Icon or Bitmap.
/// </summary>
internal sealed class TaskDialogIcon
{
    public static readonly TaskDialogIcon None = new(null);
    public static readonly TaskDialogIcon Warning = new(SystemIcons.Warning);

    internal readonly Icon? Icon;

    TaskDialogIcon(Icon? icon) => Icon = icon;
}

/// <summary>
/// Unlike .NET's TaskDialogButton, Enabled and AllowCloseDialog are internal and fixed at
/// construction, and there is no Click event. A click only records the button and, where allowed,
/// closes the form.
/// </summary>
internal sealed class TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true)
{
    public static TaskDialogButton Cancel => new("Cancel");

    public string Text { get; } = text;
    public object? Tag { get; set; }
    internal bool Enabled { get; } = enabled;
    internal bool AllowCloseDialog { get; } = allowCloseDialog;
}

internal sealed class TaskDialogFootnote(string text)
{
    public string Text { get; } = text;
}

internal sealed class TaskDialogVerificationCheckBox(string text)
{
    public string Text { get; } = text;
    public bool Checked { get; set; }
}

internal sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon? Icon { get; set; }
    public List<TaskDialogButton> Buttons { get; } = [];
    public TaskDialogButton? DefaultButton { get; set; }
    public TaskDialogFootnote? Footnote { get; set; }
    public TaskDialogVerificationCheckBox? Verification { get; set; }
}

internal static class TaskDialog
{
    public static TaskDialogButton ShowDialog(TaskDialogPage page,
        TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner) =>
        ShowDialog(null, page, startupLocation);

    /// <summary>The button clicked; Cancel's (or a new Cancel) when the dialog is closed without one.</summary>
    public static TaskDialogButton ShowDialog(IWin32Window? owner, TaskDialogPage page,
        TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
    {
        const int pad = 16, textWidth = 420;
        var buttons = page.Buttons.Count > 0 ? page.Buttons : [new TaskDialogButton("OK")];
        TaskDialogButton? pressed = null;
        using var form = new Form
        {
            Text = page.Caption ?? "",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = owner == null,
            StartPosition = FormStartPosition.Manual,
        };
        int left = pad, y = pad;
        if (page.Icon?.Icon is { } icon)
        {
            form.Controls.Add(new PictureBox { Image = icon.ToBitmap(), Bounds = new Rectangle(pad, pad, 32, 32) });
            left += 32 + 12;
        }
        int width = left + textWidth + pad;
        if (!string.IsNullOrEmpty(page.Heading))
            AddText(page.Heading!, new Font(form.Font.FontFamily, form.Font.Size * 1.35f), Color.FromArgb(0, 51, 153));
        if (!string.IsNullOrEmpty(page.Text))
            AddText(page.Text!, form.Font, SystemColors.ControlText);
        y = Math.Max(y, pad + 32) + 8;

        int right = width - pad, rowHeight = 0;
        for (int i = buttons.Count - 1; i >= 0; i--)
        {
            var b = buttons[i];
            var size = TextRenderer.MeasureText(b.Text, form.Font);
            var button = new Button { Text = b.Text, Enabled = b.Enabled, Width = Math.Max(80, size.Width + 20), Height = size.Height + 12 };
            button.Location = new Point(right - button.Width, y);
            right = button.Left - 8;
            rowHeight = Math.Max(rowHeight, button.Height);
            button.Click += (_, _) =>
            {
                pressed = b;
                if (b.AllowCloseDialog)
                    form.Close();
            };
            form.Controls.Add(button);
            if (b == (page.DefaultButton ?? buttons[0]))
                form.AcceptButton = button;
            // Any button whose text is exactly Cancel becomes the form's cancel button and the
            // fallback result. .NET tells its standard Cancel button apart from a custom button
            // with the same text.
            if (b.Text == "Cancel")
                form.CancelButton = button;
        }
        CheckBox? verification = null;
        if (page.Verification != null)
        {
            verification = new CheckBox { Text = page.Verification.Text, Checked = page.Verification.Checked, AutoSize = true };
            verification.Location = new Point(pad, y + (rowHeight - verification.PreferredSize.Height) / 2);
            form.Controls.Add(verification);
        }
        y += rowHeight + pad;
        if (page.Footnote != null)
        {
            left = pad;
            AddText(page.Footnote.Text, form.Font, SystemColors.GrayText);
            y += pad - 8;
        }
        form.ClientSize = new Size(width, y);
        var ownerForm = owner as Control;
        var screen = ownerForm != null ? Screen.FromControl(ownerForm).WorkingArea : Screen.PrimaryScreen.WorkingArea;
        var around = ownerForm != null && startupLocation == TaskDialogStartupLocation.CenterOwner
            ? ownerForm.RectangleToScreen(ownerForm.ClientRectangle) : screen;
        form.Location = new Point(
            Math.Max(screen.Left, Math.Min(screen.Right - form.Width, around.Left + (around.Width - form.Width) / 2)),
            Math.Max(screen.Top, Math.Min(screen.Bottom - form.Height, around.Top + (around.Height - form.Height) / 2)));
        form.Shown += (_, _) => (form.AcceptButton as Control)?.Focus();

        form.ShowDialog(owner);
        if (page.Verification != null)
            page.Verification.Checked = verification!.Checked;
        return pressed ?? buttons.FirstOrDefault(b => b.Text == "Cancel") ?? TaskDialogButton.Cancel;

        void AddText(string text, Font font, Color color)
        {
            int w = width - pad - left;
            var size = TextRenderer.MeasureText(text, font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak);
            form.Controls.Add(new Label { Text = text, Font = font, ForeColor = color, Bounds = new Rectangle(left, y, w, size.Height + 2) });
            y += size.Height + 10;
        }
    }
}
