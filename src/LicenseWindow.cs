/*
 * Builds a fixed-size dialog from top to bottom using a running y, then hands the Activate and
 * Remove clicks to two async handlers that call Licensing. ShowStatus reads Licensing's current
 * status and activated key to write the status text and to decide whether the key box with
 * Activate shows, or Remove does. It runs once at open and again after each activate or remove.
 * Each handler disables its button while the call is awaited, and returns early if the window was
 * closed during the wait.
 */
namespace Pelravia;

/// <summary>
/// Menu > License: the plans and their prices, where the license stands (the trial's days, or
/// the activated key, masked), a key box to activate, and removing the key from this PC.
/// </summary>
internal sealed class LicenseWindow : Form
{
    /// <summary>
    /// The plan tiles show these fixed texts; they are not read from Licensing.
    /// </summary>
    private static readonly (string Name, string Price, string Per)[] Plans =
    [
        ("Monthly", "$4.99", "a month"),
        ("Yearly", "$39.99", "a year"),
        ("Lifetime", "$99", "once"),
    ];

    private readonly Licensing licensing;
    /// <summary>
    /// A fixed size, so longer status text wraps within 470 px.
    /// </summary>
    private readonly Label status = new() { Size = new Size(470, 60) };
    private readonly Label keyCaption = new() { Text = "License key (it's in your purchase email)", AutoSize = true };
    private readonly TextBox key = new() { Width = 340 };
    private readonly Button activate = new() { Text = "Activate", Width = 110, Height = 30 };
    private readonly Button remove = new() { Text = "Remove from this PC", Width = 170, Height = 30 };
    /// <summary>
    /// Shows the outcome of the last Activate or Remove.
    /// </summary>
    private readonly Label answer = new() { Size = new Size(470, 42) };

    public LicenseWindow(Licensing licensing, string? reason)
    {
        this.licensing = licensing;
        Text = "Pelravia license";
        Icon = AppIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;

        int y = 20;
        // Places a control at the left margin and moves y below it by the control's height plus
        // the gap.
        void Put(Control c, int gap)
        {
            c.Location = new Point(24, y);
            Controls.Add(c);
            y += c.Height + gap;
        }

        Put(new Label { Text = "Pelravia license", AutoSize = true, Font = new Font("Segoe UI Semibold", 14) }, 8);
        // The reason is optional. With a MaximumSize height of 0 the label wraps at 470 px and
        // grows as tall as it needs.
        if (reason is not null)
            Put(new Label { Text = reason, AutoSize = true, MaximumSize = new Size(470, 0), ForeColor = Theme.SubText }, 12);
        Put(status, 10);

        // Three 150 px tiles on a 160 px step leave 10 px between tiles, and the row spans x = 24
        // to 494.
        int x = 24;
        foreach (var (name, price, per) in Plans)
        {
            var plan = new Panel { Location = new Point(x, y), Size = new Size(150, 92), BackColor = Theme.Theirs };
            plan.Controls.Add(new Label { Text = name, AutoSize = true, Location = new Point(12, 10), Font = new Font("Segoe UI Semibold", 10), ForeColor = Theme.Text });
            plan.Controls.Add(new Label { Text = price, AutoSize = true, Location = new Point(12, 32), Font = new Font("Segoe UI Semibold", 16), ForeColor = Theme.Text });
            plan.Controls.Add(new Label { Text = per, AutoSize = true, Location = new Point(12, 64), ForeColor = Theme.SubText });
            Controls.Add(plan);
            x += 160;
        }
        // The tiles are placed without Put, so y is advanced once for the whole row.
        y += 92 + 20;

        Put(keyCaption, 6);
        key.Location = new Point(24, y);
        activate.Location = new Point(key.Right + 10, y - 2);
        // Remove shares the key box's row. ShowStatus shows only one of the two groups, so they
        // never appear together.
        remove.Location = new Point(24, y - 2);
        Controls.AddRange([key, activate, remove]);
        y += activate.Height + 10;
        Put(answer, 12);

        var close = new Button { Text = "Close", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        // Right-aligned at 494, the same right edge as the plan row.
        close.Location = new Point(494 - close.Width, y);
        Controls.Add(close);
        // Esc closes the dialog, and Enter presses Activate.
        CancelButton = close;
        AcceptButton = activate;
        // A width of 518 leaves the same 24 px margin on the right as on the left.
        ClientSize = new Size(518, close.Bottom + 18);

        activate.Click += async (_, _) => await ActivateAsync();
        remove.Click += async (_, _) => await RemoveAsync();
        ShowStatus();
        Glossy.Apply(this, true);
    }

    private void ShowStatus()
    {
        var now = licensing.Status;
        // Both conditions are needed. A Licensed status with no activated key still shows the key
        // box, and no key text is shown.
        bool licensed = now.Kind == LicenseKind.Licensed && licensing.ActivatedKey is not null;
        status.Text = now.Kind switch
        {
            LicenseKind.Trial => now.Describe() + ". Pick a plan to keep sending texts when it ends; reading and searching always keep working.",
            LicenseKind.TrialEnded => now.Describe() + ". Your texts, history and settings are all still here, and reading and searching keep working.",
            LicenseKind.Licensed => "Licensed" + (licensed ? $". Key {licensing.ActivatedKey} is activated on this PC" : "")
                + (licensing.ActivationLimit is { } limit ? $" (it works on up to {limit} PCs)." : "."),
            _ => now.Describe(),
        };
        // Hides the key caption, key box and Activate together once a key is activated here, and
        // shows them otherwise.
        keyCaption.Visible = key.Visible = activate.Visible = !licensed;
        remove.Visible = licensed;
    }

    private async Task ActivateAsync()
    {
        activate.Enabled = false;
        answer.ForeColor = Theme.SubText;
        answer.Text = "Checking the key…";
        var error = await licensing.ActivateAsync(key.Text);
        // The window may have been closed while the check ran; stopping here avoids touching
        // disposed controls.
        if (IsDisposed) return;
        activate.Enabled = true;
        // One colour marks success and another marks an error; the returned error text becomes the
        // message.
        answer.ForeColor = error is null ? Color.FromArgb(16, 124, 16) : Color.FromArgb(196, 43, 28);
        answer.Text = error ?? "Activated. Thank you for buying Pelravia!";
        // The key is cleared only on success, so a mistyped key stays in the box to be corrected.
        if (error is null) key.Clear();
        ShowStatus();
    }

    private async Task RemoveAsync()
    {
        // Anything but OK returns without calling Licensing.
        if (MessageBox.Show(this, "Remove the license key from this PC? It can then be activated on another PC.",
                "Pelravia license", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        remove.Enabled = false;
        var error = await licensing.DeactivateAsync();
        if (IsDisposed) return;
        remove.Enabled = true;
        // Success shows in the muted text colour, and an error in the error colour.
        answer.ForeColor = error is null ? Theme.SubText : Color.FromArgb(196, 43, 28);
        answer.Text = error ?? "The license key was removed from this PC.";
        ShowStatus();
    }
}
