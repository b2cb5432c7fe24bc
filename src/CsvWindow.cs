/*
 * Lets the person pick a span of days, limited to the first and last message day across all
 * conversations. A live count of the messages in the span updates on every change, and saving is
 * possible only while that count is above zero. The caller reads From and To after an OK result.
 */
using Pelravia.Shared;

namespace Pelravia;

/// <summary>Which days of all the messages, across every conversation, go into the spreadsheet.</summary>
internal sealed class CsvWindow : Form
{
    private readonly DateTimePicker from = new() { Format = DateTimePickerFormat.Short, Width = 130 };
    private readonly DateTimePicker to = new() { Format = DateTimePickerFormat.Short, Width = 130 };

    public DateTime From => from.Value.Date;
    /// <summary>
    /// The last tick of the chosen day, so the whole day is included. Picking 5 March gives 5 March
    /// 23:59:59.9999999.
    /// </summary>
    public DateTime To => to.Value.Date.AddDays(1).AddTicks(-1);

    public CsvWindow(List<Conversation> conversations)
    {
        Text = "Save all messages as CSV";
        Icon = AppIcon.Create();
        Glossy.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.75f);
        ClientSize = new Size(480, 214);

        var times = conversations.SelectMany(c => c.Messages).Select(m => m.Time).ToList();
        // With no messages at all, both ends fall on today.
        var first = times.Count > 0 ? times.Min().Date : DateTime.Today;
        var last = times.Count > 0 ? times.Max().Date : DateTime.Today;
        // The limits are set before the values, so each value is accepted within its range.
        to.MinDate = from.MinDate = first;
        to.MaxDate = from.MaxDate = last;
        from.Value = first;
        to.Value = last;

        Controls.Add(new Label { Text = "All messages", Font = new Font("Segoe UI Semibold", 12), Location = new Point(18, 14), AutoSize = true });
        Controls.Add(new Label
        {
            Text = $"{times.Count:N0} messages in {conversations.Count:N0} conversations. One row per message: date, time, conversation, who, the text.",
            Location = new Point(18, 44), Size = new Size(450, 40),
        });
        Controls.Add(new Label { Text = "From", Location = new Point(18, 96), AutoSize = true });
        from.Location = new Point(62, 92);
        Controls.Add(new Label { Text = "to", Location = new Point(204, 96), AutoSize = true });
        to.Location = new Point(228, 92);
        var count = new Label { Location = new Point(18, 128), Size = new Size(450, 20), ForeColor = Color.DimGray };
        var save = new Button { Text = "Save as CSV…", Width = 130, Height = 30, Location = new Point(232, 166), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 30, Location = new Point(372, 166), DialogResult = DialogResult.Cancel };
        Controls.AddRange([from, to, count, save, cancel]);
        AcceptButton = save;
        CancelButton = cancel;

        void Count()
        {
            // A From after To matches nothing, which shows the empty text and disables Save.
            var n = times.Count(t => t >= From && t <= To);
            count.Text = n == 0 ? "No messages in this span." : $"{n:N0} messages in this span.";
            save.Enabled = n > 0;
        }
        from.ValueChanged += (_, _) => Count();
        to.ValueChanged += (_, _) => Count();
        // Runs once at the start, so the label and the button match the initial span.
        Count();
    }
}
