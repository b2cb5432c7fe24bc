namespace Pelravia;

/// <summary>The mic button, which turns the box's Windows voice typing (Win+H) on and off.
/// Dictation can't finish while the window is in the background, so a click waits until the
/// box has the keyboard. Windows gives no way to ask whether dictation is on, so the button
/// can't go back by itself: Escape or the button stops it, a mic logo means it's listening,
/// and after 15 seconds of no typing (dictation not hearing anything) it gives up.</summary>
internal sealed class MicButton : IconButton
{
    private readonly TextBoxBase box;
    private readonly Label? status;
    private readonly Color idle;
    private readonly int logicalSize;
    private readonly System.Windows.Forms.Timer pulse = new() { Interval = 550 };
    private bool listening;
    private bool phase;
    private DateTime last;
    private string statusBefore = "";

    public MicButton(TextBoxBase box, Label? status, Color idle, Color back, int logicalSize = 30)
    {
        this.box = box;
        this.status = status;
        this.idle = idle;
        this.logicalSize = logicalSize;
        Theme.IconButtons(this);
        BackColor = back;
        FlatAppearance.MouseOverBackColor = Theme.Mix(back, Theme.Dark ? Color.White : Color.Black, 0.08);
        FlatAppearance.MouseDownBackColor = Theme.Mix(back, Color.Black, 0.15);
        // The button is this many physical pixels wide: the image's logical size plus
        // padding, times the screen's scaling.
        Size = new Size(LogicalToDeviceUnits(logicalSize + 10), LogicalToDeviceUnits(logicalSize + 10));
        Draw("mic");
        Click += async (_, _) => await ToggleAsync();
        pulse.Tick += (_, _) =>
        {
            if (DateTime.Now - last > TimeSpan.FromSeconds(15))
            {
                // No keys are sent here. Voice typing is turned on and off by the same shortcut,
                // so sending it blind could switch dictation back on.
                Stop(false);
                return;
            }
            phase = !phase;
            Draw(phase ? "miclive2" : "miclive");
        };
        box.TextChanged += (_, _) => last = DateTime.Now;
        // Escape only where the window is ours; CancelButton would eat it everywhere.
        box.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape && listening)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                Stop(true);
            }
        };
        ParentChanged += (_, _) =>
        {
            Form? f = FindForm();
            if (f is not null)
                f.FormClosing += (_, _) => Stop(true);
        };
    }

    private async Task ToggleAsync()
    {
        if (listening)
        {
            Stop(true);
            return;
        }
        string? reason = await Dictation.ProblemAsync();
        if (reason is not null)
        {
            Dictation.ShowProblem(FindForm(), reason);
            return;
        }
        box.Focus();
        // Puts the caret at the end so dictated words are added after the existing text.
        box.SelectionStart = box.TextLength;
        listening = true;
        // Starts the 15-second silence limit now. An older time would make the first tick stop at
        // once.
        last = DateTime.Now;
        Draw("miclive");
        pulse.Start();
        if (status is not null)
        {
            statusBefore = status.Text;
            status.Text = "Listening… click the mic or press Esc to stop";
        }
        // Posted rather than called so the shortcut is sent only after the click finishes and the
        // box has taken focus. Dictation started while the window is still in the background can't
        // finish.
        BeginInvoke(Dictation.ToggleVoiceTyping);
    }

    public void Stop(bool pressKeys)
    {
        // Stop can run more than once (Escape, the button, form closing, the silence limit), so
        // every call after the first does nothing.
        if (!listening)
            return;
        listening = false;
        pulse.Stop();
        Draw("mic");
        // Puts back the old status only if our message is still showing, so newer text isn't
        // overwritten.
        if (status is not null && status.Text == "Listening… click the mic or press Esc to stop")
            status.Text = statusBefore;
        // On form close the box may already be disposed.
        if (pressKeys && !box.IsDisposed)
        {
            box.Focus();
            Dictation.ToggleVoiceTyping();
        }
    }

    // For the self-test: a click starts Windows dictation on an empty box, and the timer
    // is running and Esc knows what to do.
    public Task TestStartAsync() => ToggleAsync();

    private void Draw(string name)
    {
        Image? old = Image;
        // The art is drawn at its logical size; Image needs the physical one.
        Image = Icons.Mic(LogicalToDeviceUnits(logicalSize), listening && name != "mic", name == "miclive2", idle);
        // The old image is disposed only after it is replaced, because the button still shows it
        // until then.
        old?.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            pulse.Dispose();
        base.Dispose(disposing);
    }
}
