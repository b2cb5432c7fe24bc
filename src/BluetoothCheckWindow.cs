/*
 * Runs the Bluetooth readiness check when the window is first shown and again on request,
 * rebuilding the results panel each time. RunAsync clears the old rows and shows a heading with a
 * progress label that the check updates. It then replaces the progress label with one row per
 * result and a verdict coloured by the highest level. The results are kept in a field so the copy
 * button can put a timestamped summary on the clipboard. Check again and copy stay disabled while
 * a run is in progress.
 */
using System.Diagnostics;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>Bluetooth readiness report: shows progress while the checks run, then lists each result with an overall verdict.</summary>
internal sealed class BluetoothCheckWindow : Form
{
    /// <summary>
    /// Used as each row label's maximum width, so long titles and details wrap instead of widening
    /// the row.
    /// </summary>
    private const int TextWidth = 470;   // label wrap width

    /// <summary>
    /// Called at the start of every run rather than once in the constructor, so each check gets the
    /// phone status current at that moment.
    /// </summary>
    private readonly Func<string> phoneStatus;
    private readonly FlowLayoutPanel results = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18, 14, 18, 8) };
    private readonly Label progress = new() { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 6, 0, 6) };
    private readonly Button again = new() { Text = "Check again", Width = 110, Height = 30 };
    private readonly Button copy = new() { Text = "Copy results", Width = 110, Height = 30, Enabled = false };
    /// <summary>
    /// Starts empty. Copy is disabled until a run has assigned this, so the summary is built from a
    /// finished run.
    /// </summary>
    private List<CheckLine> last = new();

    public BluetoothCheckWindow(Func<string> phoneStatus)
    {
        this.phoneStatus = phoneStatus;
        Text = "Bluetooth check";
        Icon = AppIcon.Create();
        Glossy.Apply(this, true);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.75f);
        ClientSize = new Size(560, 520);
        MinimumSize = new Size(480, 360);
        BackColor = Color.White;

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(14, 9, 14, 9), FlowDirection = FlowDirection.LeftToRight, BackColor = Color.FromArgb(244, 244, 246) };
        var close = new Button { Text = "Close", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        bottom.Controls.AddRange(new Control[] { again, copy, close });
        Controls.Add(results);
        Controls.Add(bottom);
        CancelButton = close;

        again.Click += async (_, _) => await RunAsync();
        // The "Copied" caption stays until the next run resets it.
        copy.Click += (_, _) => { Clipboard.SetText($"Pelravia Bluetooth check, {DateTime.Now:yyyy-MM-dd HH:mm}{Environment.NewLine}{BluetoothCheck.Summary(last)}"); copy.Text = "Copied"; };
        Shown += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        again.Enabled = copy.Enabled = false;
        copy.Text = "Copy results";
        while (results.Controls.Count > 0) results.Controls[0].Dispose();   // the last check's rows
        results.Controls.Add(new Label { Text = "Checking this PC's Bluetooth for texting with an iPhone", Font = new Font("Segoe UI Semibold", 12f), AutoSize = true, Margin = new Padding(0, 0, 0, 8) });
        results.Controls.Add(progress);
        // The check may report progress off the UI thread, so each message is posted back through
        // BeginInvoke before it sets the label.
        try { last = await BluetoothCheck.RunAsync(p => BeginInvoke(new Action(() => progress.Text = p)), phoneStatus(), 8); }
        catch (Exception e) { last = new List<CheckLine> { new("error", CheckLevel.Problem, "The check couldn't finish", e.Message) }; }
        // If the window was closed during the await, stop here before touching its disposed
        // controls.
        if (IsDisposed) return;
        // Removing the progress label here keeps it out of the disposal loop, so the same label
        // can be reused on the next run.
        results.Controls.Remove(progress);
        foreach (var l in last) results.Controls.Add(Row(l));
        // Any level at or above Problem gives the red verdict, exactly Warning gives the amber
        // one, and anything else the green one.
        var worst = last.Max(l => l.Level);
        results.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(510, 0),
            Margin = new Padding(0, 10, 0, 0),
            Font = new Font("Segoe UI Semibold", 10f),
            ForeColor = worst >= CheckLevel.Problem ? Color.FromArgb(196, 43, 28) : worst == CheckLevel.Warning ? Color.FromArgb(160, 90, 0) : Color.FromArgb(16, 124, 16),
            Text = worst >= CheckLevel.Problem ? "Something needs fixing before texts can work (see above)."
                 : worst == CheckLevel.Warning ? "Bluetooth works; one thing to check above."
                 : "All good: this PC's Bluetooth works for texts.",
        });
        again.Enabled = copy.Enabled = true;
    }

    private Control Row(CheckLine l)
    {
        // Any level other than Ok, Info or Warning falls through to the red cross.
        var (mark, color) = l.Level switch
        {
            CheckLevel.Ok => ("✓", Color.FromArgb(16, 124, 16)),
            CheckLevel.Info => ("ⓘ", Color.FromArgb(0, 95, 184)),
            CheckLevel.Warning => ("⚠", Color.FromArgb(160, 90, 0)),
            _ => ("✗", Color.FromArgb(196, 43, 28)),
        };
        var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30f));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.Controls.Add(new Label { Text = mark, ForeColor = color, Font = new Font("Segoe UI Symbol", 13f), AutoSize = true }, 0, 0);
        var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        // UseMnemonic is off so an ampersand in the text shows as written instead of becoming an
        // underline.
        body.Controls.Add(new Label { Text = l.Title, Font = new Font("Segoe UI Semibold", 10f), AutoSize = true, MaximumSize = new Size(TextWidth, 0), UseMnemonic = false });
        body.Controls.Add(new Label { Text = l.Detail, AutoSize = true, MaximumSize = new Size(TextWidth, 0), ForeColor = Color.FromArgb(70, 70, 75), UseMnemonic = false });
        // A fix link is added only when both its caption and its target are present.
        if (l.FixLabel != null && l.FixUri != null)
        {
            var fix = new LinkLabel { Text = l.FixLabel, AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
            // The "devmgmt" token opens the Device Manager console, and any other target goes to
            // the shell. Launch failures are ignored so a bad target can't crash the window.
            fix.LinkClicked += (_, _) => { try { Process.Start(new ProcessStartInfo(l.FixUri == "devmgmt" ? "devmgmt.msc" : l.FixUri) { UseShellExecute = true }); } catch { } };
            body.Controls.Add(fix);
        }
        row.Controls.Add(body, 1, 0);
        return row;
    }
}
