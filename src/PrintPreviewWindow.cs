namespace Pelravia;

/// <summary>Our own preview of the pages PagePrinter will print, with the choice of which of them. Print (OK) leaves
/// the choice in the document's Only; the system print dialog then picks the printer.</summary>
internal sealed class PrintPreviewWindow : Form
{
    private readonly PagePrinter doc;
    private readonly TextBox range = new() { Width = 150 };
    private readonly Label problem = new() { AutoSize = true, ForeColor = Color.FromArgb(196, 43, 28), Margin = new Padding(10, 7, 0, 0) };
    private readonly FlowLayoutPanel pages = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Chrome, Padding = new Padding(12) };
    private readonly Button print = new() { Text = "Print…", Width = 100, Height = 30 };
    private List<int>? chosen;

    public PrintPreviewWindow(PagePrinter doc, string title)
    {
        this.doc = doc;
        Text = title;
        Icon = AppIcon.Create();
        Glossy.Apply(this, sizeToScreen: true);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.75f);
        ClientSize = new Size(820, 680);
        MinimumSize = new Size(480, 360);

        for (var i = 0; i < doc.PageCount; i++)
        {
            using var full = doc.Page(i);
            // Thumbnails are 360 pixels wide with the aspect kept by integer division: 850×1100
            // gives 360×465.
            var scaled = new Bitmap(full, 360, full.Height * 360 / full.Width);
            // The thumbnails live as long as the window. The full-size page is disposed right
            // away.
            Disposed += (_, _) => scaled.Dispose();
            // Tag is the zero-based page index that Choose compares with the parsed range.
            var tile = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Margin = new Padding(10), Tag = i };
            tile.Controls.Add(new PictureBox
            {
                Image = scaled,
                SizeMode = PictureBoxSizeMode.AutoSize,
                BorderStyle = BorderStyle.FixedSingle,
            });
            tile.Controls.Add(new Label { Text = "Page " + (i + 1), AutoSize = true, ForeColor = Theme.ChromeText, Anchor = AnchorStyles.None });
            pages.Controls.Add(tile);
        }

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(12, 9, 12, 0) };
        top.Controls.Add(new Label { Text = "Pages", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
        top.Controls.Add(range);
        top.Controls.Add(new Label { Text = "all when empty, or e.g. 1-3, 5", AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(8, 7, 0, 0) });
        top.Controls.Add(problem);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(10, 8, 10, 8), FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([cancel, print]);
        // The Fill panel goes in first. Docking lays out the last-added control first, so top and
        // bottom take their strips and the pages fill the rest.
        Controls.Add(pages);
        Controls.Add(top);
        Controls.Add(buttons);
        AcceptButton = print;
        CancelButton = cancel;

        range.TextChanged += (_, _) => Choose();
        print.Click += (_, _) =>
        {
            // Null here means print every page.
            doc.Only = chosen;
            DialogResult = DialogResult.OK;
        };
        Choose();
    }

    /// <summary>Types a page range as the user would (the --test-print-range hook).</summary>
    public void TestRange(string text) => range.Text = text;

    /// <summary>Reads the range box: only its pages stay in view; null is every page.</summary>
    private void Choose()
    {
        // On invalid text, Print is disabled and the tiles keep their last visibility.
        var ok = TryParse(range.Text, doc.PageCount, out chosen);
        problem.Text = ok ? "" : doc.PageCount == 1 ? "There is only page 1." : $"Pages go from 1 to {doc.PageCount}.";
        print.Enabled = ok;
        if (!ok) return;
        foreach (Control tile in pages.Controls)
            tile.Visible = chosen == null || chosen.Contains((int)tile.Tag!);
    }

    /// <summary>"1-3, 5" as the page indexes 0, 1, 2, 4, in order and once each; empty is null (all).</summary>
    private static bool TryParse(string text, int count, out List<int>? result)
    {
        result = null;
        if (text.Trim().Length == 0) return true;
        // SortedSet orders and de-duplicates: "5, 1-3, 2" gives 0, 1, 2, 4.
        var indexes = new SortedSet<int>();
        foreach (var part in text.Split(','))
        {
            var ends = part.Split('-');
            // A lone number reads as first equals last ("4" is 4-4). "3-", an empty part, 0 and
            // anything past count all fail.
            if (ends.Length > 2 || !int.TryParse(ends[0].Trim(), out var first) || !int.TryParse(ends[^1].Trim(), out var last)
                || first < 1 || last > count || first > last)
                return false;
            for (var p = first; p <= last; p++) indexes.Add(p - 1);
        }
        result = [.. indexes];
        return true;
    }
}
