/*
 * Draws a scrolling list of chat messages and turns mouse input into link clicks, file opens and
 * requests for more messages. Every change to the messages, fonts, size or thumbnails goes through
 * Reflow. Reflow notes which message is at the top of the view, rebuilds every row in content
 * coordinates, then scrolls back to that message or to the bottom. OnPaint and Hit both read the
 * same rows and subtract or add offset to move between content and client coordinates. Wrapped
 * text is cached per message and rebuilt only when the body font or the wrap width changes.
 */
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>
/// The message reader: the shown slice of a conversation drawn as bubbles (mine on the right,
/// theirs on the left), with day and time stamps, sender names in groups, photos, reactions,
/// pins and the receipt under my last message. It scrolls itself; reaching either end asks
/// for more through NearTop and NearBottom, and a click on a link raises LinkClicked.
/// </summary>
internal sealed class ChatView : Control
{
    /// <summary>
    /// Without padding, measured widths add up exactly word by word. Without prefix handling, an
    /// ampersand in a message is drawn as itself instead of underlining the next letter.
    /// </summary>
    private const TextFormatFlags Plain = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;

    /// <summary>A word (or a line naming a file) inside a bubble, placed relative to the text's origin.</summary>
    private sealed record Piece(string Text, Rectangle R, LinkItem? Link, Attachment? File);

    /// <summary>One message as laid out, in content coordinates (0 = the top of the first row).</summary>
    private sealed class Row
    {
        public required ChatMessage M;
        public int Top, Height;
        public string? Stamp, Name, Reactions, Status;
        public Rectangle StampR, NameR, ReactR, StatusR, Bubble, Body;
        /// <summary>
        /// The origin that every Piece rectangle is offset from, in content coordinates.
        /// </summary>
        public Point Text;
        public List<(Attachment A, Rectangle R)> Photos = [];
        public List<Piece> Pieces = [];
    }

    private readonly ThumbCache thumbs;
    private readonly VScrollBar bar = new() { Dock = DockStyle.Right };
    /// <summary>
    /// The source list; rows holds one entry per message in the same order, and only Reflow
    /// rebuilds it.
    /// </summary>
    private readonly List<ChatMessage> messages = [];
    private readonly List<Row> rows = [];
    /// <summary>A message's links, found once, and its words as last wrapped (for that font and width).</summary>
    private sealed class Wrapped
    {
        public required List<LinkItem> Links;
        public Font? Font;
        public int Max;
        public List<Piece> Pieces = [];
        public Size Size;
    }

    /// <summary>
    /// Keyed weakly by message, so a cache entry disappears once its message is no longer
    /// referenced anywhere.
    /// </summary>
    private readonly ConditionalWeakTable<ChatMessage, Wrapped> wrapped = new();
    /// <summary>
    /// Pixel widths of strings in the body font only; ApplyFonts clears it whenever that font is
    /// replaced.
    /// </summary>
    private readonly Dictionary<string, int> widths = new();
    private Font body = null!, underlined = null!, small = null!;
    /// <summary>
    /// offset is how many pixels of content are scrolled above the client area, total is the full
    /// content height, and view is the client height.
    /// </summary>
    private int spaceWidth, offset, total, view;
    private bool isGroup;
    private ChatMessage? highlight;

    /// <summary>Whether a message is pinned; pinned ones get a pin beside them.</summary>
    public Func<ChatMessage, bool>? IsPinned { get; set; }

    /// <summary>A link in a message was clicked: the link, its message and where (screen coordinates).</summary>
    public event Action<LinkItem, ChatMessage, Point>? LinkClicked;

    /// <summary>Scrolled to the top, or to the bottom, of what's shown.</summary>
    public event Action? NearTop, NearBottom;

    public IReadOnlyList<ChatMessage> Messages => messages;

    public ChatView(ThumbCache thumbs)
    {
        this.thumbs = thumbs;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        // Keeps offset in step with the bar however its value changes, including the bar.Value
        // assignment in ScrollTo.
        bar.ValueChanged += (_, _) => { offset = bar.Value; Invalidate(); };
        bar.Scroll += (_, e) =>
        {
            // Dragging the thumb and releasing it never asks for more messages; only arrow, page
            // and track clicks reach Edges.
            if (e.Type is ScrollEventType.ThumbTrack or ScrollEventType.EndScroll) return;
            offset = e.NewValue;
            // At the top this counts as scrolling up, anywhere else as scrolling down, so
            // NearBottom fires only once the bottom is reached.
            Edges(offset <= 0 ? 1 : -1);
            e.NewValue = offset;        // more may have come in above: stay on the same messages
        };
        Controls.Add(bar);
        // A loaded thumbnail brings its real size, so photo rectangles have to be placed again.
        thumbs.Loaded += () => { Reflow(); Invalidate(); };
        BackColor = Theme.ChatBack;
        // Creates the fonts and runs the first layout, so body is set before any measuring or
        // wheel scrolling.
        ApplyFonts();
    }

    public void SetMessages(IEnumerable<ChatMessage> list, bool isGroup)
    {
        this.isGroup = isGroup;
        messages.Clear();
        messages.AddRange(list);
        highlight = null;
        Reflow();
        // A newly opened conversation starts at its latest message; ScrollTo clamps total to the
        // last full screen.
        ScrollTo(total);
    }

    /// <summary>A new message at the end; followed when the bottom was showing (Reflow) or it's mine.</summary>
    public void Append(ChatMessage m)
    {
        messages.Add(m);
        Reflow();
        // Someone else's message keeps the view where it was, unless Reflow finds the bottom
        // showing and follows it.
        if (m.FromMe) ScrollTo(total);
    }

    /// <summary>Older messages above; what's on screen stays where it is.</summary>
    public void Prepend(IEnumerable<ChatMessage> older)
    {
        messages.InsertRange(0, older);
        // Reflow's anchor keeps the same message at the same height, so the inserted rows push
        // offset down without visible movement.
        Reflow();
    }

    public void AppendRange(IEnumerable<ChatMessage> newer)
    {
        messages.AddRange(newer);
        Reflow();
    }

    public bool Shows(ChatMessage m) => messages.Contains(m);

    /// <summary>Marks one message (a search or find hit) and brings it to the middle.</summary>
    public void Highlight(ChatMessage m)
    {
        highlight = m;
        // Centres the row; ScrollTo clamps the result, so hits near either end land as close to
        // the middle as the content allows.
        if (rows.Find(r => r.M == m) is { } r) ScrollTo(r.Top + r.Height / 2 - view / 2);
        Invalidate();
    }

    public void ClearHighlight()
    {
        highlight = null;
        Invalidate();
    }

    /// <summary>Lays out again after something on the messages changed (a reaction, a pin).</summary>
    public void RefreshLayout()
    {
        Reflow();
        Invalidate();
    }

    public void ApplyTheme()
    {
        BackColor = Theme.ChatBack;
        Theme.ScrollBars(bar);
        Invalidate();
    }

    public void ApplyFonts()
    {
        // The null checks cover the first call from the constructor, before any font exists.
        body?.Dispose(); underlined?.Dispose(); small?.Dispose();
        body = Theme.Reading(10.5f);
        underlined = new Font(body, body.Style | FontStyle.Underline);
        small = Theme.Reading(8);
        // The width cache is keyed only by string, so widths measured in the old body font must
        // go.
        widths.Clear();
        // Measuring a lone space with no padding can be unreliable, so the space width is the
        // difference between two strings. For example, if "a a" is 17 pixels and "aa" is 13, each
        // space advances x by 4.
        spaceWidth = Measure("a a", body) - Measure("aa", body);
        RefreshLayout();
    }

    /// <summary>The message whose bubble (or photo) is at this point, in client coordinates.</summary>
    public ChatMessage? MessageAt(Point p) => Hit(p).Row?.M;

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Reflow();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One wheel notch (Delta 120) moves by the system's line count times the body line height:
        // 3 lines at a 20-pixel font move 60 pixels up.
        ScrollTo(offset - e.Delta * SystemInformation.MouseWheelScrollLines * body.Height / 120);
        // Called after ScrollTo, so the clamped offset decides whether an end was reached.
        Edges(e.Delta);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var (_, piece, photo) = Hit(e.Location);
        Cursor = photo != null || piece?.Link != null || piece?.File != null ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        var (row, piece, photo) = Hit(e.Location);
        if (piece?.Link != null) LinkClicked?.Invoke(piece.Link, row!.M, PointToScreen(e.Location));
        else if ((photo ?? piece?.File) is { } a) ThumbCache.Open(a);
    }

    /// <summary>At the top going up, or at the bottom going down: ask for more.</summary>
    private void Edges(int up)
    {
        if (up > 0 && offset <= 0) NearTop?.Invoke();
        else if (up < 0 && offset >= total - view) NearBottom?.Invoke();
    }

    private void ScrollTo(int y)
    {
        // Clamps to between 0 and the last full screen; the outer Max wins, so content shorter
        // than the view stays at 0.
        offset = Math.Max(0, Math.Min(y, total - Math.Max(1, view)));
        bar.Value = offset;
        Invalidate();
    }

    private (Row? Row, Piece? Piece, Attachment? Photo) Hit(Point p)
    {
        // Turns the client point into content coordinates to match the rows.
        p.Y += offset;
        var r = rows.Find(x => p.Y >= x.Top && p.Y < x.Top + x.Height);
        // Only points inside the bubble or photos count; the stamp, name, reaction badge and
        // receipt do not.
        if (r == null || !r.Body.Contains(p)) return (null, null, null);
        foreach (var (a, rect) in r.Photos)
            if (rect.Contains(p)) return (r, null, a);
        // Piece rectangles are relative to the text origin, so each one is shifted by r.Text
        // before testing.
        foreach (var piece in r.Pieces)
            if (new Rectangle(r.Text.X + piece.R.X, r.Text.Y + piece.R.Y, piece.R.Width, piece.R.Height).Contains(p))
                return (r, piece, null);
        return (r, null, null);
    }

    private int Lines(double lines) => (int)(body.Height * lines);

    private int Measure(string s, Font f)
    {
        // Only body-font widths are cached, because the cache key is the string alone.
        if (f != body) return TextRenderer.MeasureText(s, f, Size.Empty, Plain).Width;
        if (!widths.TryGetValue(s, out var w)) widths[s] = w = TextRenderer.MeasureText(s, f, Size.Empty, Plain).Width;
        return w;
    }

    /// <summary>
    /// Places every row again for the current width, keeping the view where it was: at the
    /// bottom if it was there, else on the same message at the same height.
    /// </summary>
    private void Reflow()
    {
        // A two-pixel tolerance still counts a view that sits almost at the bottom as being at the
        // bottom.
        bool atBottom = offset >= total - view - 2;
        // The first row whose bottom is below the top edge of the view, and how far into it the
        // view starts.
        var anchor = rows.Find(r => r.Top + r.Height > offset);
        int into = anchor == null ? 0 : offset - anchor.Top;

        int width = ClientSize.Width - bar.Width, pad = Lines(0.6);
        // With a 600-pixel width and a 20-pixel line, max is the larger of 80 and 420, which is
        // 420. photoMax is then the smaller of 420 and 260, which is 260.
        int max = Math.Max(Lines(4), width * 7 / 10), photoMax = Math.Min(max, Lines(13));
        var lastMine = messages.FindLast(m => m.FromMe);
        rows.Clear();
        int y = Lines(0.5);
        ChatMessage? prev = null;
        foreach (var m in messages)
        {
            var r = new Row { M = m, Top = y };
            // A stamp appears above the first message, on a new day, or after a gap of an hour or
            // more.
            if (prev == null || prev.Time.Date != m.Time.Date || (m.Time - prev.Time).TotalHours >= 1)
                r.Stamp = Stamp(m.Time);
            // A run continues only from the same side and sender with no stamp in between; such
            // messages sit closer together and repeat no sender name.
            bool run = prev != null && r.Stamp == null && prev.FromMe == m.FromMe && prev.Sender == m.Sender;
            y += prev == null || run ? Lines(0.12) : Lines(0.45);
            if (r.Stamp != null)
            {
                r.StampR = new Rectangle(0, y + Lines(0.3), width, small.Height);
                y += small.Height + Lines(0.7);
            }
            if (isGroup && !m.FromMe && m.Sender != null && !run)
            {
                r.Name = m.Sender;
                r.NameR = new Rectangle(Lines(0.6) + pad, y, max, small.Height);
                y += small.Height + Lines(0.1);
            }
            if (m.Reactions.Count > 0)
            {
                // Each distinct emoji is shown once, followed by the total count when there is
                // more than one reaction. Two of one emoji and one of another gives both emoji and
                // " 3".
                r.Reactions = string.Concat(m.Reactions.Select(x => x.Emoji).Distinct())
                              + (m.Reactions.Count > 1 ? " " + m.Reactions.Count : "");
                // Reserves a band above the body; the badge drawn there is taller than the band,
                // so it overlaps the bubble's top edge.
                y += Lines(0.9);
            }

            // Mine are right-aligned against the scroll bar, theirs start at the left margin, each
            // with the same 0.6-line gap.
            int Side(int w) => m.FromMe ? width - Lines(0.6) - w : Lines(0.6);
            var files = new List<Attachment>();
            int top = y;
            foreach (var a in m.Attachments)
            {
                // Anything that can't be drawn as a picture becomes a text line in the bubble
                // instead.
                if (!a.IsImage || a.Path == null || thumbs.Failed(a)) { files.Add(a); continue; }
                // Until the thumbnail's size is known, a 12-by-9-line box holds its place.
                var s = thumbs.SizeOf(a) ?? new Size(Lines(12), Lines(9));
                // Scales to fit photoMax wide and 1.3 times photoMax tall, never enlarging. A
                // 1000-by-500 photo with photoMax 260 takes k = 0.26 and becomes 260 by 130.
                double k = Math.Min(1, Math.Min((double)photoMax / s.Width, photoMax * 1.3 / s.Height));
                int w = Math.Max(1, (int)(s.Width * k)), h = Math.Max(1, (int)(s.Height * k));
                r.Photos.Add((a, new Rectangle(Side(w), y, w, h)));
                y += h + Lines(0.15);
            }

            var (pieces, size) = Pieces(m, files, max - 2 * pad);
            r.Pieces = pieces;
            if (pieces.Count > 0)
            {
                // Horizontal padding is pad on each side; vertical padding is pad*2/3 on each
                // side. With pad 12, that adds 24 to the width and 16 to the height.
                r.Bubble = new Rectangle(Side(size.Width + 2 * pad), y, size.Width + 2 * pad, size.Height + pad * 2 / 3 * 2);
                r.Text = new Point(r.Bubble.X + pad, y + pad * 2 / 3);
                y = r.Bubble.Bottom;
            }
            else if (r.Photos.Count > 0) y -= Lines(0.15);
            // A message with neither text nor photos still gets a small two-line-wide body, so it
            // can be hit, highlighted and pinned.
            r.Body = r.Bubble.IsEmpty && r.Photos.Count == 0 ? new Rectangle(Side(Lines(2)), y, Lines(2), 1) : r.Bubble;
            foreach (var (_, rect) in r.Photos) r.Body = r.Body.IsEmpty ? rect : Rectangle.Union(r.Body, rect);

            if (r.Reactions != null)
            {
                int w = Measure(r.Reactions, body) + Lines(0.8), h = body.Height + Lines(0.3);
                // The badge straddles the body's inner edge: the left edge for mine, the right
                // edge for theirs, then it is kept inside the width.
                int x = m.FromMe ? r.Body.X - w / 2 : r.Body.Right - w / 2;
                r.ReactR = new Rectangle(Math.Max(0, Math.Min(x, width - w)), top - Lines(0.9), w, h);
            }
            // Only my last message carries a receipt, and only when Receipt finds one.
            if (m == lastMine && Receipt(m) is { } status)
            {
                r.Status = status;
                r.StatusR = new Rectangle(0, y + Lines(0.1), width - Lines(0.6) - Lines(0.2), small.Height);
                y += small.Height + Lines(0.15);
            }
            r.Height = y - r.Top;
            rows.Add(r);
            prev = m;
        }
        total = y + Lines(0.6);
        view = ClientSize.Height;

        // With LargeChange equal to the view, the bar's largest reachable value is total minus
        // view, the same limit ScrollTo uses.
        bar.Maximum = Math.Max(0, total - 1);
        bar.LargeChange = Math.Max(1, view);
        bar.SmallChange = Math.Max(1, body.Height * 2);
        bar.Enabled = total > view;
        var again = anchor == null ? null : rows.Find(r => r.M == anchor.M);
        // Order of preference: stay at the bottom, else return to the anchor message at the same
        // depth, else keep the raw offset.
        ScrollTo(atBottom ? total : again != null ? again.Top + into : offset);
    }

    /// <summary>The message's words wrapped to the width (cached), then a line per attachment not shown as a photo.</summary>
    private (List<Piece>, Size) Pieces(ChatMessage m, List<Attachment> files, int max)
    {
        // Links are found only the first time a message is seen; wrapping is redone when the font
        // object or the width changes.
        var text = wrapped.GetValue(m, x => new Wrapped { Links = Linkify.Find(x.Text, x.Time) });
        if (text.Font != body || text.Max != max)
        {
            text.Pieces = Wrap(m.Text, text.Links, max, out text.Size);
            text.Font = body;
            text.Max = max;
        }
        // Returns the cache's own list, so callers must not modify it.
        if (files.Count == 0) return (text.Pieces, text.Size);
        var pieces = new List<Piece>(text.Pieces);
        int y = text.Size.Height, w = text.Size.Width;
        foreach (var a in files)
        {
            // A PDF named a.pdf gives "PDF: a.pdf". With no path it gets " (not in the backup)"
            // and no File, so it is neither clickable nor drawn underlined.
            var line = a.Kind + (a.Name.Length > 0 && a.Name != a.Kind ? ": " + a.Name : "")
                       + (a.Path == null ? " (not in the backup)" : "");
            // Measured in the underlined font it is drawn in and capped at the width, where
            // painting adds an ellipsis.
            int lw = Math.Min(max, Measure(line, underlined));
            pieces.Add(new Piece(line, new Rectangle(0, y, lw, body.Height), null, a.Path == null ? null : a));
            y += body.Height;
            w = Math.Max(w, lw);
        }
        return (pieces, new Size(w, y));
    }

    /// <summary>Word-wraps text into pieces no wider than max, each word keeping the link it's part of.</summary>
    private List<Piece> Wrap(string text, List<LinkItem> links, int max, out Size size)
    {
        var pieces = new List<Piece>();
        int x = 0, y = 0, w = 0, line = body.Height, i = 0;
        LinkItem? LinkAt(int at) => links.Find(l => at >= l.Start && at < l.Start + l.Length);
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '\n') { x = 0; y += line; i++; continue; }
            // Each whitespace character other than a carriage return advances one space width, so
            // CR LF ends a line only once.
            if (char.IsWhiteSpace(c)) { if (c != '\r') x += spaceWidth; i++; continue; }
            var link = LinkAt(i);
            int end = i + 1;
            while (end < text.Length && !char.IsWhiteSpace(text[end]) && LinkAt(end) == link) end++;
            var word = text[i..end];
            int ww = Measure(word, body);
            // Moves a word that doesn't fit to the next line, unless it already starts a line.
            if (x > 0 && x + ww > max) { x = 0; y += line; }
            while (ww > max && word.Length > 1)
            {
                // Too long for a line on its own (a long link): as much as fits, then the rest below
                int n = word.Length - 1;
                while (n > 1 && Measure(word[..n], body) > max - x) n--;
                // Steps back so a surrogate pair is never split across two lines.
                if (char.IsHighSurrogate(word[n - 1]) && n > 1) n--;
                pieces.Add(new Piece(word[..n], new Rectangle(x, y, Measure(word[..n], body), line), link, null));
                w = Math.Max(w, x + pieces[^1].R.Width);
                word = word[n..];
                ww = Measure(word, body);
                x = 0; y += line;
            }
            pieces.Add(new Piece(word, new Rectangle(x, y, ww, line), link, null));
            x += ww;
            w = Math.Max(w, x);
            i = end;
        }
        // Height counts the last line. Whitespace-only text yields no pieces and an empty size, so
        // no bubble is drawn.
        size = pieces.Count == 0 ? Size.Empty : new Size(w, y + line);
        return pieces;
    }

    private static string Stamp(DateTime t)
    {
        var today = DateTime.Today;
        // Today, Yesterday, the weekday within the last six days, then a date that shows the year
        // only when it isn't the current one.
        var day = t.Date == today ? "Today" : t.Date == today.AddDays(-1) ? "Yesterday"
            : t.Date > today.AddDays(-7) ? t.ToString("dddd")
            : t.ToString(t.Year == today.Year ? "ddd, MMM d" : "ddd, MMM d, yyyy");
        return day + " " + t.ToString("h:mm tt");
    }

    /// <summary>
    /// Read wins over delivered. A read time from today shows the clock time; otherwise it shows
    /// the date.
    /// </summary>
    private static string? Receipt(ChatMessage m) =>
        m.ReadAt is { } read ? "Read " + read.ToString(read.Date == DateTime.Today ? "h:mm tt" : "MMM d")
        : m.Delivered || m.DeliveredAt != null ? "Delivered" : null;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int rad = Lines(0.9);
        // Moves a content rectangle into client coordinates.
        Rectangle At(Rectangle r) { r.Y -= offset; return r; }
        foreach (var r in rows)
        {
            // Skips rows wholly above or below the visible part.
            if (r.Top + r.Height < offset || r.Top > offset + view) continue;
            bool mine = r.M.FromMe, lit = r.M == highlight;
            if (lit)
                using (var b = new SolidBrush(Theme.SelectedRow))
                    g.FillRectangle(b, At(new Rectangle(0, r.Body.Y - Lines(0.3), ClientSize.Width, r.Body.Height + Lines(0.6))));
            if (r.Stamp != null)
                TextRenderer.DrawText(g, r.Stamp, small, At(r.StampR), Theme.Meta, Plain | TextFormatFlags.HorizontalCenter);
            if (r.Name != null)
                TextRenderer.DrawText(g, r.Name, small, At(r.NameR), Theme.Meta, Plain | TextFormatFlags.EndEllipsis);
            foreach (var (a, rect) in r.Photos)
            {
                // Photos are clipped to rounded corners; a grey rounded box stands in until the
                // thumbnail is available.
                using var path = Glossy.Round(At(rect), rad);
                if (thumbs.Get(a) is { } bmp)
                {
                    g.SetClip(path);
                    g.DrawImage(bmp, At(rect));
                    g.ResetClip();
                }
                else using (var b = new SolidBrush(Theme.Placeholder)) g.FillPath(b, path);
            }
            if (!r.Bubble.IsEmpty)
            {
                using var path = Glossy.Round(At(r.Bubble), rad);
                using (var b = new SolidBrush(mine ? Theme.Mine : Theme.Theirs)) g.FillPath(b, path);
                if (lit) using (var pen = new Pen(Theme.MatchText, 2)) g.DrawPath(pen, path);
                var color = mine ? Color.White : Theme.Text;
                foreach (var p in r.Pieces)
                {
                    // Drawn one pixel wider than measured, so the last glyph has room.
                    var at = new Rectangle(r.Text.X + p.R.X, r.Text.Y + p.R.Y - offset, p.R.Width + 1, p.R.Height);
                    TextRenderer.DrawText(g, p.Text, p.Link != null || p.File != null ? underlined : body, at, color,
                        Plain | (p.File != null ? TextFormatFlags.EndEllipsis : 0));
                }
            }
            if (r.Reactions != null)
            {
                using var path = Glossy.Round(At(r.ReactR), r.ReactR.Height / 2);
                using (var b = new SolidBrush(Theme.Badge)) g.FillPath(b, path);
                // An outline in the background colour separates the badge from the bubble it
                // overlaps.
                using (var pen = new Pen(BackColor, 2)) g.DrawPath(pen, path);
                TextRenderer.DrawText(g, r.Reactions, body, At(r.ReactR), Theme.Text,
                    TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            if (r.Status != null)
                TextRenderer.DrawText(g, r.Status, small, At(r.StatusR), Theme.Meta, Plain | TextFormatFlags.Right);
            if (IsPinned?.Invoke(r.M) == true) DrawPin(g, At(r.Body), mine);
        }
    }

    /// <summary>A small pushpin beside the message, on the side facing the middle.</summary>
    private void DrawPin(Graphics g, Rectangle body, bool mine)
    {
        // The pin sits beside the body on its inner side: left of mine, right of theirs.
        int s = Lines(0.45), x = mine ? body.X - Lines(0.6) : body.Right + Lines(0.6), y = body.Y + Lines(0.3);
        using var pen = new Pen(Theme.Meta, Math.Max(1, s / 3f));
        // A slanted stroke for the needle under a round head.
        g.DrawLine(pen, x, y + s, x - s / 2, y + s * 3);
        using var b = new SolidBrush(Theme.MatchText);
        g.FillEllipse(b, x - s / 2, y, s * 3 / 2, s * 3 / 2);
    }

    protected override void Dispose(bool disposing)
    {
        // Frees the three fonts that ApplyFonts created.
        if (disposing) { body.Dispose(); underlined.Dispose(); small.Dispose(); }
        base.Dispose(disposing);
    }
}
