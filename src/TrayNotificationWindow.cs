/*
 * Builds the settings dialog for the tray pop-up: one radio pair turns it on or off, a second row
 * picks how long it stays, and a button previews it. Controls are stacked top to bottom with a
 * running y cursor. The caller passes the current values in, reads PopupOn and Seconds back, and
 * supplies showSample to draw the preview.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Pelravia;

/// <summary>
/// Settings for the tray pop-ups: the tray pop-up switch and how long one stays up.
/// </summary>
sealed class TrayNotificationWindow : Form
{
    readonly RadioButton on = new() { Text = "On: show a pop-up near the clock when a text arrives (reply right in it)", AutoSize = true };
    readonly RadioButton off = new() { Text = "Off: no pop-up (the tray icon and the sound still tell you)", AutoSize = true };
    /// <summary>
    /// Each entry pairs the stored value with its caption, where 0 means the pop-up stays until
    /// closed. Index 1 is the fallback choice.
    /// </summary>
    static readonly (int Seconds, string Label)[] Times = [(10, "10 seconds"), (30, "30 seconds"), (60, "1 minute"), (120, "2 minutes"), (0, "Until I close it")];
    readonly List<RadioButton> times = [];

    public bool PopupOn => on.Checked;
    /// <summary>
    /// Reads the Tag of whichever duration button is checked, or falls back to 30 if none is.
    /// </summary>
    public int Seconds => times.FirstOrDefault(t => t.Checked)?.Tag as int? ?? 30;

    /// <param name="showSample">Shows what the pop-up looks like, for that many seconds (0 pins it until closed).</param>
    public TrayNotificationWindow(bool popupOn, int seconds, Action<int> showSample)
    {
        Text = "Tray notification";
        Icon = AppIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;

        const int Left = 22;
        int y = 18;
        // Places a label at the current y, then moves y down by its height plus gap, so each call
        // stacks below the last.
        Label Say(string text, Font? f = null, Color? color = null, int gap = 8)
        {
            Label label = new() { Text = text, AutoSize = true, MaximumSize = new Size(620, 0), Location = new Point(Left, y), Font = f ?? Font, ForeColor = color ?? Theme.Text };
            Controls.Add(label);
            y += label.PreferredHeight + gap;
            return label;
        }

        Font heading = new("Segoe UI Semibold", 10.5f);
        Say("When a text arrives, a pop-up appears in the bottom-right corner, near the clock.", gap: 14);
        // The on/off pair sits in its own panel, so it forms a radio group separate from the
        // duration buttons.
        Panel group = new() { Location = new Point(Left, y), Size = new Size(620, 64) };
        on.Location = new Point(0, 0);
        off.Location = new Point(0, 30);
        group.Controls.AddRange([on, off]);
        Controls.Add(group);
        y += 74;

        Say("How long it stays on screen", heading, gap: 8);
        Panel when = new() { Location = new Point(Left, y), Size = new Size(620, 34) };
        int x = 0;
        foreach ((int optionSeconds, string label) in Times)
        {
            // Checks the button whose value equals the seconds passed in. Then x moves past the
            // button's width plus a 16-pixel gap.
            RadioButton time = new() { Text = label, AutoSize = true, Location = new Point(x, 4), Tag = optionSeconds, Checked = optionSeconds == seconds };
            times.Add(time);
            when.Controls.Add(time);
            x += time.PreferredSize.Width + 16;
        }
        // If the passed value matches no option, for example 45, the second option (30 seconds) is
        // checked instead.
        if (!times.Any(t => t.Checked))
            times[1].Checked = true;
        Controls.Add(when);
        y += 40;
        Say("It always stays while you point at it or type a reply.", gap: 18, color: Theme.SubText);

        Button sample = new() { Text = "Show a sample", Width = 140, Height = 32, Location = new Point(Left, y) };
        Button ok = new() { Text = "Done", Width = 100, Height = 32, Location = new Point(542, y), DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "Cancel", Width = 90, Height = 32, Location = new Point(ok.Left - 100, y), DialogResult = DialogResult.Cancel };
        Controls.AddRange([sample, cancel, ok]);
        AcceptButton = ok;
        CancelButton = cancel;
        ClientSize = new Size(664, y + ok.Height + 18);

        void Switches()
        {
            foreach (RadioButton t in times)
                t.Enabled = on.Checked;
            sample.Enabled = on.Checked;
        }

        // The values are set before the handler is attached, and Switches runs once by hand.
        // Checking off also unchecks on, so one handler covers both.
        on.Checked = popupOn;
        off.Checked = !popupOn;
        on.CheckedChanged += (_, _) => Switches();
        Switches();
        // The preview uses the duration selected now, not the one passed in.
        sample.Click += (_, _) => showSample(Seconds);
        foreach (RadioButton rb in new[] { on, off }.Concat(times))
            rb.ForeColor = Theme.Text;
        Glossy.Apply(this, true);
    }
}
