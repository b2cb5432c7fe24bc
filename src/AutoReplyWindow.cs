/*
 * Edits an AutoReplySettings in place: the controls are filled from it, and only the Save handler
 * writes back to it and then calls saved so the caller can store it. The How long list pairs each
 * label with a function that computes the end time, and those functions run at Save, so For 1 hour
 * counts from saving, not from opening the window. Cancel leaves the settings untouched.
 */
namespace Pelravia;

/// <summary>Auto-reply while you're away: the message, how long, on or off.</summary>
internal sealed class AutoReplyWindow : Form
{
    private readonly CheckBox on = new() { Text = "Turn on auto-reply", AutoSize = true, Font = new Font("Segoe UI Semibold", 10) };
    private readonly TextBox message = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
    private readonly ComboBox howLong = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };

    public AutoReplyWindow(AutoReplySettings settings, Action saved)
    {
        Text = "Auto-reply";
        Icon = AppIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.75f);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;
        ClientSize = new Size(480, 344);

        Controls.Add(new Label { Text = "Everyone who texts you gets this message once while it's on. Never to group chats, short codes or verification texts.",
            Location = new(18, 14), Size = new(444, 40) });
        on.Location = new(18, 58);
        Controls.Add(on);
        Controls.Add(new Label { Text = "Message ({name} puts in their first name):", Location = new(18, 92), AutoSize = true });
        message.SetBounds(18, 114, 444, 86);
        message.BackColor = Theme.InputBack;
        message.ForeColor = Theme.Text;
        Controls.Add(new Label { Text = "How long:", Location = new(18, 216), AutoSize = true });
        howLong.Location = new(96, 212);
        Controls.AddRange([message, howLong]);
        Controls.Add(new Label { Text = "It only works while this PC is on and the iPhone is connected.",
            Location = new(18, 252), AutoSize = true, ForeColor = Theme.SubText });
        var save = new Button { Text = "Save", Width = 90, Height = 30, Location = new(276, 298), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 30, Location = new(372, 298), DialogResult = DialogResult.Cancel };
        Controls.AddRange([save, cancel]);
        CancelButton = cancel;

        // Eight in the morning of the next day, fixed when the window opens.
        var tomorrow = DateTime.Today.AddDays(1).AddHours(8);
        var kept = settings.Until;
        var times = new List<(string Label, Func<DateTime> Until)>();
        // An end time still in force is offered first, and its function returns that same time, so
        // saving without touching the list keeps it.
        if (settings.Active && kept != DateTime.MaxValue)
            times.Add(("Until " + kept.ToString(kept.Date == DateTime.Today ? "h:mm tt" : "ddd h:mm tt"), () => kept));
        times.Add(("For 1 hour", () => DateTime.Now.AddHours(1)));
        times.Add(("For 4 hours", () => DateTime.Now.AddHours(4)));
        times.Add(("Until tomorrow morning (" + tomorrow.ToString("h tt") + ")", () => tomorrow));
        times.Add(("Until I turn it off", () => DateTime.MaxValue));
        foreach (var t in times) howLong.Items.Add(t.Label);
        howLong.SelectedIndex = settings.Active && settings.Until == DateTime.MaxValue ? times.Count - 1 : 0;

        on.Checked = settings.Active;
        message.Text = settings.Message;
        void Switches()
        {
            message.Enabled = howLong.Enabled = on.Checked;
            // Saving is blocked only for a blank message while it is being turned on; turning it
            // off needs no message.
            save.Enabled = !on.Checked || message.Text.Trim().Length > 0;
        }
        on.CheckedChanged += (_, _) => Switches();
        message.TextChanged += (_, _) => Switches();
        Switches();

        save.Click += (_, _) =>
        {
            // Message and end time change only when it is being turned on; turning it off keeps
            // them for next time.
            if (on.Checked)
            {
                // Checks Active, not On, so one whose time ran out also counts as a new time away.
                if (!settings.Active) settings.Replied.Clear();     // a new time away: everyone gets it again
                settings.Message = message.Text.Trim();
                settings.Until = times[howLong.SelectedIndex].Until();
            }
            settings.On = on.Checked;
            // Called after the settings have changed, so the caller stores the new values.
            saved();
        };
        Glossy.Apply(this);
    }
}
