/*
 * Shows the public All list of keys and what they do as a two-column page, with one row of labels
 * per entry and the window height worked out from the number of rows.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Pelravia;

/// <summary>F1 opens this. Keyboard is the whole point of Pelravia, so it gets a proper page instead
/// of a list that is easy to miss.</summary>
internal sealed class ShortcutsWindow : Form
{
    public static readonly (string Key, string Does)[] All =
    [
        ("Ctrl+N", "New text"),
        ("Ctrl+K", "Jump to a conversation"),
        ("Alt+Up / Alt+Down", "Previous / next conversation"),
        ("Enter or Ctrl+Enter", "Send"),
        ("Shift+Enter", "New line in the message"),
        ("Win+H", "Speak your text (or click the mic)"),
        ("Win+.", "Emoji"),
        ("Ctrl+F", "Find in this conversation"),
        ("Ctrl+Shift+A", "Search all messages"),
        ("Ctrl+P", "Print this conversation"),
        ("Esc", "Close a pop-up, Find, or stop the mic"),
        ("F1", "This list"),
    ];

    public ShortcutsWindow()
    {
        Text = "Keyboard shortcuts";
        Icon = AppIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new("Segoe UI", 10);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;
        int y = 16;
        var bold = new Font("Segoe UI Semibold", 10);
        // Every key label shares this one font, so it is disposed once, with the form, rather than
        // with each label.
        Disposed += (_, _) => bold.Dispose();
        foreach (var (key, does) in All)
        {
            Controls.Add(new Label { Text = key, Font = bold, Location = new(20, y), AutoSize = true, UseMnemonic = false });
            // With UseMnemonic off, an ampersand in a key or description prints as itself instead
            // of underlining the next letter.
            Controls.Add(new Label { Text = does, Location = new(190, y), AutoSize = true, UseMnemonic = false });
            y += 28;
        }
        var ok = new Button { Text = "Close", Width = 100, Height = 32, Location = new(330, y + 8), DialogResult = DialogResult.Cancel };
        // Close serves as both Accept and Cancel, so either Enter or Esc dismisses the page.
        Controls.Add(ok); CancelButton = AcceptButton = ok;
        // With the 12 entries, y ends at 16 + 12 × 28 = 352, so the button sits at 360 and the
        // client area is 408 tall.
        ClientSize = new(450, y + 56);
        Glossy.Apply(this, sizeToScreen: true);
    }
}
