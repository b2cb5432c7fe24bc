using System.Windows.Forms;
namespace Pelravia;

/// <summary>One message you asked to send later — held on THIS Windows account.</summary>
internal sealed class ScheduledText
{
    /// <summary>
    /// These strings are saved in the JSON, and the list compares Status against them, so renaming
    /// one changes how saved items read back.
    /// </summary>
    public const string Waiting = "Waiting";
    public const string Missed = "Missed";
    public const string Failed = "Failed";

    /// <summary>
    /// The Id is how an item is found again after a reload. "N" gives 32 hex digits with no dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Normalized recipient key — one number or comma-joined group keys.</summary>
    public string Key { get; set; } = "";
    /// <summary>The number, for direct chats (or all of a group's, comma-joined).</summary>
    public string Address { get; set; } = "";
    /// <summary>Heading + wire title at send time: "Name" for a person, the group title.</summary>
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime When { get; set; }
    public string Status { get; set; } = Waiting;
    /// <summary>Last failure from a scheduled send, shown on that row in the list.</summary>
    public string? Problem { get; set; }
}

/// <summary>The queue on disk — this Windows account's, like every other pane.</summary>
internal static class ScheduleStore
{
    private const string File = "scheduled.json";
    /// <summary>Sent late — shortly after a reconnect or a restart. Older than this, it's shown as missed.</summary>
    public static readonly TimeSpan MaxLate = TimeSpan.FromHours(1);

    public static List<ScheduledText> Load()
    {
        return AppData.Read<List<ScheduledText>>(File);
    }

    /// <summary>Ordered by time before writing.</summary>
    public static void Save(List<ScheduledText> all) => AppData.Write(File, all.OrderBy(s => s.When).ToList());
}

/// <summary>Pick when a message should send.</summary>
internal sealed class ScheduleDialog : Form
{
    private readonly DateTimePicker date, time;
    private readonly Label check;
    private readonly TextBox message;

    /// <summary>
    /// The date comes from one picker and the hour and minute from the other, and seconds are
    /// dropped. A 2:05 PM time on the chosen day gives that day at 2:05 PM.
    /// </summary>
    public DateTime When => date.Value.Date + new TimeSpan(time.Value.Hour, time.Value.Minute, 0);
    public string Message => message.Text.Trim();

    public ScheduleDialog(string to, string text, DateTime? current = null)
    {
        Text = "Schedule text";
        Icon = AppIcon.Create();
        Glossy.Apply(this, true);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.75f);
        ClientSize = new Size(440, 346);

        Controls.Add(new Label { Text = "To: " + to, Font = new Font("Segoe UI Semibold", 10.5f), Location = new Point(18, 14), Size = new Size(404, 22), AutoEllipsis = true, UseMnemonic = false });
        message = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Text = text };
        message.SetBounds(18, 42, 404, 80);
        Controls.Add(message);

        // The next full hour by default.
        var when = current ?? DateTime.Today.AddHours(DateTime.Now.Hour + 1);
        date = new DateTimePicker { Format = DateTimePickerFormat.Short, MinDate = DateTime.Today, Width = 230 };
        // Value may not be below MinDate, so a date in the past is clamped to today.
        date.Value = when.Date < DateTime.Today ? DateTime.Today : when.Date;
        time = new DateTimePicker { Format = DateTimePickerFormat.Time, CustomFormat = "h:mm tt", ShowUpDown = true, Width = 110 };
        // Only the hour and minute of this picker are read, so it is anchored to today.
        time.Value = DateTime.Today + when.TimeOfDay;
        Controls.Add(new Label { Text = "Send on", Location = new Point(18, 152), AutoSize = true });
        date.Location = new Point(90, 148);
        Controls.Add(new Label { Text = "at", Location = new Point(18, 188), AutoSize = true });
        time.Location = new Point(90, 184);
        Controls.AddRange(new Control[] { date, time });

        // Quick picks.
        int x = 18;
        foreach (var (name, pick) in new (string, Func<DateTime>)[]
                 {
                     ("In 1 hour", () => DateTime.Now.AddHours(1)),
                     ("Tonight 8 PM", () => DateTime.Today.AddHours(20) > DateTime.Now ? DateTime.Today.AddHours(20) : DateTime.Today.AddDays(1).AddHours(20)),
                     ("Tomorrow 9 AM", () => DateTime.Today.AddDays(1).AddHours(9))
                 })
        {
            var link = new LinkLabel { Text = name, AutoSize = true, Location = new Point(x, 224) };
            link.LinkClicked += (_, _) => { var d = pick(); date.Value = d.Date; time.Value = DateTime.Today + new TimeSpan(d.Hour, d.Minute, 0); };
            Controls.Add(link);
            // Measured with the form's font, not a guessed width.
            x += TextRenderer.MeasureText(name, Font).Width + 20;
        }

        check = new Label { AutoSize = false, ForeColor = Color.DimGray };
        check.SetBounds(18, 252, 404, 38);
        Controls.Add(check);
        // When clicked, this closes the dialog with OK. Recheck disables it while the message is
        // empty or the time isn't in the future.
        var ok = new Button { Text = current == null ? "Schedule" : "Save", Width = 100, Height = 30, Location = new Point(222, 302), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Width = 100, Height = 30, Location = new Point(328, 302), DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { ok, cancel });
        CancelButton = cancel;

        void Recheck()
        {
            var w = When;
            ok.Enabled = w > DateTime.Now && Message.Length > 0;
            check.Text = Message.Length == 0 ? "The message is empty."
                : w <= DateTime.Now ? "Pick a time in the future."
                : $"Sends {(w.Date == DateTime.Today ? "today" : w.Date == DateTime.Today.AddDays(1) ? "tomorrow" : w.ToString("dddd, MMM d"))} at {w:h:mm tt}. Leave this PC on with Pelravia running.";
        }
        date.ValueChanged += (_, _) => Recheck();
        time.ValueChanged += (_, _) => Recheck();
        message.TextChanged += (_, _) => Recheck();
        // Runs once so the button state and hint match the initial values.
        Recheck();
    }
}
