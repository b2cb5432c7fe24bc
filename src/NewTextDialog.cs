/*
 * Lets the user choose who a new text goes to. Build turns the history's contacts and
 * conversations into one suggestion list once, and Filter re-ranks it on every change to the box,
 * showing at most ten hand-drawn rows. Enter, a click on a row, or Start all call Pick, which
 * takes the selected row or, with no row selected, the typed text if it looks like a phone number
 * or email. Pick then sets Thread, Address and ContactName and closes with OK; Cancel or Escape
 * closes without setting them.
 */
using Pelravia.Shared;

namespace Pelravia;

internal sealed partial class NewTextDialog : Form
{
    private readonly TextBox box;
    private readonly ListBox list;
    private readonly Label hint;
    private readonly List<Suggestion> all;
    private readonly Font nameFont;
    private readonly Font smallFont;

    private const int RowH = 44;
    private const int MaxRows = 10;

    /// <summary>
    /// Thread is null when the choice has no existing conversation, Address is null for a group,
    /// and ContactName stays null when a typed address is used.
    /// </summary>
    public Conversation? Thread { get; private set; }
    public string? Address { get; private set; }
    public string? ContactName { get; private set; }

    public NewTextDialog(HistoryData h)
    {
        box = new TextBox { Font = new Font("Segoe UI", 11f), PlaceholderText = "Name, phone number or Apple ID email" };
        // Owner-drawn with fixed 44-pixel rows so DrawRow can paint two lines per row;
        // IntegralHeight off keeps the list at exactly the height given below.
        list = new ListBox { DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = RowH, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
        hint = new Label { AutoSize = false, ForeColor = Color.Gray };
        nameFont = new Font("Segoe UI Semibold", 10f);
        smallFont = new Font("Segoe UI", 8.75f);
        Text = "New text";
        Icon = AppIcon.Create();
        Glossy.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(460, 564);
        // The theme's colours, like the rest of the window.
        BackColor = Theme.Back;
        ForeColor = Theme.Text;

        // Built once here, so Filter only ranks this list and never reads the history again.
        all = Build(h);

        Controls.Add(new Label { Text = "To:", Location = new Point(16, 14), AutoSize = true });
        box.SetBounds(16, 36, 428, 28);
        list.SetBounds(16, 72, 428, 442);
        hint.SetBounds(16, 522, 250, 34);
        list.BackColor = Theme.Back;
        box.BackColor = Theme.InputBack;
        box.ForeColor = Theme.Text;
        // Start has no DialogResult, so a click only runs Pick, which can refuse and leave the
        // dialog open.
        var ok = new Button { Text = "Start", Width = 80, Height = 30, Location = new Point(276, ClientSize.Height - 42) };
        var cancel = new Button { Text = "Cancel", Width = 80, Height = 30, Location = new Point(364, ClientSize.Height - 42), DialogResult = DialogResult.Cancel };
        Controls.AddRange([box, list, hint, ok, cancel]);
        CancelButton = cancel;

        list.DrawItem += DrawRow;
        box.TextChanged += (_, _) => Filter();
        box.KeyDown += (_, e) =>
        {
            // The arrows move the list's selection while focus stays in the box; Clamp keeps it in
            // range, so Up on row 0 stays on 0 and Down with nothing selected (-1) goes to 0.
            if (e.KeyCode is Keys.Down or Keys.Up && list.Items.Count > 0)
            {
                e.SuppressKeyPress = true;
                list.SelectedIndex = Math.Clamp(list.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1), 0, list.Items.Count - 1);
            }
            else if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                Pick();
            }
        };
        list.MouseClick += (_, e) =>
        {
            // IndexFromPoint gives -1 for a click below the last row, which is ignored.
            int i = list.IndexFromPoint(e.Location);
            if (i >= 0)
            {
                list.SelectedIndex = i;
                Pick();
            }
        };
        ok.Click += (_, _) => Pick();
        Filter();
    }

    /// <summary>
    /// Detail is the grey second line of a row; Thread links the row to an existing conversation.
    /// </summary>
    private sealed record Suggestion(string Name, string? Address, string Detail, Conversation? Thread);

    // Every contact in the contacts file first, then the threads not already covered:
    // groups, and people whose address isn't among the contacts.
    private static List<Suggestion> Build(HistoryData h)
    {
        // Non-group threads keyed by Key, keeping the first when a key repeats, so each contact
        // matches at most one thread through its "1:" + handle key.
        var onRecord = h.Conversations.Where(c => !c.IsGroup).GroupBy(c => c.Key)
                        .ToDictionary(g => g.Key, g => g.First());
        var list = new List<Suggestion>();
        // Holds the keys already listed under a contact, so the second loop doesn't list those
        // threads again.
        var taken = new HashSet<string>();
        foreach ((string handle, string name) in h.Contacts)
        {
            Conversation? c = onRecord.GetValueOrDefault("1:" + handle);
            // The thread's reply address when there is one, else the contact's raw address,
            // else a dialable form of the key.
            string? address = c?.ReplyTo ?? h.Raw.GetValueOrDefault(handle) ?? Dialable(handle);
            list.Add(new Suggestion(name, address, Pretty(address), c));
            taken.Add("1:" + handle);
        }
        foreach (Conversation c in h.Conversations)
        {
            // Groups are always added, with no address; 3 members gives "Group, 4 people". Other
            // threads need a ReplyTo, and their Detail is blank when the title is the address
            // itself.
            if (c.IsGroup)
                list.Add(new Suggestion(c.Title, null, "Group, " + (c.Members.Count + 1) + " people", c));
            else if (!taken.Contains(c.Key) && c.ReplyTo is not null)
                list.Add(new Suggestion(c.Title, c.ReplyTo, c.Title == c.ReplyTo ? "" : Pretty(c.ReplyTo), c));
        }
        return list;
    }

    // A bare US number starts with the +1 a thread header would have shown.
    private static string Dialable(string key) => key.Length == 10 && key.All(char.IsDigit)
        ? "+1" + key : key;

    /// <summary>
    /// Emails come back as they are. Otherwise "+1 555 123 4567" gives digits 15551234567, the
    /// leading 1 is dropped, and it prints as (555) 123-4567; any other digit count returns the
    /// address unchanged.
    /// </summary>
    private static string Pretty(string address)
    {
        string d = new(address.Where(char.IsDigit).ToArray());
        if (address.Contains('@'))
            return address;
        if (d.Length == 11 && d[0] == '1')
            d = d[1..];
        return d.Length == 10 ? $"({d[..3]}) {d[3..6]}-{d[6..]}" : address;
    }

    // Only the digits, so a phone number matches however it's punctuated.
    private static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());

    private void Filter()
    {
        string q = box.Text.Trim();
        // BeginUpdate and EndUpdate keep the list from redrawing once per added row.
        list.BeginUpdate();
        list.Items.Clear();
        if (q.Length > 0)
        {
            // A query of only digits and " +-()." with at least 3 digits is a number search. It
            // ranks 1 when the address's digits contain the query's, so "(555) 12" finds
            // +15551234567. Name searches rank 3 for a name that starts with the query, 2 for any
            // word in it that does, and 1 for a match anywhere in the name or address.
            bool byNumber = Digits(q).Length >= 3 && q.All(ch => char.IsDigit(ch) || " +-().".Contains(ch));
            int Rank(Suggestion s)
                => byNumber
                    ? (s.Address is not null && Digits(s.Address).Contains(Digits(q)) ? 1 : 0)
                    : s.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 3
                    : s.Name.Split(' ', ',').Any(w => w.StartsWith(q, StringComparison.OrdinalIgnoreCase)) ? 2
                    : s.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || (s.Address?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ? 1
                    : 0;
            // Best rank first, then the most recent thread, with rows that have no thread last,
            // then by name; only the first ten are kept.
            var shown = all.Select(s => (s, r: Rank(s))).Where(x => x.r > 0)
                           .OrderByDescending(x => x.r).ThenByDescending(x => x.s.Thread?.LastTime ?? DateTime.MinValue)
                           .ThenBy(x => x.s.Name).Take(MaxRows).Select(x => x.s).ToList();
            list.Items.AddRange(shown.Cast<object>().ToArray());
            // The top match is selected so Enter opens it straight away.
            if (list.Items.Count > 0)
                list.SelectedIndex = 0;
        }
        list.EndUpdate();
        hint.Text = q.Length == 0 ? "Start typing a name or number."
            : list.Items.Count == 0 ? LooksLikeAddress(q) ? "No contact matches. Start will text this number." : "No contact matches."
            : "↑↓ to choose, Enter to open.";
    }

    /// <summary>
    /// The same number test as Filter, or any text containing '@'.
    /// </summary>
    private static bool LooksLikeAddress(string q)
        => q.Contains('@') || (Digits(q).Length >= 3 && q.All(c => char.IsDigit(c) || " +-().".Contains(c)));

    private void Pick()
    {
        // A selected row wins over the typed text; because Filter selects row 0 whenever it shows
        // rows, the typed text is used only when nothing matches.
        if (list.SelectedItem is Suggestion s)
        {
            Thread = s.Thread;
            Address = s.Address;
            ContactName = s.Name;
        }
        else
        {
            string q = box.Text.Trim();
            // Text that isn't a number or email leaves the dialog open with nothing set.
            if (!LooksLikeAddress(q))
                return;
            Address = q;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    private void DrawRow(object? sender, DrawItemEventArgs e)
    {
        // An empty list can still ask for a draw with index -1.
        if (e.Index < 0 || e.Index >= list.Items.Count)
            return;
        var s = (Suggestion)list.Items[e.Index];
        Graphics g = e.Graphics;
        Rectangle r = e.Bounds;
        using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Selected : Theme.Back))
            g.FillRectangle(bg, r);

        int rightPad = 0;
        // Rows with a thread get a right-aligned label, and rightPad narrows the name and detail
        // areas so their ellipsis stops before it.
        if (s.Thread is not null)
        {
            Size badge = TextRenderer.MeasureText("Switch to this thread", smallFont);
            rightPad = badge.Width + 12;
            TextRenderer.DrawText(g, "Switch to this thread", smallFont, new Point(r.Right - badge.Width - 8, r.Y + (RowH - badge.Height) / 2), Theme.MatchText);
        }
        // NoPrefix shows an '&' in a name as itself, and EndEllipsis cuts long text with "...".
        TextRenderer.DrawText(g, s.Name, nameFont, new Rectangle(r.X + 10, r.Y + 4, r.Width - 20 - rightPad, 20), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, s.Detail, smallFont, new Rectangle(r.X + 10, r.Y + 23, r.Width - 20 - rightPad, 18), Theme.SubText, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        using var sep = new Pen(Theme.RowLine);
        g.DrawLine(sep, r.X + 10, r.Bottom - 1, r.Right, r.Bottom - 1);
    }
}
