/*
 * Puts ArchiveQuery behind a dialog. Typing restarts a 250 ms timer, and when it ticks, Search
 * runs the query over a fresh list from the conversations callback, refills the owner-drawn list
 * and updates the count and empty-state labels. The words split from the last search are kept in a
 * field, because DrawItem uses them through Snippet to choose where each row's text starts.
 * Opening a hit by double-click, Enter or the Open button passes its conversation and message to
 * the caller's open callback and leaves the window as it is. MatchCount, YearCount and
 * LastSearchMs report on the last search.
 */
using System.Diagnostics;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>
/// Search all messages (Ctrl+Shift+A): words typed here are found in every text in every
/// conversation, back to your oldest backup. The matches list newest first with who sent
/// each, when, and the words around the match; double-click one (or press Enter) to open it
/// in its conversation. The window stays open so you can go through the others.
/// </summary>
internal sealed class ArchiveSearchWindow : Form
{
    /// <summary>
    /// Called on every search, so each search sees the conversations as they are then, not as they
    /// were when the window opened.
    /// </summary>
    private readonly Func<List<Conversation>> conversations;
    private readonly Action<Conversation, ChatMessage> open;
    private readonly TextBox box = new() { PlaceholderText = "Words to find in any text" };
    private readonly Label count = new() { AutoSize = true };
    private readonly ListBox list = new() { IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed };
    /// <summary>
    /// Shown over the list only when the last search found nothing; its text switches between a
    /// hint and a no-match note.
    /// </summary>
    private readonly Label empty = new() { Text = "Type words above to find them in every text in every conversation, back to your oldest backup." };
    private readonly Button go = new() { Text = "Open", Width = 100, Height = 32, Enabled = false };
    private readonly System.Windows.Forms.Timer typing = new() { Interval = 250 };
    private List<ArchiveQuery.Hit> hits = [];
    /// <summary>
    /// The words of the last search, kept for Snippet while rows are drawn; while a search is
    /// pending they can differ from the box's text.
    /// </summary>
    private string[] words = [];

    public int MatchCount => hits.Count;
    /// <summary>
    /// Counts distinct calendar years, so two matches a few days apart on either side of New Year
    /// count as 2.
    /// </summary>
    public int YearCount => hits.Select(h => h.Msg.Time.Year).Distinct().Count();
    public double LastSearchMs { get; private set; }

    public ArchiveSearchWindow(Func<List<Conversation>> conversations, Action<Conversation, ChatMessage> open)
    {
        this.conversations = conversations;
        this.open = open;
        Text = "Search all messages";
        Icon = AppIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;

        box.SetBounds(18, 14, 400, 30);
        box.BackColor = Theme.InputBack;
        box.ForeColor = Theme.Text;
        count.Location = new Point(430, 20);
        count.ForeColor = Theme.SubText;
        list.SetBounds(18, 56, 604, 400);
        list.BackColor = Theme.InputBack;
        list.ForeColor = Theme.Text;
        // Each row is 2.6 lines of the form's font tall: room for the smaller header line and one
        // line of text.
        list.ItemHeight = (int)(Font.Height * 2.6);
        empty.SetBounds(34, 72, 572, 80);
        empty.ForeColor = Theme.SubText;
        empty.BackColor = Theme.InputBack;
        go.Location = new Point(18, 472);
        var close = new Button { Text = "Close", Width = 100, Height = 32, Location = new Point(522, 472) };
        // empty comes before list in the collection, which puts it in front of the list when both
        // are visible.
        Controls.AddRange(new Control[] { box, count, empty, list, go, close });
        ClientSize = new Size(640, 522);
        CancelButton = close;
        close.Click += (_, _) => Close();

        list.DrawItem += (_, e) =>
        {
            // The list holds Hit objects only; an index of -1, as when the list is empty, draws
            // nothing.
            if (e.Index < 0 || list.Items[e.Index] is not ArchiveQuery.Hit h) return;
            using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Selected : Theme.InputBack))
                e.Graphics.FillRectangle(bg, e.Bounds);
            // A text from someone else with no Sender is credited to the conversation's title.
            string who = h.Msg.FromMe ? "You" : h.Msg.Sender ?? h.Conv.Title;
            // The conversation's name is added only where the sender alone doesn't say which
            // conversation it is: your own texts and group texts.
            string where = h.Msg.FromMe || h.Conv.IsGroup ? " in " + h.Conv.Title : "";
            using var small = new Font(Font.FontFamily, Font.Size - 1.5F);
            var r = Rectangle.Inflate(e.Bounds, -10, -4);
            TextRenderer.DrawText(e.Graphics, $"{who}{where} · {h.Msg.Time:MMM d, yyyy h:mm tt}", small, r, Theme.SubText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // The body starts below the header, moved down by the small font's height plus 2
            // pixels.
            var body = new Rectangle(r.X, r.Y + small.Height + 2, r.Width, r.Height - small.Height - 2);
            TextRenderer.DrawText(e.Graphics, Snippet(h.Msg.Text), Font, body, Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            using var line = new Pen(Theme.RowLine);
            e.Graphics.DrawLine(line, e.Bounds.Left + 8, e.Bounds.Bottom - 1, e.Bounds.Right - 8, e.Bounds.Bottom - 1);
        };
        list.SelectedIndexChanged += (_, _) => go.Enabled = list.SelectedItem is ArchiveQuery.Hit;
        list.DoubleClick += (_, _) => OpenSelected();
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Return) return;
            e.SuppressKeyPress = true;
            OpenSelected();
        };
        go.Click += (_, _) => OpenSelected();
        // Every keystroke would search the whole archive; a short pause after typing does it once.
        box.TextChanged += (_, _) => { typing.Stop(); typing.Start(); };
        // Search stops the timer itself, so one pause after typing runs one search.
        typing.Tick += (_, _) => Search();
        box.KeyDown += (_, e) =>
        {
            // Up and Down move the selection from the search box, clamped to the list: with
            // nothing selected (-1), Up gives -2, which clamps to 0.
            if (e.KeyCode is Keys.Down or Keys.Up && list.Items.Count > 0)
            {
                e.SuppressKeyPress = true;
                list.SelectedIndex = Math.Clamp(list.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1), 0, list.Items.Count - 1);
            }
            else if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                // Enter while a search is still pending runs it now rather than opening a
                // selection from the previous results; otherwise Enter opens the selected hit.
                if (typing.Enabled) Search();
                else OpenSelected();
            }
        };
        Glossy.Apply(this);
        Shown += (_, _) => box.Focus();
    }

    /// <summary>Searches for these words straight away, as if they'd been typed.</summary>
    public void SearchFor(string term)
    {
        // Setting Text starts the timer through TextChanged; Search stops it, so the search runs
        // once.
        box.Text = term;
        Search();
    }

    private void Search()
    {
        typing.Stop();
        // ArchiveQuery splits this same trimmed text the same way, so the words here are the ones
        // it searched for.
        var term = box.Text.Trim();
        words = term.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var watch = Stopwatch.StartNew();
        // No date range and no pinned filter: every message is searched.
        hits = ArchiveQuery.Run(conversations(), term, null, null, false);
        LastSearchMs = watch.Elapsed.TotalMilliseconds;
        list.BeginUpdate();
        list.Items.Clear();
        list.Items.AddRange(hits.ToArray<object>());
        list.EndUpdate();
        // The newest match is selected, so Enter right away opens it.
        if (hits.Count > 0) list.SelectedIndex = 0;
        go.Enabled = hits.Count > 0;
        int years = YearCount;
        // For example "1,204 matches in 3 years", "No matches", or blank when nothing was typed.
        count.Text = words.Length == 0 ? ""
            : hits.Count == 0 ? "No matches"
            : $"{hits.Count:N0} {(hits.Count == 1 ? "match" : "matches")} in {years} {(years == 1 ? "year" : "years")}";
        empty.Text = words.Length == 0
            ? "Type words above to find them in every text in every conversation, back to your oldest backup."
            : "No text has all of those words.";
        empty.Visible = hits.Count == 0;
    }

    /// <summary>The text on one line, starting a little before the first word searched for,
    /// so the match shows even in a long text.</summary>
    private string Snippet(string text)
    {
        text = text.ReplaceLineEndings(" ");
        // Only the first search word is looked for, case ignored; with no words, or if it isn't
        // found, at is -1 and the whole text is shown.
        int at = words.Length == 0 ? -1 : text.IndexOf(words[0], StringComparison.OrdinalIgnoreCase);
        // A match within the first 40 characters already shows, so the text is shown whole.
        if (at <= 40) return text;
        // Searches only the 30 characters before the match for a space, so the snippet starts on a
        // word: with the match at 100, a space at 85 starts it at 86, and with no space it starts
        // at 70, mid-word.
        int space = text.IndexOf(' ', at - 30, 30);
        return "…" + text[(space < 0 ? at - 30 : space + 1)..];
    }

    private void OpenSelected()
    {
        if (list.SelectedItem is ArchiveQuery.Hit h) open(h.Conv, h.Msg);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer belongs to no container, so it is disposed here with the form.
        if (disposing) typing.Dispose();
        base.Dispose(disposing);
    }
}
