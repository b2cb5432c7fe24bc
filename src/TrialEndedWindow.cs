/*
 * Tells the user the trial is over, with labels stacked on a running y cursor and three buttons
 * placed under them. Buy and Enter license key each close the window and then raise their own
 * event for the owner to handle. Not now closes it as Cancel. Enter maps to Buy and Escape maps to
 * Not now.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Pelravia;

/// <summary>
/// Shown when the free trial has ended: texts can still be read and searched,
/// and the user can buy a plan or enter a license key.
/// </summary>
sealed class TrialEndedWindow : Form
{
    public event Action? BuyClicked;
    public event Action? EnterKeyClicked;

    public TrialEndedWindow()
    {
        Text = "Free trial ended";
        Icon = AppIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;

        int y = 20;

        Label Say(string text, Font? font = null, Color? color = null, int gap = 10)
        {
            Label label = new() { Text = text, AutoSize = true, MaximumSize = new Size(470, 0), Location = new Point(24, y), Font = font ?? Font, ForeColor = color ?? Theme.Text };
            Controls.Add(label);
            // Moves y below the new label plus its gap, so the buttons end up under the last line.
            y += label.PreferredHeight + gap;
            return label;
        }

        Say("Your free trial has ended", new Font("Segoe UI Semibold", 14), gap: 8);
        Say("Thanks for trying Pelravia. Pick a plan to keep sending texts from your PC: Monthly $4.99, Yearly $39.99 or Lifetime $99.", gap: 14);
        Say("✓  You haven't lost anything. Your texts, history, pins, templates and settings are all still here, and reading and searching keep working.", color: Theme.SubText, gap: 22);

        Button buy = new() { Text = "Buy now", Width = 120, Height = 34, Location = new Point(24, y) };
        Button enter = new() { Text = "Enter license key…", Width = 170, Height = 34, Location = new Point(154, y) };
        Button later = new() { Text = "Not now", Width = 100, Height = 34, Location = new Point(394, y), DialogResult = DialogResult.Cancel };
        Controls.AddRange([buy, enter, later]);
        AcceptButton = buy;
        CancelButton = later;

        // The height fits the button row plus a 20-pixel bottom margin.
        ClientSize = new Size(518, y + buy.Height + 20);

        // The window is closed before the event is raised, so a handler should not expect this
        // dialog to stay open.
        buy.Click += (_, _) => { Close(); BuyClicked?.Invoke(); };
        enter.Click += (_, _) => { Close(); EnterKeyClicked?.Invoke(); };
        Glossy.Apply(this, true);
    }
}
