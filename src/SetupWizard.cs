/*
 * Runs a first-run setup checklist of six steps. A left sidebar of numbered orbs and a scrolling
 * content area both follow the current step index, and Back and Next move along it. On the steps
 * that need it, ShowStep starts a check against the injected ISetupProbe, and a 3-second timer
 * repeats that check until it passes. A generation counter, checkVersion, makes results from a
 * step the user has already left get thrown away. The Pair step also lists discovered phones and
 * pairs in-app, with a code-comparison box. Finishing writes a marker file that Done reads.
 */
using System.Diagnostics;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>First-run setup: a vertical checklist in a single all-light window, one click per step.</summary>
internal sealed class SetupWizard : Form
{
    /// <summary>True once setup has been marked done.</summary>
    public static bool Done => File.Exists(Marker);

    /// <summary>
    /// Done is true only when this file exists; its contents are never read.
    /// </summary>
    private static readonly string Marker = Path.Combine(AppData.Dir, "setup-done");

    // The checklist. The order here is the order of everything else: step N's checks, its Next, and its orb are all index N.
    private enum Step { Welcome, Bluetooth, Pair, Allow, History, Finish }
    /// <summary>
    /// The array's length sizes the label, orb and ok arrays, so a new entry here also needs a
    /// matching Step member.
    /// </summary>
    private static readonly string[] StepNames = ["Welcome", "Bluetooth", "Pair your iPhone", "Allow messages", "Message history", "Done"];

    // Width of the page content inside the scroll panel.
    private const int ContentWidth = 500;

    private readonly ISetupProbe probe;
    private readonly Label[] stepLabels = new Label[StepNames.Length];
    /// <summary>
    /// Created once and shared by every sidebar label, so ShowStep can switch bold and regular on
    /// each visit without making new fonts.
    /// </summary>
    private readonly Font stepFont = new("Segoe UI", 10.5F), stepBoldFont = new("Segoe UI", 10.5F, FontStyle.Bold);
    private readonly PictureBox[] stepOrbs = new PictureBox[StepNames.Length];
    /// <summary>
    /// Per-step pass flags, written only by CheckAsync; the Welcome and Finish entries are never
    /// set.
    /// </summary>
    private readonly bool[] ok = new bool[StepNames.Length];

    private readonly FlowLayoutPanel content = new()
    {
        Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        AutoScroll = true, Padding = new Padding(28, 22, 20, 10), BackColor = Color.White,
    };
    private readonly Label title = new() { AutoSize = true, Font = new Font("Segoe UI Semibold", 16F), Margin = new Padding(0, 0, 0, 12) };
    private readonly Label body = new() { AutoSize = true, MaximumSize = new Size(ContentWidth, 0), Font = new Font("Segoe UI", 10.5F), Margin = new Padding(0, 0, 0, 14) };
    private readonly Label warning = new()
    {
        AutoSize = true, MaximumSize = new Size(ContentWidth, 0),
        Padding = new Padding(10, 8, 10, 8),
        BackColor = Color.FromArgb(255, 240, 214), ForeColor = Color.FromArgb(120, 60, 0),
        Font = new Font("Segoe UI", 9.75F), Margin = new Padding(0, 0, 0, 14), Visible = false,
    };
    private readonly Label status = new() { AutoSize = true, MaximumSize = new Size(ContentWidth, 0), Font = new Font("Segoe UI Semibold", 10F), Padding = new Padding(0, 4, 0, 4), Margin = new Padding(0, 0, 0, 12), Visible = false };
    private readonly ListBox phones = new() { Width = 460, Height = 110, Font = new Font("Segoe UI", 11F), Visible = false, Margin = new Padding(0, 0, 0, 10), IntegralHeight = false };
    private readonly Panel pinPanel = new() { Width = ContentWidth, Height = 150, Visible = false, BackColor = Color.FromArgb(232, 242, 255), Margin = new Padding(0, 0, 0, 12) };
    private readonly Label pinCode = new() { AutoSize = true, Font = new Font("Segoe UI Semibold", 26F), Location = new Point(14, 30), ForeColor = Color.FromArgb(0, 80, 190) };
    private readonly FlowLayoutPanel actions = new() { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0) };
    private readonly Button back = new() { Text = "Back", Width = 90, Height = 32 };
    private readonly Button next = new() { Text = "Next", Width = 130, Height = 32 };

    private readonly System.Windows.Forms.Timer recheck = new() { Interval = 3000 };
    /// <summary>
    /// Stays -1 until the Shown handler calls ShowStep(0).
    /// </summary>
    private int step = -1;
    /// <summary>
    /// A generation counter bumped on every step change and on close; an async check that sees a
    /// changed value drops its result.
    /// </summary>
    private int checkVersion;
    /// <summary>
    /// Keeps checks from overlapping when the timer fires while one is still awaiting the probe.
    /// </summary>
    private bool checking;
    /// <summary>
    /// Set once a check on the current step has failed, which allows the step to move on by itself
    /// when it later passes.
    /// </summary>
    private bool wasNotOk;
    /// <summary>
    /// While set, the recheck timer skips its checks so they don't interrupt a pairing in progress.
    /// </summary>
    private bool pairing;
    /// <summary>
    /// Completed by the two code buttons; a fresh source is made for each pairing prompt.
    /// </summary>
    private TaskCompletionSource<bool>? pinAnswer;

    public SetupWizard(ISetupProbe probe)
    {
        this.probe = probe;

        Text = "Set up Pelravia";
        Icon = AppIcon.Create();
        // Light theme forced.
        Glossy.Apply(this, dark: false);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(780, 560);
        Font = new Font("Segoe UI", 9.75F);
        BackColor = Theme.Back;
        content.BackColor = Theme.Back;
        title.ForeColor = body.ForeColor = Theme.Text;
        phones.BackColor = Theme.InputBack;
        phones.ForeColor = Theme.Text;

        // Checklist.
        var side = new Glossy.Panel { Sidebar = true, Dock = DockStyle.Left, Width = 220, BackColor = Theme.Chrome, Padding = new Padding(18, 24, 10, 10) };
        var brand = new Label
        {
            Text = "Pelravia",
            Font = new Font("Segoe UI Semibold", 14F),
            AutoSize = true,
            Location = new Point(66, 28),
            ForeColor = Theme.ChromeText,
            BackColor = Color.Transparent,
        };
        var logo = new PictureBox
        {
            Image = AppIcon.Draw(LogicalToDeviceUnits(42)),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(46, 46),
            Location = new Point(16, 20),
            BackColor = Color.Transparent,
        };
        side.Controls.Add(brand);
        side.Controls.Add(logo);
        for (var i = 0; i < StepNames.Length; i++)
        {
            stepOrbs[i] = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(30, 30),
                Location = new Point(18, 92 + i * 40),
                BackColor = Color.Transparent,
            };
            stepLabels[i] = new Label
            {
                AutoSize = true,
                Location = new Point(56, 97 + i * 40),
                Font = new Font("Segoe UI", 10.5F),
                ForeColor = Theme.ChromeTextDim,
                BackColor = Color.Transparent,
            };
            side.Controls.Add(stepOrbs[i]);
            side.Controls.Add(stepLabels[i]);
            var s = i;
            // The whole sidebar row jumps to its step, highlighted under the cursor.
            foreach (Control c in new Control[] { stepOrbs[i], stepLabels[i] })
            {
                c.Cursor = Cursors.Hand;
                // Jumping is not gated on earlier steps passing; clicking the current step does
                // nothing.
                c.Click += (_, _) => { if (s != step) ShowStep(s); };
                c.MouseEnter += (_, _) => { if (s != step) stepLabels[s].ForeColor = Theme.ChromeText; };
                c.MouseLeave += (_, _) => { if (s != step) stepLabels[s].ForeColor = Theme.ChromeTextDim; };
            }
        }

        // Navigation.
        var bottom = new Glossy.Panel
        {
            Dock = DockStyle.Bottom,
            Height = 60,
            BackColor = Theme.Chrome,
            Padding = new Padding(0, 13, 18, 13),
        };
        bottom.Controls.Add(back);
        bottom.Controls.Add(next);
        bottom.Resize += (_, _) => LayoutNav(bottom);
        // The bottom bar may not resize before the first show, so Load also places the buttons.
        Load += (_, _) => LayoutNav(bottom);
        Theme.LightButtons(back, next);
        // On Welcome this would be -1, which ShowStep ignores; Back is disabled there anyway.
        back.Click += (_, _) => ShowStep(step - 1);
        next.Click += (_, _) =>
        {
            // Only the Finish step writes the marker and returns OK, so closing the window any
            // other way leaves Done false.
            if (step == (int)Step.Finish)
            {
                MarkDone();
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            ShowStep(step + 1);
        };
        // Pressing Enter anywhere in the form acts as Next.
        AcceptButton = next;

        // The pairing box (inside the page flow).
        pinPanel.Controls.Add(new Label { Text = "Code shown on this PC:", AutoSize = true, Location = new Point(14, 10) });
        pinPanel.Controls.Add(pinCode);
        var pinMatch = new Button { Text = "Codes match", Width = 120, Height = 30, Location = new Point(14, 108) };
        var pinNone = new Button { Text = "They don't match", Width = 140, Height = 30, Location = new Point(144, 108) };
        pinPanel.Controls.Add(new Label { Text = "Does the iPhone show the same code? Tap Pair on the iPhone, then click Codes match.", AutoSize = true, MaximumSize = new Size(472, 0), Location = new Point(14, 76) });
        pinPanel.Controls.Add(pinMatch);
        pinPanel.Controls.Add(pinNone);
        // TrySetResult ignores any click after the first answer, and the ?. makes clicks before a
        // prompt do nothing.
        pinMatch.Click += (_, _) => pinAnswer?.TrySetResult(true);
        pinNone.Click += (_, _) => pinAnswer?.TrySetResult(false);
        phones.DoubleClick += async (_, _) => await PairSelectedAsync();

        // The order here is the top-to-bottom order of the page; hidden controls take no space in
        // the flow.
        content.Controls.AddRange(new Control[] { title, body, warning, status, phones, pinPanel, actions });
        Controls.Add(content);
        Controls.Add(new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Theme.Edge });
        Controls.Add(side);
        Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Edge });
        Controls.Add(bottom);

        // Stopped outside the four checking steps, so step is a valid index here.
        recheck.Tick += async (_, _) => { if (!ok[step] && !pairing) await CheckAsync(); };
        // Bumping the version stops in-flight checks and a pending auto-advance from touching the
        // closed form. Answering false releases a pairing that is still waiting on the code
        // prompt.
        FormClosed += (_, _) => { checkVersion++; recheck.Stop(); probe.StopDiscovery(); pinAnswer?.TrySetResult(false); };
        Shown += (_, _) => ShowStep(0);
    }

    private static void MarkDone()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Marker)!);
            File.WriteAllText(Marker, DateTime.Now.ToString("o"));
        }
        catch (Exception) { }
    }

    // --- Steps ---

    private void ShowStep(int i)
    {
        // Out-of-range indexes are ignored, which covers Back on the first step and Next past the
        // last.
        if (i < 0 || i >= StepNames.Length) return;
        probe.StopDiscovery();
        step = i;
        // Invalidates any check still running for the previous step, including a delayed
        // auto-advance.
        checkVersion++;
        wasNotOk = false;

        content.SuspendLayout();
        status.Visible = warning.Visible = false;
        pinPanel.Visible = phones.Visible = false;
        // Clearing the picker and actions on every visit means each step rebuilds its own buttons
        // below.
        phones.Items.Clear();
        actions.Controls.Clear();

        switch (i)
        {
            case (int)Step.Welcome:
                title.Text = "Your iPhone's texts on this PC";
                body.Text =
                    "Pelravia shows your iPhone's text messages on this PC and lets you reply from your own number.\n\n" +
                    "It uses two connections:\n" +
                    "•  Bluetooth, for new texts and your replies. The iPhone can stay in your pocket, within about 10 m (30 ft).\n" +
                    "•  A backup over the USB cable, for your message history and photos (optional).\n\n" +
                    "Everything stays on this PC. Nothing is uploaded anywhere.\n\n" +
                    "Setup takes about 5 minutes. Have your iPhone unlocked and nearby.";
                break;

            case (int)Step.Bluetooth:
                title.Text = "Bluetooth on this PC";
                body.Text = "Pelravia talks to your iPhone over Bluetooth, the same way a car stereo does.";
                AddAction("Open Bluetooth settings", () => Shell("ms-settings:bluetooth"));
                // Opens a modal check window owned by the wizard and disposes it after it closes.
                AddAction("Run a full Bluetooth check", () => { using var window = new BluetoothCheckWindow(() => null); window.ShowDialog(this); });
                break;

            case (int)Step.Pair:
                title.Text = "Pair your iPhone";
                body.Text =
                    "1.  On your iPhone, open Settings > Bluetooth and stay on that screen.\n" +
                    "2.  Click Find my iPhone below and pick your iPhone.\n" +
                    "3.  Check that both screens show the same code, tap Pair on the iPhone, then click Codes match here.";
                AddAction("Find my iPhone", StartSearch);
                AddAction("Use Windows Bluetooth settings instead", () => Shell("ms-settings:bluetooth"));
                break;

            case (int)Step.Allow:
                title.Text = "Allow messages on the iPhone";
                body.Text =
                    "The iPhone only shares texts with a PC you allow. On your iPhone:\n\n" +
                    "1.  Open Settings > Bluetooth.\n" +
                    $"2.  Tap the ⓘ next to {Environment.MachineName}.\n" +
                    "3.  Turn on Show Notifications (and Sync Contacts if you see it).\n" +
                    "4.  If a popup asks to allow notifications, tap Allow.\n\n" +
                    "This page notices by itself when it's done.";
                break;

            case (int)Step.History:
                title.Text = "Message history (optional)";
                body.Text =
                    "Bluetooth only brings new texts. For your older messages and photos, Pelravia reads the backup Apple's own app makes when the iPhone is plugged into this PC with a cable.";
                break;

            case (int)Step.Finish:
                title.Text = "You're all set";
                // Built from the pass flags as they stand when Finish is shown; going back and
                // returning rebuilds it.
                body.Text = Summary();
                break;
        }

        // The checklist on the left.
        for (var s = 0; s < StepNames.Length; s++)
        {
            // Earlier steps get a green tick only if they passed; Welcome counts as passed once
            // left. For example, on Allow (i = 3) with Bluetooth passed and Pair not passed, orbs
            // 1 and 2 show ticks, orb 3 shows "3" in grey and orb 4 is blue.
            var done = s < i && (ok[s] || s == (int)Step.Welcome);
            stepLabels[s].Text = StepNames[s];
            var orb = stepOrbs[s].Image;
            stepOrbs[s].Image = Glossy.StepOrb(
                done ? "✓" : (s + 1).ToString(),
                done ? Color.FromArgb(52, 199, 89) : s == i ? Color.FromArgb(0, 122, 255) : Color.FromArgb(150, 150, 158),
                LogicalToDeviceUnits(26));
            // The old image is disposed only after the new one is assigned, so the PictureBox
            // never holds a disposed image.
            orb?.Dispose();
            stepLabels[s].Font = s == i ? stepBoldFont : stepFont;
            stepLabels[s].ForeColor = s == i ? Theme.ChromeText : Theme.ChromeTextDim;
        }
        content.ResumeLayout();

        // Back is disabled on Finish as well as on Welcome.
        back.Enabled = i > 0 && i < (int)Step.Finish;
        UpdateNext();
        // These steps check at once and then every 3 seconds; Welcome and Finish have nothing to
        // check.
        if (i is (int)Step.Bluetooth or (int)Step.Pair or (int)Step.Allow or (int)Step.History)
        {
            _ = CheckAsync();
            recheck.Start();
        }
        else recheck.Stop();
    }

    private string Summary()
    {
        // Only the Allow and History results appear in the summary.
        string Line(int s, string good, string bad) => (ok[s] ? "✓  " : "–  ") + (ok[s] ? good : bad);
        return
            Line((int)Step.Allow, "New texts and replies work over Bluetooth.", "Bluetooth messaging isn't connected yet. Open Setup again from the main window any time.") + "\n\n" +
            Line((int)Step.History, "Your message history comes from the iPhone backup.", "No message history yet. Back up the iPhone with Apple Devices later, then reopen Pelravia.") + "\n\n" +
            "Pelravia keeps running in the notification area (near the clock) so new texts reach you even when the window is closed.";
    }

    private void UpdateNext()
    {
        // History can be passed over unchecked: its Next reads "Skip for now" until a backup is
        // found.
        next.Text = step == (int)Step.Finish ? "Open Pelravia" : step == (int)Step.History && !ok[(int)Step.History] ? "Skip for now" : "Next";
        // Next is always enabled from History onward; Bluetooth, Pair and Allow need their own
        // check to pass first.
        next.Enabled = step == (int)Step.Welcome || step >= (int)Step.History || ok[step];
    }

    /// <summary>A secondary button in the app's glossy style.</summary>
    private void AddAction(string text, Action click)
    {
        // AutoSize widens the button to fit its text; only the height is fixed.
        var button = new Button { Text = text, AutoSize = true, Height = 32, Padding = new Padding(8, 0, 8, 0), Margin = new Padding(0, 0, 10, 8) };
        button.Click += (_, _) => click();
        Glossy.Style(button, dark: false);
        actions.Controls.Add(button);
    }

    /// <summary>Lays out the navigation bar when it becomes visible or is resized; content needs no layout, it flows.</summary>
    private void LayoutNav(Control bottom)
    {
        // Right-aligns Next with an 18-unit gap and centres it vertically. At 100% scaling in the
        // 60-high bar, its top is (60 - 32) / 2 = 14.
        next.Location = new Point(bottom.ClientSize.Width - next.Width - LogicalToDeviceUnits(18), (bottom.ClientSize.Height - next.Height) / 2);
        back.Location = new Point(next.Left - back.Width - LogicalToDeviceUnits(10), next.Top);
    }

    private void SetStatus(CheckResult r)
    {
        status.Visible = true;
        // The glyph prefix shows the state; every state not listed explicitly, including Problem,
        // gets "!".
        status.Text = (r.State switch { CheckState.Ok => "✓  ", CheckState.Working => "…  ", CheckState.Action => "●  ", _ => "!  " }) + r.Message;
        status.ForeColor = r.State switch
        {
            CheckState.Ok => Theme.Dark ? Color.FromArgb(100, 210, 120) : Color.FromArgb(16, 124, 16),
            CheckState.Problem => Theme.Dark ? Color.FromArgb(255, 110, 95) : Color.FromArgb(196, 43, 28),
            CheckState.Action => Theme.Dark ? Color.FromArgb(255, 180, 70) : Color.FromArgb(160, 90, 0),
            _ => Theme.Dark ? Color.FromArgb(200, 200, 206) : Color.FromArgb(70, 70, 75),
        };
    }

    /// <summary>Runs the current step's check and moves to the next step when this step now passes.</summary>
    private async Task CheckAsync()
    {
        if (checking) return;
        checking = true;
        var version = checkVersion;
        var current = step;
        try
        {
            // "Checking…" appears only while the status line is hidden, so timer rechecks don't
            // overwrite a message already showing.
            if (!status.Visible) SetStatus(new CheckResult(CheckState.Working, "Checking…"));
            CheckResult result;
            switch (current)
            {
                case (int)Step.Bluetooth: result = await probe.BluetoothAsync(); break;
                case (int)Step.Pair: result = (await probe.PairedAsync()).Check; break;
                case (int)Step.Allow: result = await probe.MessagesAsync(); break;
                case (int)Step.History: result = await CheckHistoryAsync(); break;
                // Welcome and Finish have no check; finally still clears the checking flag.
                default: return;
            }
            // The step changed or the form closed during the await, so this result belongs to a
            // page no longer shown.
            if (version != checkVersion || IsDisposed) return;
            ok[current] = result.State == CheckState.Ok;
            // Don't overwrite a picker the user is actively reading with a paired-phone note; the pair button re-checks afterwards.
            if (current == (int)Step.Pair && phones.Visible && !ok[current]) return;
            SetStatus(result);
            UpdateNext();
            // Remembering the failure is what allows the auto-advance below once a later check
            // passes.
            if (!ok[current]) { wasNotOk = true; return; }

            recheck.Stop();
            probe.StopDiscovery();
            phones.Visible = false;
            // History is left out, so it never advances by itself. A step that passes on its very
            // first check also stays put and waits for Next.
            if (wasNotOk && current is >= (int)Step.Bluetooth and <= (int)Step.Allow)
            {
                // Just succeeded after being stuck: show the green tick, then move on by itself.
                checking = false;
                await Task.Delay(1200);
                if (version == checkVersion) ShowStep(current + 1);
            }
        }
        catch (Exception e) { if (version == checkVersion) SetStatus(new CheckResult(CheckState.Problem, e.Message)); }
        finally { checking = false; }
    }

    /// <summary>Uses the backup that's already there; the buttons are how to make a fresh backup appear.</summary>
    private async Task<CheckResult> CheckHistoryAsync()
    {
        // Captured separately because this method also changes the page, and it must not do so for
        // a step the user has left.
        var version = checkVersion;
        var backup = await probe.BackupAsync();
        if (version != checkVersion) return new CheckResult(CheckState.Working, ""); // left the step meanwhile: CheckAsync drops it
        var devicesInstalled = probe.AppleDevicesInstalled;

        // Rebuilt on every check, so the button switches from install to open once the app appears
        // between timer ticks.
        actions.Controls.Clear();
        warning.Visible = false;
        if (devicesInstalled)
            AddAction("Open Apple Devices", () => probe.OpenAppleDevicesAsync());
        else
            AddAction("Get Apple Devices (free, Microsoft Store)", () => Shell("ms-windows-store://pdp/?ProductId=9NP83LWLPZ9K"));

        // An in-progress backup is reported first, even if an older complete one exists, and keeps
        // the step rechecking.
        if (backup.InProgress)
            return new CheckResult(CheckState.Working, "A backup is being written right now. Leave the iPhone plugged in until Apple Devices says it's done.");
        if (backup.Path != null && !backup.Encrypted)
            return new CheckResult(CheckState.Ok, $"Found the iPhone backup from {backup.Time:MMM d, h:mm tt}. To bring history up to date later, plug the iPhone in and click Back Up Now in Apple Devices; Pelravia picks up the new backup by itself.");
        // Both encrypted and unencrypted backups count as passing; only the message differs.
        if (backup.Path != null)
            return new CheckResult(CheckState.Ok, $"Found the iPhone backup from {backup.Time:MMM d, h:mm tt}. It's encrypted, so Pelravia will ask for its password once.");

        warning.Visible = true; warning.Text = "Never click Restore iPhone in Apple Devices, and never choose Erase or Reset on the iPhone. Those wipe your phone. Pelravia only needs Back Up Now.";
        // Shifts the numbering when an install step is added. When the app isn't installed the
        // steps run 1 to 4, otherwise 1 to 3.
        var installAdd = devicesInstalled ? 0 : 1;
        body.Text =
            "Bluetooth only brings new texts. For your older messages and photos, Pelravia reads the backup Apple's own app makes when the iPhone is plugged into this PC with a cable.\n\n" +
            (devicesInstalled ? "" : "1.  Install Apple Devices (button below).\n") +
            $"{installAdd + 1}.  Plug the iPhone into this PC with its cable. On the iPhone, tap Trust and enter your passcode.\n" +
            $"{installAdd + 2}.  In Apple Devices, pick your iPhone, choose \"Back up all of the data on your iPhone to this PC\", and click Back Up Now. Encrypted or not, both work (encrypted asks for its password once).\n" +
            $"{installAdd + 3}.  Wait until it finishes (it can take 30 minutes or more). This page notices by itself.";
        return new CheckResult(CheckState.Action, "No iPhone backup on this PC yet.");
    }

    // --- Picker + pairing ---

    private void StartSearch()
    {
        // Also used by "Search again", so it resets the list and the pairing box before discovery
        // restarts.
        phones.Items.Clear();
        phones.Visible = true;
        pinPanel.Visible = false;
        SetStatus(new CheckResult(CheckState.Working, "Looking for iPhones… keep the iPhone's Settings > Bluetooth screen open. Double-click yours when it shows up."));

        // Pairing happens in the app (with the code showing right here), so the picker offers it instead of the Windows dialog.
        actions.Controls.Clear();
        AddAction("Pair with selected", () => _ = PairSelectedAsync());
        AddAction("Search again", StartSearch);
        AddAction("Use Windows Bluetooth settings instead", () => Shell("ms-settings:bluetooth"));

        // Discovery reports may arrive off the UI thread, so each one is posted with BeginInvoke.
        // Duplicates are skipped by Id, and the first phone found is preselected.
        probe.StartDiscovery(c => BeginInvoke(() =>
        {
            if (phones.Items.Cast<PhoneCandidate>().Any(p => p.Id == c.Id)) return;
            phones.Items.Add(c);
            if (phones.SelectedIndex < 0) phones.SelectedIndex = 0;
        }));
    }

    private async Task PairSelectedAsync()
    {
        // Ignores a second trigger (button and double-click) while one pairing runs, and does
        // nothing with no selection.
        if (pairing || phones.SelectedItem is not PhoneCandidate phone) return;
        pairing = true;
        probe.StopDiscovery();
        SetStatus(new CheckResult(CheckState.Working, "Pairing with " + phone.Name + "…"));
        try
        {
            // The probe asks for code confirmation through this callback. Invoke runs AskPin on
            // the UI thread, and the returned task completes when a code button is clicked or the
            // form closes.
            var error = await probe.PairAsync(phone, pin => (Task<bool>)Invoke(() => AskPin(pin)));
            pinPanel.Visible = false;
            // A non-null string means pairing failed; the picker stays visible so the user can
            // retry.
            if (error != null) { SetStatus(new CheckResult(CheckState.Problem, error)); return; }
            phones.Visible = false;
            // Marking the step as failed lets the following check auto-advance when it passes.
            wasNotOk = true;
            await CheckAsync();                // usually already green (same session); otherwise shows the next thing to do
        }
        catch (Exception e) { pinPanel.Visible = false; SetStatus(new CheckResult(CheckState.Problem, "Pairing didn't work: " + e.Message)); }
        finally { pairing = false; }
    }

    private Task<bool> AskPin(string pin)
    {
        pinCode.Text = pin;
        pinPanel.Visible = true;
        SetStatus(new CheckResult(CheckState.Action, "Compare the codes, tap Pair on the iPhone, then click Codes match."));
        // Each prompt gets a new source, so answers from an earlier prompt can't complete this
        // one.
        pinAnswer = new TaskCompletionSource<bool>();
        return pinAnswer.Task;
    }

    private static void Shell(string uri)
    {
        // UseShellExecute hands the URI to whatever handler Windows has registered for it;
        // failures are ignored.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
