/*
 * Shows the saved text templates in a list and lets the user add, edit, delete and reorder them.
 * Each change edits the in-memory list, writes the whole list back through Templates.Save,
 * rebuilds the list box from it and reselects the affected row. The action buttons are stacked in
 * a right-hand panel. Edit, Delete and the move buttons are enabled only while a row is selected.
 */
using System.Windows.Forms;

namespace Pelravia;

sealed class TemplatesWindow : Form
{
    private readonly ListBox list = new()
    {
        Dock = DockStyle.Fill, IntegralHeight = false,
        Font = new Font("Segoe UI", 10)
    };
    /// <summary>
    /// Loaded once when the window is built. The list box shows Templates.Short of each entry in
    /// the same order, so a list box index is also an index into this list.
    /// </summary>
    private List<string> all = Templates.Load();

    public TemplatesWindow()
    {
        Text = "Templates";
        Icon = AppIcon.Create();
        Glossy.Apply(this, compact: true);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.75f);
        ClientSize = new Size(560, 360);
        MinimumSize = new Size(440, 260);

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, Width = 130, Padding = new Padding(8),
            FlowDirection = FlowDirection.TopDown
        };
        // Local helper that creates one panel button, wires its click to the given action and
        // returns it so the caller can enable or disable it later.
        Button Add(string text, Action click)
        {
            var b = new Button { Text = text, Width = 110, Height = 30,
                Margin = new Padding(0, 0, 0, 6) };
            b.Click += (_, _) => click();
            bar.Controls.Add(b);
            return b;
        }

        Add("Add…", () =>
        {
            using var editor = new TemplateEditor("");
            if (editor.ShowDialog(this) == DialogResult.OK)
            { all.Add(editor.Value); SaveAndFill(all.Count - 1); }
        });
        var edit = Add("Edit…", Edit);
        var delete = Add("Delete", () =>
        {
            if (list.SelectedIndex < 0) { return; }
            if (MessageBox.Show(this, "Delete this template?\n\n" + Templates.Short(all[list.SelectedIndex]),
                    "Templates", MessageBoxButtons.YesNo) != DialogResult.Yes)
            { return; }
            all.RemoveAt(list.SelectedIndex);
            // Keeps the same position selected, or the new last row when the last one was deleted.
            // Deleting the only template gives all.Count - 1 = -1, which clears the selection.
            SaveAndFill(Math.Min(list.SelectedIndex, all.Count - 1));
        });
        var up = Add("Move up", () => Move(-1));
        var down = Add("Move down", () => Move(1));
        var close = Add("Close", Close);
        CancelButton = close;
        Controls.Add(list);
        Controls.Add(bar);

        list.DoubleClick += (_, _) => Edit();
        list.SelectedIndexChanged += (_, _) =>
        { edit.Enabled = delete.Enabled = up.Enabled = down.Enabled = list.SelectedIndex >= 0; };
        // The first fill skips saving because nothing has changed yet. Each action handler checks
        // SelectedIndex itself, so it does nothing when no row is selected.
        SaveAndFill(all.Count > 0 ? 0 : -1, save: false);
    }

    private void Edit()
    {
        if (list.SelectedIndex < 0) { return; }
        // The index is taken before the dialog opens, so the edited text goes back to the row that
        // was opened.
        int i = list.SelectedIndex;
        using var editor = new TemplateEditor(all[i]);
        if (editor.ShowDialog(this) == DialogResult.OK) { all[i] = editor.Value; SaveAndFill(i); }
    }

    private void Move(int by)
    {
        int from = list.SelectedIndex, to = from + by;
        // Moves past either end are ignored. For example, from = 0 with by = -1 gives to = -1 and
        // the method returns.
        if (from < 0 || to < 0 || to >= all.Count) { return; }
        (all[from], all[to]) = (all[to], all[from]);
        SaveAndFill(to);
    }

    private void SaveAndFill(int select, bool save = true)
    {
        if (save) { Templates.Save(all); }
        // The list is rebuilt in full rather than patched, so row text and order always match the
        // list exactly.
        list.Items.Clear();
        foreach (var template in all) { list.Items.Add(Templates.Short(template)); }
        list.SelectedIndex = select;
    }
}
