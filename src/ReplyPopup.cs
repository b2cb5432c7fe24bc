using System.Runtime.InteropServices;

namespace Pelravia;

/// <summary>
/// A new text, popped up in the corner of the screen near the clock, even when Pelravia is
/// closed to the tray: who and what, a Copy code button when the text holds a one-time code,
/// and a reply box (Enter sends; templates, emoji and the mic work here too). Clicking the
/// text opens the conversation; the arrow at the top makes it bigger. It closes by itself
/// after <see cref="LifeSeconds"/>, but never while you point at it or type a reply.
/// </summary>
internal sealed class ReplyPopup : Form
{
    /// <summary>How long a new pop-up stays, in seconds; 0 keeps it until it's closed.</summary>
    public static int LifeSeconds { private get; set; } = 30;

    /// <summary>The pop-ups on screen, oldest first; the newest sits in the corner.</summary>
    private static readonly List<ReplyPopup> open = [];

    private const int Corner = 12, Pad = 14, Gap = 8;
    private readonly string key;
    private readonly string text;
    private readonly Func<string, Task<string?>> send;
    private readonly Action openIt;
    /// <summary>
    /// Read once at construction, so changing LifeSeconds affects only pop-ups created afterwards.
    /// With 0, ShowInCorner never starts the clock.
    /// </summary>
    private readonly int life = LifeSeconds;
    private readonly Label title = new() { AutoEllipsis = true, UseMnemonic = false, Cursor = Cursors.Hand };
    private readonly Label body = new() { AutoEllipsis = true, UseMnemonic = false, Cursor = Cursors.Hand };
    private readonly Button bigger = new() { Text = "▲", FlatStyle = FlatStyle.Flat, Size = new(28, 24), Font = new Font("Segoe UI", 7f) };
    private readonly Button close = new() { Text = "✕", FlatStyle = FlatStyle.Flat, Size = new(28, 24), Font = new Font("Segoe UI", 8.5f) };
    private readonly Button? copy;
    private readonly TextBox box = new() { Multiline = true, AcceptsReturn = true, BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "Reply…" };
    private readonly IconButton templates = new(), emoji = new(), sendButton = new();
    private readonly Label note = new() { AutoEllipsis = true, UseMnemonic = false };
    private readonly System.Windows.Forms.Timer clock = new() { Interval = 1000 };
    private readonly bool canReply;
    private int secondsLeft;
    private bool big, sending;

    /// <summary>The reply box's mic (the tour points at it).</summary>
    public MicButton MicButton { get; }

    /// <summary>
    /// The pop-up appears without taking focus, so typing in another window isn't interrupted.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    public ReplyPopup(string key, string title, string text, bool canReply, Func<string, Task<string?>> send, Action open)
    {
        this.key = key;
        this.text = text;
        this.send = send;
        this.canReply = canReply;
        openIt = open;
        secondsLeft = life;
        Text = title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        Font = new Font("Segoe UI", 9.75f);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;

        this.title.Text = title;
        this.title.Font = new Font("Segoe UI Semibold", 10.5f);
        body.Text = text;
        foreach (var b in new[] { bigger, close })
        {
            b.FlatAppearance.BorderSize = 0;
            b.ForeColor = Theme.SubText;
            b.FlatAppearance.MouseOverBackColor = Theme.Mix(Theme.Back, Theme.Dark ? Color.White : Color.Black, 0.08);
            b.TabStop = false;
        }
        Controls.AddRange(new Control[] { this.title, bigger, close, body });
        // The Copy button exists only when a code is found, which is why Place checks copy for
        // null.
        if (OneTimeCode.Find(text) is { } code)
        {
            copy = new Button { Text = "Copy code " + code, AutoSize = true, Height = 30 };
            Glossy.Style(copy, Theme.Dark);
            copy.Click += (_, _) => { OneTimeCode.Copy(code); copy.Text = "Copied " + code; };
            Controls.Add(copy);
        }
        note.ForeColor = Theme.SubText;
        box.BackColor = Theme.InputBack;
        box.ForeColor = Theme.Text;
        var idle = Theme.Dark ? Color.White : Color.FromArgb(70, 70, 78);
        MicButton = new MicButton(box, note, idle, BackColor, 22);
        Theme.IconButtons(templates, emoji, sendButton);
        foreach (var (b, icon) in new[] { (templates, "template"), (emoji, "emoji"), (sendButton, "send") })
        {
            b.BackColor = BackColor;
            b.FlatAppearance.MouseOverBackColor = MicButton.FlatAppearance.MouseOverBackColor;
            b.FlatAppearance.MouseDownBackColor = MicButton.FlatAppearance.MouseDownBackColor;
            b.Size = MicButton.Size;
            b.Image = Icons.Draw(icon, 22, Icons.Style.Line, icon == "send" ? Theme.Mine : idle, Theme.Dark);
        }
        var tip = new ToolTip();
        tip.SetToolTip(bigger, "Make it bigger");
        tip.SetToolTip(close, "Close");
        tip.SetToolTip(templates, "Insert a template");
        tip.SetToolTip(emoji, "Emoji (Windows key + .)");
        tip.SetToolTip(MicButton, "Speak your reply (Win+H)");
        tip.SetToolTip(sendButton, "Send (Enter)");
        foreach (var c in new Control[] { box, templates, emoji, MicButton, sendButton, note })
        {
            // The reply controls are always added but hidden when replying isn't possible. Place
            // then leaves them out of the height.
            c.Visible = canReply;
            Controls.Add(c);
        }

        this.title.Click += (_, _) => OpenIt();
        body.Click += (_, _) => OpenIt();
        close.Click += (_, _) => Close();
        bigger.Click += (_, _) => { big = !big; bigger.Text = big ? "▼" : "▲"; tip.SetToolTip(bigger, big ? "Make it smaller" : "Make it bigger"); Place(); Restack(); };
        box.KeyDown += async (_, e) =>
        {
            // Shift+Enter falls through and adds a newline, since the box accepts Return.
            // Suppressing the key press keeps a plain Enter from adding one before the send.
            if (e.KeyCode == Keys.Return && !e.Shift)
            {
                e.SuppressKeyPress = true;
                await SendAsync();
            }
            else if (e.KeyCode == Keys.Escape && !e.Handled)
            {
                e.SuppressKeyPress = true;
                Close();
            }
        };
        sendButton.Click += async (_, _) => await SendAsync();
        var menu = new ContextMenuStrip();
        Disposed += (_, _) => { tip.Dispose(); menu.Dispose(); };
        templates.Click += (_, _) =>
        {
            menu.Items.Clear();
            foreach (var t in Templates.Load())
                menu.Items.Add(Templates.Short(Templates.Fill(t, title)), null, (_, _) =>
                {
                    box.Focus();
                    box.SelectedText = Templates.Fill(t, title);
                });
            if (menu.Items.Count == 0) menu.Items.Add(new ToolStripMenuItem("No templates yet") { Enabled = false });
            menu.Show(templates, new Point(0, templates.Height));
        };
        emoji.Click += (_, _) =>
        {
            // The pop-up shows without activation, so it must be activated and the box focused for
            // the emoji panel to type into it. The key presses wait until that focus has been
            // handled.
            Activate();
            box.Focus();
            BeginInvoke(() =>
            {
                const byte WinKey = 0x5B, Dot = 0xBE;
                // Win down, period down, period up, Win up. Flag 2 marks a key release.
                keybd_event(WinKey, 0, 0, 0);
                keybd_event(Dot, 0, 0, 0);
                keybd_event(Dot, 0, 2, 0);
                keybd_event(WinKey, 0, 2, 0);
            });
        };
        // An empty note gets zero height in Place. Any change of its text can therefore change the
        // pop-up's height and move the whole stack.
        note.TextChanged += (_, _) =>
        {
            Place();
            Restack();
        };
        clock.Tick += (_, _) =>
        {
            // Pointing at it, typing in it or sending keeps it up, and starts its time again.
            if (sending || box.TextLength > 0 || ClientRectangle.Contains(PointToClient(Cursor.Position))) secondsLeft = life;
            else if (--secondsLeft <= 0) Close();
        };
        FormClosed += (_, _) =>
        {
            // Removing the pop-up first lets the remaining ones close the gap when they restack.
            ReplyPopup.open.Remove(this);
            Restack();
        };
        Place();
    }

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    /// <summary>Shows it in the corner of the main screen, where the newest one goes; a pop-up
    /// already up for the same conversation gives way to it, keeping any reply typed there.</summary>
    public void ShowInCorner()
    {
        // ToList is needed because Close raises FormClosed, which removes from open during the
        // loop. Only an empty box takes a draft, so the first non-empty draft found wins.
        foreach (var old in open.Where(p => p.key == key).ToList())
        {
            if (box.TextLength == 0) box.Text = old.box.Text;
            old.Close();
        }
        // It joins the list before Restack so it is positioned in the corner before it first
        // shows.
        open.Add(this);
        Restack();
        Show();
        if (life > 0) clock.Start();
    }

    public static void CloseAll()
    {
        // The list is copied because each Close removes its pop-up from open.
        foreach (var p in open.ToList()) p.Close();
    }

    private void OpenIt()
    {
        openIt();
        Close();
    }

    private async Task SendAsync()
    {
        var reply = box.Text.Trim();
        // The sending flag stops Enter and the send button from sending the same reply twice.
        if (reply.Length == 0 || sending) return;
        sending = true;
        box.ReadOnly = true;
        note.ForeColor = Theme.SubText;
        note.Text = "Sending…";
        var error = await send(reply);
        // The pop-up may have been closed and disposed while the send was pending. In that case
        // its controls are left alone.
        if (IsDisposed) return;
        sending = false;
        box.ReadOnly = false;
        // A null result means the reply went out; any other string is shown under the box as the
        // error.
        if (error == null)
        {
            Close();
            return;
        }
        note.ForeColor = Color.FromArgb(214, 40, 40);
        note.Text = error;
        box.Focus();
    }

    /// <summary>Lays it out, small or big: a bigger pop-up is wider and shows more of the text
    /// and more of the reply.</summary>
    private void Place()
    {
        int width = big ? 520 : 380, inner = width - 2 * Pad;
        // The close button's right edge reaches 6 px into the right padding. Small: 380 − 14 + 6 −
        // 28 = 344, ending at 372.
        close.Location = new Point(width - Pad + 6 - close.Width, 8);
        bigger.Location = new Point(close.Left - bigger.Width, 8);
        title.SetBounds(Pad, 10, bigger.Left - Pad - 4, Font.Height + 6);
        int lines = big ? 14 : 4;
        var need = TextRenderer.MeasureText(text, Font, new Size(inner, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        // The body height is capped at 4 lines small or 14 big. With Font.Height 17, a long text
        // gets 68 + 2 px when small.
        body.SetBounds(Pad, title.Bottom + 4, inner, Math.Min(need.Height, lines * Font.Height) + 2);
        int y = body.Bottom + Gap;
        if (copy != null)
        {
            copy.Location = new Point(Pad, y);
            y = copy.Bottom + Gap;
        }
        if (canReply)
        {
            int button = MicButton.Width;
            int x = width - Pad;
            // The buttons are placed right to left from the right padding. x ends at the templates
            // button's left edge, and the box fills the space from Pad up to it.
            foreach (var b in new Control[] { sendButton, MicButton, emoji, templates })
            {
                x -= button;
                b.Location = new Point(x, y);
            }
            int high = big ? 4 * Font.Height + 8 : Font.Height + 10;
            // A box shorter than the buttons is centred on their row. The taller big box starts
            // level with it.
            box.SetBounds(Pad, y + Math.Max(0, button - high) / 2, x - Pad - 4, high);
            y = Math.Max(box.Bottom, y + button) + 2;
            // The line under the box says what's happening (sending, an error, listening).
            note.SetBounds(Pad, y, inner, note.Text.Length > 0 ? Font.Height + 2 : 0);
            y = note.Bottom;
        }
        ClientSize = new Size(width, y + Pad - 4);
        Invalidate();
    }

    /// <summary>Stacks the pop-ups up from the corner, newest lowest; one that no longer fits
    /// on the screen closes.</summary>
    private static void Restack()
    {
        var area = Screen.PrimaryScreen.WorkingArea;
        int bottom = area.Bottom - Corner;
        var gone = new List<ReplyPopup>();
        // The newest pop-up is placed first at the bottom, and each older one goes above it with a
        // Gap between.
        foreach (var p in Enumerable.Reverse(open.ToList()))
        {
            // Pop-ups that don't fit are closed only after the loop, because Close re-enters
            // Restack and changes open. An older, shorter one may still fit further up.
            if (bottom - p.Height < area.Top) { gone.Add(p); continue; }
            p.Location = new Point(area.Right - Corner - p.Width, bottom - p.Height);
            bottom -= p.Height + Gap;
        }
        foreach (var p in gone)
            if (open.Contains(p)) p.Close();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var edge = new Pen(Theme.Mix(Theme.Back, Theme.Text, 0.25));
        // The rectangle is drawn one pixel smaller because DrawRectangle covers width + 1 by
        // height + 1 pixels.
        e.Graphics.DrawRectangle(edge, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer isn't in Controls, so the form has to dispose it itself.
        if (disposing) clock.Dispose();
        base.Dispose(disposing);
    }
}
