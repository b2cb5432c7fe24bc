/*
 * Shows the scheduled-text queue stored by ScheduleStore and lets the user edit, send immediately
 * or delete the selected entry. Each edit or delete reloads the queue from disk, changes the entry
 * with the matching Id, saves, calls the changed callback, and then Fill rebuilds the list from
 * disk again. The caller-supplied send callback does the actual sending and returns a problem text
 * or null; the window only reports that result and refreshes. Buttons are enabled only while a
 * real queue row is selected.
 */
namespace Pelravia;

/// <summary>Queue management: nothing's lost when the phone's unreachable at send time.</summary>
internal sealed class ScheduledWindow : Form
{
    /// <summary>
    /// Returns null on success or a problem message otherwise. Fill reloads from disk afterwards,
    /// so any status change to the item must be saved by this callback.
    /// </summary>
    private readonly Func<ScheduledText, Task<string?>> send;
    /// <summary>
    /// Called after every Edit, even when the Id no longer exists, and after every Delete, but not
    /// after SendNow.
    /// </summary>
    private readonly Action changed;
    private readonly ListView list = new()
    {
        View = View.Details, FullRowSelect = true, MultiSelect = false,
        HideSelection = false, Dock = DockStyle.Fill,
    };
    private readonly Button change = new() { Text = "Edit…", Width = 100, Height = 30 };
    private readonly Button sendNow = new() { Text = "Send now", Width = 100, Height = 30 };
    private readonly Button delete = new() { Text = "Delete", Width = 90, Height = 30 };

    public ScheduledWindow(Func<ScheduledText, Task<string?>> send, Action changed)
    {
        this.send = send;
        this.changed = changed;
        Text = "Scheduled Texts";
        Icon = AppIcon.Create();
        Glossy.Apply(this, true);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.75f);
        ClientSize = new Size(760, 380);
        MinimumSize = new Size(560, 260);

        list.Columns.Add("Send at", 170);
        list.Columns.Add("To", 150);
        list.Columns.Add("Message", 260);
        list.Columns.Add("Status", 165);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(10, 8, 10, 8), FlowDirection = FlowDirection.LeftToRight };
        var close = new Button { Text = "Close", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange(new Control[] { change, sendNow, delete, close });
        Controls.Add(list);
        Controls.Add(buttons);
        CancelButton = close;

        change.Click += (_, _) => ChangeTime();
        list.DoubleClick += (_, _) => ChangeTime();
        delete.Click += (_, _) => Delete();
        sendNow.Click += async (_, _) => await SendNow();
        list.SelectedIndexChanged += (_, _) => UpdateButtons();

        Fill();
    }

    /// <summary>
    /// The "Nothing scheduled" placeholder row has no Tag, so it yields null and leaves the buttons
    /// disabled.
    /// </summary>
    private ScheduledText? Selected => list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as ScheduledText : null;

    private void Fill()
    {
        // Keep the selection across a refill — a re-sort
        // otherwise throws away what the user clicked.
        var keep = Selected?.Id;
        list.BeginUpdate();
        list.Items.Clear();
        // The queue is re-read on every refill rather than cached, so the list always shows what
        // is on disk.
        var all = ScheduleStore.Load().OrderBy(s => s.When).ToList();
        foreach (var s in all)
        {
            var it = new ListViewItem(s.When.ToString("ddd, MMM d  h:mm tt")) { Tag = s };
            it.SubItems.Add(s.Title);
            it.SubItems.Add(s.Text.ReplaceLineEndings(" "));
            // Any status other than Waiting or Missed, Failed included, is shown as "Couldn't
            // send".
            it.SubItems.Add(s.Status == ScheduledText.Waiting ? "Waiting"
                : s.Status == ScheduledText.Missed ? "Missed (PC was off?)" : "Couldn't send");
            if (s.Status != ScheduledText.Waiting) it.ForeColor = Color.FromArgb(196, 43, 28);
            if (s.Problem != null) it.ToolTipText = s.Problem;
            list.Items.Add(it);
            // Matching is by Id because every item object is new after the reload.
            if (s.Id == keep) it.Selected = true;
        }
        if (all.Count == 0) list.Items.Add(new ListViewItem("Nothing scheduled. Use the clock button next to Send.") { ForeColor = Color.Gray });
        // This is needed for the Problem tooltips set above to appear.
        list.ShowItemToolTips = true;
        list.EndUpdate();
        UpdateButtons();
    }

    private void UpdateButtons()
        => change.Enabled = sendNow.Enabled = delete.Enabled = Selected != null;

    private void Edit(string id, Action<ScheduledText> edit)
    {
        var all = ScheduleStore.Load();
        var s = all.FirstOrDefault(x => x.Id == id);
        // If the entry has vanished, nothing is saved, but changed and Fill still run so the view
        // catches up.
        if (s != null) { edit(s); ScheduleStore.Save(all); }
        changed();
        Fill();
    }

    private void ChangeTime()
    {
        var s = Selected;
        if (s == null) return;
        // A past time is not passed as current, so the dialog defaults to the next full hour and
        // labels its button "Schedule".
        using var dlg = new ScheduleDialog(s.Title, s.Text, s.When > DateTime.Now ? s.When : null);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Rescheduling resets the status to Waiting and clears Problem, so a missed or failed text
        // goes back into the queue.
        Edit(s.Id, x => { x.Text = dlg.Message; x.When = dlg.When; x.Status = ScheduledText.Waiting; x.Problem = null; });
    }

    private void Delete()
    {
        var s = Selected;
        if (s == null) return;
        if (MessageBox.Show(this, $"Delete the text to {s.Title} scheduled for {s.When:MMM d, h:mm tt}? It won't be sent.",
                "Scheduled Texts", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Removal is by Id from a fresh load, because Selected comes from an earlier load.
        var all = ScheduleStore.Load();
        all.RemoveAll(x => x.Id == s.Id);
        ScheduleStore.Save(all);
        changed();
        Fill();
    }

    private async Task SendNow()
    {
        var s = Selected;
        if (s == null) return;
        // The button is disabled during the await to block repeat clicks. Fill re-enables it
        // through UpdateButtons.
        sendNow.Enabled = false;
        var problem = await send(s);
        if (problem != null) MessageBox.Show(this, "Couldn't send: " + problem, "Scheduled Texts", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        Fill();
    }
}
