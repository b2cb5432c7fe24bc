/*
 * Shows a list of pin rows that the caller supplies through the load delegate, and hands the
 * chosen row back through the goTo or unpinIt delegates. The constructor lays out controls from
 * the top down with a running y, wires the events, then calls load and Fill. Fill rebuilds the
 * visible rows from the cached items, filtered by the search text, and then calls UpdateButtons so
 * the buttons match the selection. After unpinIt runs, the list is loaded again, so it shows
 * whatever the caller's store now holds.
 */
using Pelravia.Shared;
namespace Pelravia;

/// <summary>
/// A window listing your pinned messages, all of them or just those pinned in
/// one conversation, with the text that was pinned from each and where it was
/// pinned. Selecting one and choosing Go to message goes to it.
/// </summary>
internal sealed class PinnedWindow : Form
{
    /// <summary>
    /// The title label appears only in the single-conversation view, where it takes the place of
    /// the search box and count.
    /// </summary>
    public PinnedWindow(string title, Func<List<Item>> load, Action<Item> goTo, Action<Item> unpinIt, bool allConversations)
    {
        this.load = load;
        all = allConversations;
        Text = allConversations ? "All pinned messages" : "Pinned messages";
        Icon = AppIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;

        // y is the top of the next block, and each block adds its height plus a gap: 32 for the
        // title, 42 for the search row, and the list height plus 16.
        int y = 14;
        if (!allConversations)
        {
            Controls.Add(new Label { Text = title, Location = new Point(18, y), AutoSize = true,
                Font = new Font("Segoe UI Semibold", 11.5F), UseMnemonic = false });
            y += 32;
        }
        else
        {
            //Only the all conversations one has the search box and count.
            search.SetBounds(18, y, 410, 30);
            count.Location = new Point(438, y + 6);
            count.ForeColor = Theme.SubText;
            Controls.Add(search);
            Controls.Add(count);
            y += 42;
        }
        int listH = allConversations ? 380 : 300;
        list.SetBounds(18, y, 560, listH);
        list.BackColor = Theme.InputBack;
        list.ForeColor = Theme.Text;
        //Shown instead of the list when there are no pins at all.
        empty = new Label { Text = "No pinned messages yet.\n\nTo pin one, right-click any message in a conversation, yours or theirs, and choose Pin message. Pin things you'll want again: an address, a code, a confirmation number, a flight time.",
            Location = new Point(32, y + 14), Size = new Size(532, 140), ForeColor = Theme.SubText, BackColor = Theme.InputBack };
        Controls.Add(empty);
        Controls.Add(list);
        y += listH + 16;
        go.Location = new Point(18, y);
        unpin.Location = new Point(158, y);
        var close = new Button { Text = "Close", Width = 100, Height = 32, Location = new Point(478, y), DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { go, unpin, close });
        // The button row is 32 high with an 18 margin below it, so the single-conversation view
        // ends at 14 + 32 + 300 + 16 + 50 = 412.
        ClientSize = new Size(596, y + 32 + 18);
        AcceptButton = go;
        CancelButton = close;

        // A row is 2.6 font heights tall, which leaves room for the smaller header line and one
        // body line.
        list.MeasureItem += (a, e) => e.ItemHeight = (int)(Font.Height * 2.6);
        list.DrawItem += (a, e) =>
        {
            // Index is -1 when the list paints with no items, so drawing stops there.
            if (e.Index < 0 || list.Items[e.Index] is not Item x) return;
            using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Selected : Theme.InputBack)) e.Graphics.FillRectangle(bg, e.Bounds);
            string who = x.Pin.FromMe ? "You" : x.Label;
            // The conversation title is added only in the all-conversations view, and only for
            // your own pins or pins in group conversations.
            string where = all && x.Conv != null && (x.Pin.FromMe || x.Conv.IsGroup) ? " in " + x.Conv.Title : "";
            // A row whose message is null gets a note in its header; Go stays disabled for it, and
            // TryGo ignores it.
            string head = $"{(who.Length > 0 ? who : "Someone")}{where} · {x.Pin.Time:MMM d, yyyy h:mm tt}"
                        + (x.Message == null ? " · not in this history" : "");
            using var small = new Font(Font.FontFamily, Font.Size - 1.5F);
            var r = Rectangle.Inflate(e.Bounds, -10, -4);
            TextRenderer.DrawText(e.Graphics, head, small, r, Theme.SubText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // The body starts just below the header: the small font's height plus 2 pixels.
            var body = new Rectangle(r.X, r.Y + small.Height + 2, r.Width, r.Height - small.Height - 2);
            TextRenderer.DrawText(e.Graphics, x.Pin.Text, Font, body, Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            using var line = new Pen(Theme.RowLine);
            e.Graphics.DrawLine(line, e.Bounds.Left + 8, e.Bounds.Bottom - 1, e.Bounds.Right - 8, e.Bounds.Bottom - 1);
        };
        list.SelectedIndexChanged += (a, b) => UpdateButtons();
        go.Click += (a, b) => TryGo();
        list.DoubleClick += (a, b) => TryGo();
        unpin.Click += (a, b) =>
        {
            if (list.SelectedItem is not Item x) return;
            // After the reload, the row above the removed one is selected, so unpinning row 3
            // selects row 2 and unpinning row 0 stays at 0; Fill clamps the index to the rows
            // still shown and applies the search again.
            int sel = list.SelectedIndex;
            unpinIt(x);
            items = load();
            Fill(Math.Max(0, sel - 1));
        };
        //Search (all conversations only) filters the list as you type; arrows move through the
        //filtered rows so you can type part of a pin, then move to the one you mean.
        search.TextChanged += (a, b) => Fill(0);
        search.KeyDown += (a, e) =>
        {
            if (e.KeyCode is Keys.Down or Keys.Up && list.Items.Count > 0)
            {
                // From no selection, Down gives 0 and Up gives -2, which is clamped to 0; marking
                // the key handled stops the caret in the text box from moving.
                list.SelectedIndex = Math.Clamp(list.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1), 0, list.Items.Count - 1);
                e.Handled = true;
            }
        };
        items = load();
        Fill(0);
        Glossy.Apply(this, true);
        if (allConversations) Shown += (a, b) => search.Focus(); //Only the all conversations one has a search box for that to focus.

        // Closes the window first, then calls goTo.
        void TryGo()
        {
            if (list.SelectedItem is not Item x || x.Message == null) return;
            Close();
            goTo(x);
        }
    }

    /// <summary>One row: a pin and what's known about its message and conversation.</summary>
    public sealed record Item(PinnedMessage Pin, Conversation? Conv, ChatMessage? Message, string Label);

    readonly ListBox list = new() { IntegralHeight = false, DrawMode = DrawMode.OwnerDrawVariable };
    readonly TextBox search = new() { PlaceholderText = "Search pinned messages" };
    readonly Label empty;
    readonly Label count = new() { AutoSize = true };
    readonly Button go = new() { Text = "Go to message", Width = 130, Height = 32 };
    readonly Button unpin = new() { Text = "Unpin", Width = 90, Height = 32 };
    readonly Func<List<Item>> load;
    readonly bool all;
    List<Item> items = new();

    void Fill(int select)
    {
        string q = search.Text.Trim();
        // Matches on the pin text, the label or the conversation title, and your own pins also
        // match any prefix of "you", so typing "yo" finds them.
        var shown = q.Length == 0 ? items : items.Where(it =>
            it.Pin.Text.Contains(q, StringComparison.OrdinalIgnoreCase)
            || it.Label.Contains(q, StringComparison.OrdinalIgnoreCase)
            || (it.Conv?.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
            || (it.Pin.FromMe && "you".StartsWith(q, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var it in shown) list.Items.Add(it);
        list.EndUpdate();
        // Only an empty store shows the empty label; a search with no matches just leaves the list
        // blank.
        empty.Visible = items.Count == 0;
        if (all) count.Text = q.Length == 0 ? $"{items.Count:N0} pinned" : $"{shown.Count:N0} of {items.Count:N0}";
        // The buttons are hidden only when nothing is pinned. With a filter that matches nothing
        // they stay visible, and UpdateButtons disables them.
        go.Visible = unpin.Visible = items.Count > 0;
        // When no rows are shown, clearing Items has already removed the selection, so both
        // buttons end up disabled.
        if (shown.Count > 0) list.SelectedIndex = Math.Min(select, shown.Count - 1);
        UpdateButtons();
    }

    void UpdateButtons()
    {
        // Go needs a row whose message was found, while Unpin needs only a selected row.
        go.Enabled = list.SelectedItem is Item { Message: not null };
        unpin.Enabled = list.SelectedItem is Item;
    }
}
