/*
 * Lets the user pick one conversation from a filterable list and hand it back to the caller. The
 * conversations are sorted newest first once, and Fill rebuilds the owner-drawn list from that
 * copy on every keystroke. Arrow keys typed in the box move the list selection, so focus can stay
 * in the box. Enter or a double-click goes through Pick, which stores the choice in Picked and
 * closes with OK; Escape closes without one.
 */
using System.Drawing;
using System.Windows.Forms;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>Alt+Up/Down work from anywhere, but a list for the rest of us, and for people who
/// prefer typing a few letters of a name to holding a key down.</summary>
internal sealed class QuickJumpWindow : Form
{
    private readonly TextBox box = new()
    { Font = new Font("Segoe UI", 11), PlaceholderText = "Jump to a conversation: name or number" };
    private readonly ListBox list = new()
    { IntegralHeight = false, Font = new Font("Segoe UI", 10.5f), ItemHeight = 30, DrawMode = DrawMode.OwnerDrawFixed };
    private readonly List<Conversation> all;
    public Conversation? Picked { get; private set; }

    public QuickJumpWindow(IEnumerable<Conversation> conversations)
    {
        // Sorting happens only here; Fill just filters and trims, so matches keep their
        // most-recent-first order.
        all = [.. conversations.OrderByDescending(c => c.LastTime)];
        Text = "Jump to a conversation";
        Icon = AppIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;
        ClientSize = new Size(440, 330);
        box.SetBounds(16, 14, 408, 32);
        list.SetBounds(16, 56, 408, 258);
        list.BackColor = Theme.InputBack;
        list.ForeColor = Theme.Text;
        Controls.AddRange(new Control[] { box, list });
        list.DrawItem += (_, e) =>
        {
            if (e.Index < 0 || list.Items[e.Index] is not Conversation c) return;
            using (var b = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Selected : Theme.InputBack))
                e.Graphics.FillRectangle(b, e.Bounds);
            // Each row paints its own background, puts the title on the left, and fills a
            // 150-pixel right column with "Group" for groups, otherwise the ReplyTo value when it
            // differs from the title, otherwise nothing.
            string detail = c.IsGroup ? "Group" : c.ReplyTo != null && c.ReplyTo != c.Title ? c.ReplyTo : "";
            TextRenderer.DrawText(e.Graphics, c.Title, list.Font,
                new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 150, e.Bounds.Height), Theme.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(e.Graphics, detail, Font,
                new Rectangle(e.Bounds.Right - 150, e.Bounds.Y, 140, e.Bounds.Height), Theme.SubText,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
        };
        box.TextChanged += (_, _) => Fill();
        box.KeyDown += (_, e) =>
        {
            // Up and Down act only when there are rows, and the clamp keeps the index in range:
            // with 5 rows, Down at index 4 stays at 4, and Down with nothing selected (-1) goes to
            // 0.
            if (e.KeyCode is Keys.Down or Keys.Up && list.Items.Count > 0)
            {
                e.SuppressKeyPress = true;
                list.SelectedIndex = Math.Clamp(list.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1), 0, list.Items.Count - 1);
            }
            else if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Pick(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
        };
        list.DoubleClick += (_, _) => Pick();
        list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) Pick(); };
        Fill();
        Glossy.Apply(this, sizeToScreen: false);
    }

    private void Fill()
    {
        string q = box.Text.Trim();
        // Someone often knows the number but not the saved name, and numbers differ only by
        // punctuation, so match both, and match them the same way.
        string digits = new(q.Where(char.IsDigit).ToArray());
        // Example: typing "555-12" gives digits "55512", which matches a ReplyTo of "(555)
        // 123-4567" once its own digits are pulled out. Fewer than three digits match titles only,
        // an empty query keeps everything, and at most the first 30 are shown.
        var hits = (q.Length == 0 ? all : all.Where(c =>
            c.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
            || (digits.Length >= 3 && c.ReplyTo != null && new string(c.ReplyTo.Where(char.IsDigit).ToArray()).Contains(digits)))).Take(30);
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var c in hits) list.Items.Add(c);
        list.EndUpdate();
        // Preselecting the first row lets Enter pick the top match straight away.
        if (list.Items.Count > 0) list.SelectedIndex = 0;
    }

    private void Pick()
    {
        // With no row selected, Pick does nothing and the window stays open.
        if (list.SelectedItem is not Conversation c) return;
        Picked = c;
        DialogResult = DialogResult.OK;
        Close();
    }
}
