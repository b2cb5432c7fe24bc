/*
 * Edits quiet-hours settings in a fixed-layout dialog and exposes them as a new QuietHours in
 * Result, leaving the object passed in unchanged. The constructor places the controls and loads
 * them from the current settings. Only after loading does it subscribe every check box, radio
 * button and time picker to Recheck, so loading fires nothing until the single explicit call at
 * the end. Recheck copies the controls into Result through Read, greys out the settings when quiet
 * hours are off, and rewrites the summary line. Save and Cancel close the dialog through their
 * DialogResult.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Pelravia;

/// <summary>Set the times and the days, and say what "quiet" means.</summary>
internal sealed class QuietHoursDialog : Form
{
    private readonly CheckBox enabled = new() { Text = "Turn on quiet hours", AutoSize = true, Font = new Font("Segoe UI Semibold", 10) };
    private readonly DateTimePicker from = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "h:mm tt", ShowUpDown = true, Width = 110 };
    private readonly DateTimePicker to = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "h:mm tt", ShowUpDown = true, Width = 110 };
    /// <summary>
    /// This array is indexed by the DayOfWeek value, so Sunday sits in slot 0 even though the boxes
    /// are laid out Monday first. Read walks the array in that order, so Result.Days comes out
    /// Sunday first.
    /// </summary>
    private readonly CheckBox[] days = new CheckBox[7];
    private readonly RadioButton muteBoth = new() { Text = "No sound and no pop-up", AutoSize = true };
    private readonly RadioButton muteSound = new() { Text = "No sound, but still show the pop-up", AutoSize = true };
    private readonly CheckBox pinned = new() { Text = "Pinned conversations still come through (sound and pop-up)", AutoSize = true };
    private readonly Label summary = new() { AutoSize = false, ForeColor = Color.DimGray };

    /// <summary>The values as currently set in the dialog; the caller keeps them when Save was pressed.</summary>
    public QuietHours Result { get; } = new();

    public QuietHoursDialog(QuietHours current)
    {
        Text = "Quiet hours";
        Icon = AppIcon.Create(); Glossy.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.75f);
        ClientSize = new(470, 360);
        Controls.Add(new Label { Text = "New texts still arrive and show as unread, they just don't interrupt you.", Location = new(18, 14), Size = new(440, 20) });
        enabled.Location = new(18, 42);
        Controls.Add(enabled);
        Controls.Add(new Label { Text = "From", Location = new(36, 80), AutoSize = true });
        from.Location = new(80, 76);
        Controls.Add(new Label { Text = "to", Location = new(200, 80), AutoSize = true });
        to.Location = new(224, 76);
        Controls.AddRange([from, to]);
        int x = 36;
        foreach (var d in (DayOfWeek[])[DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
            DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday])
        {
            var cb = new CheckBox { Text = d.ToString()[..3], AutoSize = true, Location = new(x, 116), Tag = d };
            days[(int)d] = cb; Controls.Add(cb); x += 60;
        }
        var everyday = new LinkLabel { Text = "Every day", AutoSize = true, Location = new(36, 146) };
        var weeknights = new LinkLabel { Text = "Weeknights", AutoSize = true, Location = new(116, 146) };
        everyday.LinkClicked += (_, _) => SetDays(_ => true);
        // Weeknights are the nights starting Sunday through Thursday. This matches how QuietHours
        // counts an overnight range by the day it began, and how Describe names that set.
        weeknights.LinkClicked += (_, _) => SetDays(d => d is not (DayOfWeek.Friday or DayOfWeek.Saturday));
        Controls.AddRange([everyday, weeknights]);
        Controls.Add(new Label { Text = "During quiet hours:", Location = new(36, 182), AutoSize = true });
        muteBoth.Location = new(48, 204);
        muteSound.Location = new(48, 228);
        pinned.Location = new(36, 260);
        summary.SetBounds(36, 290, 420, 22);
        Controls.AddRange([muteBoth, muteSound, pinned, summary]);
        var save = new Button { Text = "Save", Width = 90, Height = 30, Location = new(270, 318), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 30, Location = new(366, 318), DialogResult = DialogResult.Cancel };
        Controls.AddRange([save, cancel]);
        AcceptButton = save; CancelButton = cancel;
        enabled.Checked = current.Enabled;
        // Only the time of day of these values is used; Read keeps hours and minutes and drops
        // seconds.
        from.Value = DateTime.Today + current.Start; to.Value = DateTime.Today + current.End;
        foreach (var cb in days) cb.Checked = current.Days.Contains((DayOfWeek)cb.Tag!);
        muteBoth.Checked = current.MutePopups; muteSound.Checked = !current.MutePopups;
        pinned.Checked = current.PinnedComeThrough;
        // Subscribing after the values are loaded keeps the loading above from running Recheck
        // once per control. The day links need no handler, because SetDays changes the day boxes
        // and each changed box fires Recheck.
        foreach (Control c in Controls)
            switch (c)
            {
                case CheckBox cb: cb.CheckedChanged += (_, _) => Recheck(); break;
                case RadioButton r: r.CheckedChanged += (_, _) => Recheck(); break;
                case DateTimePicker p: p.ValueChanged += (_, _) => Recheck(); break;
            }
        Recheck();
    }

    private void Read()
    {
        Result.Enabled = enabled.Checked;
        Result.Start = new TimeSpan(from.Value.Hour, from.Value.Minute, 0);
        Result.End = new TimeSpan(to.Value.Hour, to.Value.Minute, 0);
        Result.Days = [.. days.Where(cb => cb.Checked).Select(cb => (DayOfWeek)cb.Tag!)];
        Result.MutePopups = muteBoth.Checked;
        Result.PinnedComeThrough = pinned.Checked;
    }

    private void SetDays(Func<DayOfWeek, bool> on) { foreach (var cb in days) cb.Checked = on((DayOfWeek)cb.Tag!); }

    private void Recheck()
    {
        Read();
        // Position decides which controls follow the on/off box: everything between y 60 and 300
        // except that box. This covers the times, days, day links, mute choices, pinned option and
        // summary, so moving a control out of that band changes whether it gets disabled.
        foreach (Control c in Controls)
            if (c != enabled && c is not Button && c.Location.Y > 60 && c.Location.Y < 300)
                c.Enabled = enabled.Checked;
        // Missing days and equal times are reported in place of the description. For a 10 p.m. to
        // 7 a.m. every-day setting, the line reads roughly "Quiet 10:00 PM to 7:00 AM, every day",
        // and a note is added when the range covers the current moment.
        summary.Text = Result.Enabled
            ? (Result.Days.Count == 0 ? "Pick at least one day."
               : Result.Start == Result.End ? "Pick different start and end times."
               : "Quiet " + Result.Describe() + (Result.IsActive(DateTime.Now) ? "  (on right now)" : ""))
            : "Quiet hours are off.";
    }
}
