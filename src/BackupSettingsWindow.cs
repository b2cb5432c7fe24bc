/*
 * Lays out the backup settings dialog from top to bottom with a running y position, in four
 * sections split by thin rules: message history, backup password, contacts and cloud backup. The
 * Actions record carries the starting text and flags, plus every callback. The window only calls
 * those callbacks and holds no backup logic of its own. The click and check handlers are attached
 * at the end, once every control and the note labels they rewrite exist.
 */
namespace Pelravia;

/// <summary>The backup settings: what the backups hold, the suggestion prompt, the password,
/// reading contacts, and the cloud copy. Each group is a short note and its control, in the house style.</summary>
internal sealed class BackupSettingsWindow : Form
{
    public BackupSettingsWindow(Actions a)
    {
        Text = "Backup";
        Icon = AppIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10f);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;

        var heading = new Font("Segoe UI Semibold", 11f);
        // Running top edge for the next control. Note and Rule move it down; Button does not.
        var y = 16;

        // Measures the label at the full 560 width and moves y past it plus the gap, so the next
        // control sits just below the wrapped text.
        Label Note(string text, Font? f = null, Color? color = null, int gap = 8)
        {
            var l = new Label
            {
                Text = text, MaximumSize = new(560, 0), Location = new(22, y),
                Font = f ?? Font, ForeColor = color ?? Theme.Text,
            };
            l.Size = l.GetPreferredSize(l.MaximumSize);   // wrapped to the width (Mono's AutoSize keeps one line)
            Controls.Add(l);
            y += l.Height + gap;
            return l;
        }

        // Places a 32-pixel button at the current y without moving y. Buttons on one row share a
        // y, and the caller then steps past the row by hand.
        Button Button(string text, int x, int width)
        {
            var b = new Button { Text = text, Width = width, Height = 32, Location = new(x, y) };
            Controls.Add(b);
            return b;
        }

        void Rule()
        {
            // A one-pixel line the width of the text column, followed by 14 pixels of space.
            Controls.Add(new Panel { BackColor = Theme.Edge, Location = new(22, y), Size = new(560, 1) });
            y += 14;
        }

        // History.
        Note("Message history", heading);
        var historyNote = Note(a.HistoryNote, color: Theme.SubText, gap: 10);
        var build = Button("Back up now…", 22, 140);
        var refresh = Button("Refresh history from the latest backup", 172, 300);
        // 32 for the button row plus 10 pixels of space.
        y += 42;

        var suggest = new CheckBox
        {
            Text = "Suggest a backup when the iPhone is plugged in",
            AutoSize = true, Location = new(22, y), Checked = a.SuggestOn, ForeColor = Theme.Text,
        };
        Controls.Add(suggest);
        y += 38;
        Rule();

        // Password.
        Note("Backup password", heading);
        // The password buttons appear only when the backups are encrypted. Otherwise a single note
        // explains that there is nothing to enter.
        if (a.Encrypted)
        {
            Note("Your backups are encrypted. Pelravia keeps the key to open them on this PC "
                + "(protected by Windows), so you only type the password once.", color: Theme.SubText, gap: 10);
            var type = Button("Backup password…", 22, 170);
            var forget = Button("Forget the backup password", 202, 230);
            type.Click += async (_, _) => await a.EnterPassword();
            forget.Click += async (_, _) =>
            {
                // The saved password is forgotten only on Yes. Closing the box or choosing No
                // leaves it as it is.
                if (MessageBox.Show(this,
                        "Forget the saved backup password? Pelravia asks for it again the next time " +
                        "it opens the backup.",
                        "Backup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    await a.ForgetPassword();
            };
            y += 42;
        }
        else
        {
            Note("Your backups aren't encrypted, so there's no password to enter.", color: Theme.SubText, gap: 10);
        }
        Rule();

        // Contacts.
        Note("Contacts", heading);
        var contactsNote = Note(a.ContactsNote, color: Theme.SubText, gap: 10);
        var read = Button("Read contacts from iPhone now", 22, 260);
        y += 42;
        Rule();

        // Cloud backup: copy the backups and the data out, to keep them or move them to a new PC.
        Note("Cloud backup", heading);
        Note("A copy of your messages and Pelravia's data in a cloud folder you choose, to keep them "
            + "safe or move them to a new PC.", color: Theme.SubText, gap: 10);
        var cloud = Button("Cloud backup…", 22, 150);
        y += 50;

        // Sits at the right edge: 482 plus its width of 100 leaves 22 pixels, matching the left
        // margin.
        var done = new Button { Text = "Done", Width = 100, Height = 32, Location = new(482, y),
            DialogResult = DialogResult.OK };
        Controls.Add(done);
        // Enter and Esc both press Done, and its DialogResult of OK closes the dialog either way.
        CancelButton = AcceptButton = done;
        // Sized to fit the last control: the Done row plus an 18-pixel bottom margin.
        ClientSize = new(604, y + done.Height + 18);

        // This dialog closes before the backup is asked for, so the backup UI does not open behind
        // it.
        build.Click += (_, _) => { Close(); a.BackUpNow(); };
        // The button stays disabled while the refresh runs, so it cannot start twice. The note
        // then shows the history text again, read after the refresh so it reflects the new state.
        refresh.Click += async (_, _) =>
        {
            refresh.Enabled = false;
            historyNote.Text = "Reading the latest backup…";
            await a.Refresh();
            historyNote.Text = "Done. " + a.HistoryNote;
            refresh.Enabled = true;
        };
        // Reports every toggle right away. Nothing waits for Done.
        suggest.CheckedChanged += (_, _) => a.SetSuggest(suggest.Checked);
        read.Click += async (_, _) =>
        {
            read.Enabled = false;
            contactsNote.Text = "Reading contacts from the iPhone over Bluetooth…";
            // Whatever ReadContacts returns replaces the "Reading…" text as the result shown.
            contactsNote.Text = await a.ReadContacts();
            read.Enabled = true;
        };
        cloud.Click += (_, _) => a.CloudBackup();
        Glossy.Apply(this, true);
    }

    /// <summary>What the window does.</summary>
    public sealed record Actions(
        string HistoryNote,
        string ContactsNote,
        bool Encrypted,
        bool SuggestOn,
        Action<bool> SetSuggest,
        Func<Task> Refresh,
        Action BackUpNow,
        Func<Task> EnterPassword,
        Func<Task> ForgetPassword,
        Func<Task<string>> ReadContacts,
        Action CloudBackup);
}
