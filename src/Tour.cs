using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Pelravia;

/// <summary>
/// A guided tour: a dimmed curtain over the window, an outline around the
/// control the current step is about, and a small step card beside it with
/// Back / Next / Close.
/// </summary>
sealed class Tour
{
    readonly Form main;
    readonly IReadOnlyList<TourStep> steps;
    readonly Form shade, ring;
    readonly Card card;
    int at;
    bool entered;

    public static Tour Run(Form main, IReadOnlyList<TourStep> steps)
    {
        Tour tour = new(main, steps);
        tour.Show(0);
        return tour;
    }

    /// <summary>Jump to a given step.</summary>
    public void GoTo(int step) => Show(step);

    Tour(Form main, IReadOnlyList<TourStep> steps)
    {
        this.main = main;
        this.steps = steps;
        shade = new Form { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, BackColor = Color.Black, Opacity = 0.6 };
        ring = new Form { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, BackColor = Color.FromArgb(0, 122, 255) };
        card = new Card(this);

        main.Move += Reposition;
        main.Resize += Reposition;
    }

    void Show(int i)
    {
        if (entered)
            steps[at].Leave?.Invoke();
        at = Math.Clamp(i, 0, steps.Count - 1);
        TourStep step = steps[at];
        step.Enter?.Invoke();
        entered = true;
        ring.TopMost = step.Target() is { } t and not Form && t.FindForm() is { TopMost: true };   // over a control of a topmost window (the pop-up's mic)
        card.Fill(at + 1, steps.Count, step.Title, step.Text, at > 0, at == steps.Count - 1);
        if (!shade.Visible)
        {
            shade.Show(main);
            ring.Show(shade);   // owned by the shade, so it stays above it
            card.Show(shade);
        }
        Reposition(null, EventArgs.Empty);
        if (ring.TopMost) ring.BringToFront();   // Mono raises neither for TopMost nor for Activate
        card.BringToFront();   // above a window the step's Enter opened
        card.Activate();
    }

    public void Next()
    {
        if (at == steps.Count - 1)
            Close();
        else
            Show(at + 1);
    }

    public void Back() => Show(at - 1);

    public void Close()
    {
        if (entered)
            steps[at].Leave?.Invoke();
        entered = false;
        main.Move -= Reposition;
        main.Resize -= Reposition;
        card.Dispose();
        ring.Dispose();
        shade.Dispose();
        main.Activate();
    }

    /// <summary>Dim the window everywhere except over the step's control, outline that control,
    /// and place the card below or above it, wherever there is room.</summary>
    void Reposition(object? sender, EventArgs e)
    {
        if (card.IsDisposed)
            return;
        Rectangle window = main.RectangleToScreen(main.ClientRectangle);
        shade.Bounds = window;
        Control? target = steps[at].Target();
        Rectangle? spot = target is { Visible: true } c
            ? Rectangle.Inflate(c is Form t ? t.Bounds : c.RectangleToScreen(c.ClientRectangle), 6, 6)
            : null;
        Region dim = new(new Rectangle(Point.Empty, window.Size));
        if (spot is { } hole)
        {
            dim.Exclude(new Rectangle(hole.X - window.X, hole.Y - window.Y, hole.Width, hole.Height));
            ring.Bounds = Rectangle.Inflate(hole, 3, 3);
            Region band = new(new Rectangle(Point.Empty, ring.Size));
            band.Exclude(new Rectangle(3, 3, hole.Width, hole.Height));
            ring.Region = band;
            ring.Visible = true;
            ring.Invalidate();   // Mono doesn't repaint a moved, reshaped window by itself
        }
        else
        {
            ring.Visible = false;
        }
        shade.Region = dim;

        Size size = card.Size;
        Point place;
        if (spot is { } s)
        {
            // The control might live in a window of its own: place the card against
            // that window's edge, not against the hole drawn over its middle.
            Form? own = target?.FindForm();
            Rectangle anchor = own is not null && own != main && target is not Form
                ? Rectangle.Union(s, own.Bounds)   // window and target on screen at once: nothing is hidden
                : s;
            Rectangle near = window.IntersectsWith(anchor) ? window : Screen.FromRectangle(anchor).WorkingArea;
            bool below = anchor.Bottom + 12 + size.Height <= near.Bottom;
            int x = Math.Max(near.X + 8, Math.Min(anchor.X + anchor.Width / 2 - size.Width / 2, near.Right - size.Width - 8));
            int y = below ? anchor.Bottom + 12 : Math.Max(near.Y + 8, anchor.Y - 12 - size.Height);
            bool roomAbove = anchor.Y - 12 - size.Height >= near.Y;
            if (!below && !roomAbove && target is Form)
            {
                // Neither above nor below fits: put the card beside the window instead,
                // on the right if there is room, else on the left, level with its top edge.
                Rectangle wa = Screen.FromRectangle(anchor).WorkingArea;
                x = anchor.Right + 12 + size.Width <= wa.Right
                    ? anchor.Right + 12
                    : Math.Max(wa.X + 8, anchor.X - 12 - size.Width);
                y = Math.Clamp(anchor.Y + 24, wa.Y + 8, wa.Bottom - size.Height - 8);
            }
            else if (!below && !roomAbove)
            {
                y = anchor.Y + 24;
            }
            place = new Point(x, y);
        }
        else
        {
            place = new Point(window.X + (window.Width - size.Width) / 2, window.Y + (window.Height - size.Height) / 2);
        }
        card.Location = place;
    }

    /// <summary>The floating box with the step's text and its buttons.</summary>
    sealed class Card : Form
    {
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

        readonly Label count = new() { AutoSize = true, Location = new Point(18, 14) };
        readonly Label title = new() { AutoSize = true, Location = new Point(18, 34), Font = new Font("Segoe UI Semibold", 13) };
        readonly Label body = new() { Location = new Point(18, 68), MaximumSize = new Size(384, 0) };
        readonly Button back = new() { Text = "Back", Width = 84, Height = 30 };
        readonly Button next = new() { Text = "Next", Width = 100, Height = 30 };
        readonly Button close = new() { Text = "Close", Width = 84, Height = 30 };

        public Card(Tour tour)
        {
            FormBorderStyle = FormBorderStyle.None;   // borderless: we draw the edge ourselves
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            Font = new Font("Segoe UI", 10);
            BackColor = Theme.Back;
            ForeColor = Theme.Text;
            count.ForeColor = Theme.SubText;
            title.ForeColor = body.ForeColor = Theme.Text;
            Controls.AddRange([count, title, body, close, back, next]);
            AcceptButton = next;

            back.Click += (_, _) => tour.Back();
            next.Click += (_, _) => tour.Next();
            close.Click += (_, _) => tour.Close();
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                    tour.Close();
                else if (e.KeyCode == Keys.Right)
                    tour.Next();
                else if (e.KeyCode == Keys.Left && back.Visible)
                    tour.Back();
                else
                    return;
                e.Handled = true;
            };
            Glossy.Apply(this, false);
            HandleCreated += (_, _) =>
            {
                int round = 2;   // DWMWCP_ROUND
                DwmSetWindowAttribute(Handle, 33, ref round, sizeof(int));   // DWMWA_WINDOW_CORNER_PREFERENCE: rounded corners
            };
        }

        /// <summary>A border to mark the card.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using Pen line = new(Color.FromArgb(0, 122, 255), 2);
            e.Graphics.DrawRectangle(line, 1, 1, Width - 2, Height - 2);
        }

        public void Fill(int n, int total, string heading, string text, bool canGoBack, bool last)
        {
            count.Text = $"{n} of {total}";
            title.Text = heading;
            body.Text = text;
            body.Size = body.GetPreferredSize(body.MaximumSize);   // wrapped to the width (Mono's AutoSize keeps one line)
            back.Visible = canGoBack;
            next.Text = last ? "Finish" : "Next";
            int buttons = body.Bottom + 18;
            next.Location = new Point(402 - next.Width, buttons);
            back.Location = new Point(next.Left - back.Width - 8, buttons);
            close.Location = new Point(18, buttons);
            ClientSize = new Size(420, buttons + next.Height + 16);
            Invalidate();
        }
    }
}
