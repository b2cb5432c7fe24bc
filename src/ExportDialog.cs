/*
 * A modal dialog that asks for a date range within one conversation and reports which way out the
 * user chose. The caller reads From and To after it closes, plus Print or Csv. Every output button
 * closes with OK, so the flags are what tell them apart, and Save as PDF leaves both false.
 */
using Pelravia.Shared;

namespace Pelravia;

sealed class ExportDialog : Form
{
    readonly DateTimePicker from = new() { Format = DateTimePickerFormat.Short, Width = 130 }, to = new() { Format = DateTimePickerFormat.Short, Width = 130 };
    public DateTime From => from.Value.Date;
    /// <summary>
    /// Runs to the last tick of the picked day, so picking the same day in both boxes covers that
    /// whole day, from midnight to 23:59:59.9999999.
    /// </summary>
    public DateTime To => to.Value.Date.AddDays(1).AddTicks(-1);
    public bool Print { get; private set; }
    public bool Csv { get; private set; }

    public ExportDialog(Conversation c, bool csvOnly = false)
    {
        Text = csvOnly ? "Save as CSV" : "Print conversation"; Icon = AppIcon.Create(); Glossy.Apply(this); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(480, 190); Font = new Font("Segoe UI", 9.75f);
        // The first and last entries of Messages bound the pickers; with no messages both bounds
        // are today.
        var first = c.Messages.Count > 0 ? c.Messages[0].Time.Date : DateTime.Today;
        var last = c.Messages.Count > 0 ? c.Messages[^1].Time.Date : DateTime.Today;
        // The limits go in before the values, because a DateTimePicker rejects a Value outside its
        // MinDate and MaxDate.
        to.MinDate = from.MinDate = first; to.MaxDate = from.MaxDate = last;
        from.Value = first; to.Value = last;

        Controls.Add(new Label { Text = c.Title, Font = new Font("Segoe UI Semibold", 12), Location = new Point(18, 14), AutoSize = true, UseMnemonic = false });
        Controls.Add(new Label { Text = csvOnly
            ? $"{c.Messages.Count:N0} messages. A spreadsheet with one row per message: date, time, who, the text."
            : $"{c.Messages.Count:N0} messages. Every message keeps its date and time; photos are included.", Location = new Point(18, 44), Size = new Size(450, 20) });
        Controls.Add(new Label { Text = "From", Location = new Point(18, 82), AutoSize = true });
        from.Location = new Point(62, 78); Controls.Add(from);
        Controls.Add(new Label { Text = "to", Location = new Point(204, 82), AutoSize = true });
        to.Location = new Point(228, 78); Controls.Add(to);
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 30, Location = new Point(372, 140), DialogResult = DialogResult.Cancel };

        if (csvOnly)
        {
            var save = new Button { Text = "Save as CSV…", Width = 130, Height = 30, Location = new Point(232, 140), DialogResult = DialogResult.OK };
            // Csv is set only here, in the CSV-only layout; the early return skips the print and
            // PDF buttons.
            save.Click += (_, _) => Csv = true;
            Controls.AddRange(new Control[] { save, cancel });
            AcceptButton = save; CancelButton = cancel;
            return;
        }
        var print = new Button { Text = "Print…", Width = 100, Height = 30, Location = new Point(132, 140), DialogResult = DialogResult.OK };
        var pdf = new Button { Text = "Save as PDF…", Width = 120, Height = 30, Location = new Point(242, 140), DialogResult = DialogResult.OK };
        print.Click += (_, _) => Print = true;

        Controls.AddRange(new Control[] { print, pdf, cancel });
        AcceptButton = print; CancelButton = cancel;
    }
}
