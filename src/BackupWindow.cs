/*
 * Shows a backup run that MainForm owns, and lets the user start, stop or hide it. The window
 * follows the run through three MainForm events: progress, stage text and done. It drops those
 * subscriptions when it closes. It can be opened while a run is already going; it then rebuilds
 * the elapsed time from the run's start and keeps the stopwatch going from there. That elapsed
 * time drives the time-left estimate, a straight-line extrapolation from the percent done. The one
 * main button changes between Back up now, Stop, Done and Try again as the run moves along.
 */
using System.Diagnostics;

namespace Pelravia;

/// <summary>Builds backups of the iPhone, with live progress.</summary>
internal sealed class BackupWindow : Form
{
    private readonly MainForm main;
    private readonly ProgressBar bar = new() { Minimum = 0, Maximum = 100,
        Style = ProgressBarStyle.Continuous, Height = 22 };
    private readonly Label stage = new() { Size = new(540, 40), Font = new("Segoe UI Semibold", 10f) };   // room for two lines (Mono's AutoSize keeps one)
    private readonly Label remaining = new() { AutoSize = true };
    private readonly Button go = new() { Text = "Back up now", Width = 130, Height = 32 };
    private readonly Button close = new() { Text = "Close", Width = 90, Height = 32,
        DialogResult = DialogResult.Cancel };
    private readonly Stopwatch clock = new();
    private TimeSpan before;   // how long the run had been going when this window opened
    /// <summary>
    /// Total run time, even for a run that began before this window opened.
    /// </summary>
    private TimeSpan Elapsed => clock.Elapsed + before;
    /// <summary>
    /// Highest percent seen so far. Start resets it, so a new run can count up from zero again.
    /// </summary>
    private int best;
    /// <summary>
    /// True only after a run ends well. It makes the main button close the window.
    /// </summary>
    private bool finished;

    public BackupWindow(MainForm main, string lastBackup)
    {
        this.main = main;
        Text = "Back up your iPhone";
        Icon = AppIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10f);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;
        ClientSize = new(584, 452);

        var y = 18;
        var heading = new Font("Segoe UI Semibold", 10f);

        // Sets the next note below and returns it, so its height is there to be measured.
        Label Note(string text, Font? f = null, Color? color = null, int gap = 12)
        {
            var l = new Label
            {
                Text = text, MaximumSize = new(540, 0), Location = new(22, y),
                Font = f ?? Font, ForeColor = color ?? Theme.Text,
            };
            l.Size = l.GetPreferredSize(l.MaximumSize);   // wrapped to the width (Mono's AutoSize keeps one line)
            Controls.Add(l);
            y += l.Height + gap;
            return l;
        }

        Note("A backup copies your iPhone to this PC. Pelravia reads your texts from it: the texts you "
           + "sent from the iPhone, photos and older messages come in, and texts you deleted on the "
           + "iPhone leave Pelravia.");
        Note(lastBackup, color: Theme.SubText, gap: 16);

        Note("How to connect", heading, gap: 6);
        Note("•  USB cable (recommended): plug the iPhone into this PC. Fastest and most reliable, "
           + "usually a few minutes.", gap: 6);
        Note("•  Wi-Fi: only if \"Show this iPhone when on Wi-Fi\" is on in Apple Devices and the "
           + "iPhone and this PC are on the same network. Slower, and some networks and VPNs block it.",
            gap: 12);
        Note("The iPhone asks for its passcode each time. Keep it connected until the backup is done.",
            color: Theme.SubText, gap: 18);

        // The height is scaled to the display, so y advances by the bar's real height.
        bar.SetBounds(22, y, 540, LogicalToDeviceUnits(22));
        Controls.Add(bar);
        y += bar.Height + 8;
        stage.Location = new(22, y);
        stage.MaximumSize = new(540, 0);
        stage.ForeColor = Theme.Text;
        Controls.Add(stage);
        y += 42;
        remaining.Location = new(22, y);
        remaining.ForeColor = Theme.SubText;
        Controls.Add(remaining);
        y += 34;

        // Right-aligned: 584 − 22 − 130 puts Stop/Back up at x 432, and Close sits 10 pixels to
        // its left at 332.
        go.Location = new(584 - 22 - go.Width, y);
        close.Location = new(go.Left - close.Width - 10, y);
        Controls.Add(go);
        Controls.Add(close);

        ClientSize = new(ClientSize.Width, y + go.Height + 18);
        AcceptButton = go;
        CancelButton = close;
        Glossy.Apply(this, true);

        go.Click += (_, _) =>
        {
            // After a good run the main button reads Done and only closes. After a failure it
            // reads Try again and, when no run is going, starts a new one.
            if (finished) { Close(); return; }
            if (main.BackupRunning)
            {
                if (MessageBox.Show(this, "Stop the backup? The last finished backup stays as it is.",
                        "Pelravia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    main.StopBackup();
            }
            else Start();
        };
        close.Click += (_, _) => Close();

        main.BackupProgress += OnProgress;
        main.BackupStage += OnStage;
        main.BackupDone += OnDone;
        // Without this, a later run would keep raising events into a closed window.
        FormClosed += (_, _) =>
        {
            main.BackupProgress -= OnProgress;
            main.BackupStage -= OnStage;
            main.BackupDone -= OnDone;
        };

        // Opened while a run is already going: show that run instead of an empty window.
        Load += (_, _) =>
        {
            if (main.BackupRunning) ShowRunning(main.BackupPercent);
            else stage.Text = "Ready when your iPhone is connected.";
        };
    }

    /// <summary>
    /// Resets the bar, the best percent and the clock before asking MainForm to start. The backup
    /// runs without being awaited here; its progress arrives only through the events.
    /// </summary>
    public void Start()
    {
        finished = false;
        best = 0;
        bar.Value = 0;
        before = TimeSpan.Zero;
        clock.Restart();
        ShowRunning(0);
        main.BackUpNowAsync();
    }

    private void ShowRunning(int percent)
    {
        // Only when the clock isn't running, which means the window opened mid-run. It then starts
        // the clock and counts the time already spent since MainForm's start as the offset. Start
        // restarts the clock first, so a fresh run skips this branch.
        if (!clock.IsRunning) { clock.Start(); before = DateTime.Now - main.BackupStarted; }
        go.Text = "Stop";
        close.Text = "Hide";
        OnProgress(percent);
    }

    private void OnProgress(int p)
    {
        // Equal values pass, so the same percent can still update the time-left text.
        if (p < best) return; // The bar doesn't run backwards.
        best = p;
        bar.Value = Math.Clamp(p, 0, 100);
        // Below 3%, or in the first 5 seconds, the estimate would be noise. At 100% the text is
        // cleared. Example: 25% after 60 s gives 60 × 75 / 25 = 180 s, shown as "About 3 minutes
        // left (25%)". Because p is at least 3 here, the division is never by zero.
        remaining.Text = p < 3 || p >= 100 || Elapsed.TotalSeconds <= 5
            ? (p < 100 ? "Working out the time left…" : "")
            : $"{TimeLeft(TimeSpan.FromSeconds(Elapsed.TotalSeconds * (100 - p) / p))}   ({p}%)";
    }

    /// <summary>
    /// Under 60 s reads "Less than a minute left", under 90 s reads "About 1 minute left", and
    /// longer times are rounded to whole minutes, so 200 s shows "About 3 minutes left".
    /// </summary>
    private static string TimeLeft(TimeSpan t) =>
        t.TotalSeconds < 60 ? "Less than a minute left"
        : t.TotalMinutes < 1.5 ? "About 1 minute left"
        : $"About {Math.Round(t.TotalMinutes)} minutes left";

    private void OnStage(string text) => stage.Text = text;

    private void OnDone(bool ok, string message)
    {
        // Stopping the clock freezes Elapsed, so the "Took" text uses the run's real length.
        clock.Stop();
        stage.Text = message;
        remaining.Text = ok ? $"Took {(Elapsed.TotalSeconds < 60 ? "less than a minute" : $"{Math.Round(Elapsed.TotalMinutes)} min")}" : "";
        // A good run fills the bar even if the last progress event came in under 100. A failed run
        // leaves the bar where it stopped.
        if (ok) bar.Value = 100;
        finished = ok;
        go.Text = ok ? "Done" : "Try again";
        close.Text = "Close";
    }
}
