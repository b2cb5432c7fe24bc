/*
 * Builds a fixed-size dialog with three steps for cloud backups: choose a synced folder, set a
 * backup password, and turn daily backups on or off. It also offers manual backup and restore.
 * CloudBackup.Settings is loaded once in the constructor and kept in the settings field. Every
 * change from the folder picker, the daily checkbox or a backup attempt is written back at once
 * with CloudBackup.SaveSettings. UpdateState rebuilds the password note, the Back up now button
 * and the status line from that field and CloudBackup.HasKey. The caller supplies collect, which
 * gathers the data to back up, and restored, which is called after a restore is applied.
 */
using Pelravia.Shared;

namespace Pelravia;

internal sealed class CloudBackupWindow : Form
{
    private readonly TextBox folder;
    private readonly FlowLayoutPanel quick;
    private readonly Label passwordState;
    private readonly TextBox pw1, pw2;
    private readonly Button setPassword;
    private readonly CheckBox daily;
    private readonly Label status;
    private readonly Button backUpNow, restore;

    /// <summary>
    /// Called on the UI thread at the start of each manual backup; its result is then handed to a
    /// background task.
    /// </summary>
    private readonly Func<CloudBackup.Contents> collect;
    /// <summary>
    /// Invoked once, right after CloudBackup.Restore returns and before the Restored message is
    /// shown.
    /// </summary>
    private readonly Action restored;
    /// <summary>
    /// Not readonly because it is assigned near the end of the constructor; after that it is
    /// changed in place and saved after each change.
    /// </summary>
    private CloudBackup.Settings settings;

    public CloudBackupWindow(Func<CloudBackup.Contents> collect, Action restored)
    {
        this.collect = collect;
        this.restored = restored;
        Text = "Cloud backup";
        Icon = AppIcon.Create();
        Glossy.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.75f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Color.White;

        // A top-down column that does not wrap and sizes itself, so the auto-sized form grows to
        // fit every row added below.
        var col = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(20, 16, 20, 12),
        };
        col.Controls.Add(MakeLabel("Keep a copy of your messages in your own cloud", bold: true));
        col.Controls.Add(MakeLabel("Pelravia saves an encrypted backup into a folder your cloud " +
            "app already syncs (Google Drive, Dropbox, iCloud for Windows…). It holds every " +
            "message's text with its date, plus your names, templates, scheduled texts, pins " +
            "and settings. Photos stay on the iPhone."));

        col.Controls.Add(MakeLabel("1.  Cloud folder", bold: true, top: 10));
        var folderRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
        var browse = new Button { Text = "Choose…", AutoSize = true };
        folder = new TextBox { ReadOnly = true, Width = 360 };
        folderRow.Controls.AddRange(new Control[] { folder, browse });
        col.Controls.Add(folderRow);
        // Holds the one-click folder links; they wrap within 500 pixels of width, and a maximum
        // height of 0 leaves the height unlimited.
        quick = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            MaximumSize = new Size(500, 0),
            Margin = new Padding(0, 2, 0, 8),
        };
        col.Controls.Add(quick);

        col.Controls.Add(MakeLabel("2.  Backup password", bold: true, top: 6));
        passwordState = new Label { AutoSize = true };
        col.Controls.Add(passwordState);
        var newPass = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };   // one row (Mono wraps it at first)
        pw1 = new TextBox { UseSystemPasswordChar = true, Width = 200, PlaceholderText = "Backup password" };
        pw2 = new TextBox { UseSystemPasswordChar = true, Width = 200, PlaceholderText = "Type it again" };
        setPassword = new Button { Text = "Set password", AutoSize = true };
        newPass.Controls.AddRange(new Control[] { pw1, pw2, setPassword });
        col.Controls.Add(newPass);
        col.Controls.Add(new Label
        {
            Text = "The backup is locked with this password before it leaves this PC. Keep it " +
                   "somewhere safe: without it nobody can open the backups, not even Pelravia.",
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            ForeColor = Color.FromArgb(150, 80, 0),
            Margin = new Padding(0, 4, 0, 6),
        });

        col.Controls.Add(MakeLabel("3.  When", bold: true, top: 6));
        daily = new CheckBox
        {
            Text = "Back up automatically once a day (while Pelravia is running)",
            AutoSize = true,
        };
        col.Controls.Add(daily);
        status = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            ForeColor = Color.FromArgb(60, 60, 66),
            Margin = new Padding(0, 10, 0, 0),
        };
        col.Controls.Add(status);

        var row = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        backUpNow = new Button { Text = "Back up now", Width = 120, Height = 30 };
        restore = new Button { Text = "Restore from a backup…", Width = 180, Height = 30 };
        // Close has a DialogResult of Cancel and is also set as CancelButton, so both the button
        // and Escape close the dialog.
        var close = new Button { Text = "Close", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        row.Controls.AddRange(new Control[] { backUpNow, restore, close });
        col.Controls.Add(row);

        Controls.Add(col);
        CancelButton = close;

        // One-click folders: each cloud app that is installed here.
        foreach (var (name, path) in CloudBackup.SuggestedFolders())
        {
            var link = new LinkLabel
            {
                Text = $"Use {name} ({path})",
                AutoSize = true,
                Margin = new Padding(0, 0, 14, 0),
            };
            // Each loop pass declares fresh variables, so each link's lambda keeps its own path.
            link.LinkClicked += (_, _) => SetFolder(path);
            quick.Controls.Add(link);
        }
        // The count is zero only when SuggestedFolders returned nothing; a grey hint then takes
        // the place of the links.
        if (quick.Controls.Count == 0)
            quick.Controls.Add(new Label
            {
                Text = "No cloud app folder found on this PC; choose any folder your cloud app syncs.",
                AutoSize = true,
                ForeColor = Color.Gray,
            });

        browse.Click += (_, _) =>
        {
            // Opens in the saved folder, or with an empty initial directory when none is set;
            // cancelling leaves the setting unchanged.
            using var dlg = new FolderBrowserDialog
            {
                Description = "Pick a folder your cloud app syncs",
                UseDescriptionForTitle = true,
                InitialDirectory = settings.Folder ?? "",
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) SetFolder(dlg.SelectedPath);
        };
        setPassword.Click += async (_, _) => await SetPasswordAsync();
        // Every toggle is saved immediately; the dialog has no separate save step.
        daily.CheckedChanged += (_, _) =>
        {
            settings.Daily = daily.Checked;
            CloudBackup.SaveSettings(settings);
        };
        backUpNow.Click += async (_, _) => await BackUpNowAsync();
        restore.Click += async (_, _) => await RestoreAsync();

        settings = CloudBackup.LoadSettings();
        folder.Text = settings.Folder ?? "";
        // Settings are loaded before this assignment, so a CheckedChanged it triggers saves the
        // loaded value back instead of reading an unloaded field.
        daily.Checked = settings.Daily;
        UpdateState();
    }

    /// <summary>
    /// Used by both the one-click links and the browse dialog: it records and saves the folder,
    /// shows it in the read-only box, and refreshes the state, which can enable Back up now.
    /// </summary>
    private void SetFolder(string path)
    {
        settings.Folder = path;
        CloudBackup.SaveSettings(settings);
        folder.Text = path;
        UpdateState();
    }

    private void UpdateState()
    {
        bool hasKey = CloudBackup.HasKey;
        passwordState.Text = hasKey
            ? "✓ A password is set. To change it, type a new one below (older backups keep the old one)."
            : "Choose a password for the backups:";
        passwordState.ForeColor = hasKey ? Color.FromArgb(16, 124, 16) : Color.Black;
        // Back up now needs both a stored key and a folder; if either is missing it stays
        // disabled.
        backUpNow.Enabled = hasKey && settings.Folder != null;
        // The status is chosen in order: the last failure if there is one; otherwise, if
        // LastBackup is still its default, a prompt that depends on whether a folder is set;
        // otherwise the last backup time and the per-PC retention count. Example: a folder is set
        // but no backup has run, so it shows No backup yet.
        status.Text = settings.LastProblem != null
            ? "Last try failed: " + settings.LastProblem
            : settings.LastBackup == default
            ? (settings.Folder == null
                ? "Pick a folder and a password, then click Back up now."
                : "No backup yet.")
            : $"Last backup: {settings.LastBackup:dddd, MMM d, h:mm tt}. Pelravia keeps the newest {CloudBackup.KeepPerPc} from this PC.";
    }

    /// <summary>
    /// Rejects a password shorter than 8 UTF-16 characters, or one whose confirmation differs, with
    /// a message and no change; otherwise it derives a new salt and key and saves them.
    /// </summary>
    private async Task SetPasswordAsync()
    {
        if (pw1.Text.Length < 8)
        {
            MessageBox.Show(this, "Use at least 8 characters.", Text);
            return;
        }
        if (pw1.Text != pw2.Text)
        {
            MessageBox.Show(this, "The two passwords don't match.", Text);
            return;
        }
        // The button stays disabled while the key is derived, so a second click cannot start
        // another derivation.
        setPassword.Enabled = false;
        // The text is copied to a local first, so the background task never reads the TextBox from
        // another thread.
        string pw = pw1.Text;
        // Key derivation runs on the thread pool; the await resumes on the UI thread, where the
        // following control updates are allowed.
        var (salt, key) = await Task.Run(() => CloudBackup.NewKey(pw));
        CloudBackup.SaveKey(salt, key);
        pw1.Clear();
        pw2.Clear();
        setPassword.Enabled = true;
        UpdateState();
    }

    private async Task BackUpNowAsync()
    {
        // Only the folder is checked here; the button itself is enabled only when a key exists as
        // well.
        if (settings.Folder == null) return;
        backUpNow.Enabled = false;
        status.Text = "Backing up…";
        try
        {
            // The data is gathered on the UI thread, then captured for the background task
            // together with a local copy of the folder.
            var contents = collect();
            string folder = settings.Folder;
            // BackUp returns the path of the written file and the message count used in the status
            // suffix below.
            var (path, messages) = await Task.Run(() => CloudBackup.BackUp(contents, folder));
            // Records local completion time and clears any earlier failure, so UpdateState takes
            // its success branch.
            settings.LastBackup = DateTime.Now;
            settings.LastProblem = null;
            CloudBackup.SaveSettings(settings);
            UpdateState();
            // Appended after UpdateState has rewritten the status. Example: a file of 3,145,728
            // bytes gives 3145728 / 1024 / 1024 = 3.0 MB.
            status.Text += $"  Saved {messages:N0} messages ({new FileInfo(path).Length / 1024d / 1024d:F1} MB).";
        }
        catch (Exception ex)
        {
            // Any exception, including one from collect, is saved as LastProblem, so the failure
            // text appears again when the window is next opened.
            settings.LastProblem = ex.Message;
            CloudBackup.SaveSettings(settings);
            UpdateState();
        }
        backUpNow.Enabled = true;
    }

    /// <summary>
    /// Any of four steps can end this with nothing changed: picking a file, entering its password,
    /// decrypting off the UI thread, and confirming. Only after all four does CloudBackup.Restore
    /// run and restored get called.
    /// </summary>
    private async Task RestoreAsync()
    {
        using var pick = new OpenFileDialog
        {
            Filter = "Pelravia backup (*.pelraviabackup)|*.pelraviabackup",
            Title = "Pick a backup to restore",
            InitialDirectory = settings.Folder != null ? CloudBackup.BackupDir(settings.Folder) : "",
        };
        if (pick.ShowDialog(this) != DialogResult.OK) return;
        string password;
        // The prompt is disposed when the block ends, so its Password, which reads the text box,
        // is copied out inside the block.
        using (var ask = new PasswordAsk())
        {
            if (ask.ShowDialog(this) != DialogResult.OK) return;
            password = ask.Password;
        }
        CloudBackup.Contents contents;
        try
        {
            // Any exception from Decrypt is shown as a warning, and the restore stops with nothing
            // changed.
            contents = await Task.Run(() => CloudBackup.Decrypt(pick.FileName, password));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Total messages across all conversations, used in the confirmation; for example,
        // conversations with 10 and 5 messages give 15.
        int messages = contents.Conversations.Sum(c => c.Messages.Count);
        var ok = MessageBox.Show(this,
            $"Backup from {contents.Pc}, {contents.Created:MMMM d, yyyy h:mm tt}: {contents.Conversations.Count:N0} conversations, " +
            $"{messages:N0} messages.\n\n" +
            "Restore it? Pelravia's names, templates, scheduled texts, pins and settings on this PC are " +
            "replaced with the backup's. Its messages are shown when this PC has no iPhone backup of its own.",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (ok != DialogResult.Yes) return;
        // Unlike Decrypt, Restore runs on the UI thread, and restored is called only after it
        // returns.
        CloudBackup.Restore(contents);
        restored();
        MessageBox.Show(this, "Restored.", Text);
    }

    /// <summary>Asks for the password of an existing backup.</summary>
    private sealed class PasswordAsk : Form
    {
        private readonly TextBox box;
        public string Password => box.Text;

        /// <summary>
        /// A fixed-layout prompt. Open is the AcceptButton, so Enter returns OK, and Escape maps to
        /// Cancel; the caller reads Password only after OK.
        /// </summary>
        public PasswordAsk()
        {
            Text = "Backup password";
            Glossy.Apply(this);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.75f);
            ClientSize = new Size(334, 120);
            box = new TextBox { UseSystemPasswordChar = true, Width = 300, Location = new Point(16, 40) };
            var ok = new Button { Text = "Open", Width = 90, Height = 30, Location = new Point(130, 78), DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Width = 90, Height = 30, Location = new Point(226, 78), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[]
            {
                new Label { Text = "The password this backup was made with:", AutoSize = true, Location = new Point(16, 14) },
                box, ok, cancel,
            });
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }

    /// <summary>
    /// Labels wrap at 500 pixels, and top sets only the top margin. Bold headings get a larger
    /// semibold font, while other labels reuse the form's font.
    /// </summary>
    private Label MakeLabel(string t, bool bold = false, int top = 0) => new()
    {
        Text = t,
        AutoSize = true,
        MaximumSize = new Size(500, 0),
        Margin = new Padding(0, top, 0, 4),
        Font = bold ? new Font("Segoe UI Semibold", 10.5f) : Font,
    };
}
