using System.Diagnostics;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>
/// The Pelravia window: conversation list, thread view, compose box.
/// Runs in demo mode with generated data, or watches the real inbox,
/// and reads real message history from the device's backups.
/// </summary>
internal sealed partial class MainForm : Form
{
    private InboxWatcher watcher = new();
    private HistoryData history = new();
    private Dictionary<string, string> backupNames = new();
    private bool firstPoll = true;
    private List<Conversation> shown = new();
    private DateTime nextContactsTry = DateTime.MinValue;
    private string contactsNote = "Contacts from iPhone: not read yet";
    private TextBox search = new() { Dock = DockStyle.Fill, PlaceholderText = "Name Search", Font = new Font("Segoe UI", 10f) };
    private IconButton newText = new() { Text = "New", Dock = DockStyle.Right, Width = 56 };
    private IconButton menuButton = new() { Text = "Menu ▾", Dock = DockStyle.Right, Width = 70 };
    private IconButton darkToggle = new() { Dock = DockStyle.Right, Width = 36, Font = new Font("Segoe UI Symbol", 11f) };
    private IconButton backupButton = new() { Dock = DockStyle.Right, Width = 48 };
    private IconButton searchAllButton = new() { Dock = DockStyle.Right, Width = 48 };
    private IconButton pinsAllButton = new() { Dock = DockStyle.Right, Width = 48 };
    private IconButton autoReplyTop = new() { Dock = DockStyle.Right, Width = 48 };
    private ToolStripStatusLabel autoStatus = new() { TextAlign = ContentAlignment.MiddleRight, Visible = false };
    private ToolStripStatusLabel licenseStatus = new() { TextAlign = ContentAlignment.MiddleRight, Visible = false, IsLink = false };
    private IconButton templatesTop = new() { Dock = DockStyle.Right, Width = 48 };
    private IconButton scheduledTop = new() { Dock = DockStyle.Right, Width = 48 };
    private IconButton appearanceTop = new() { Dock = DockStyle.Right, Width = 48 };
    private IconButton csvTop = new() { Dock = DockStyle.Right, Width = 48 };
    private CaptionButton[] captionButtons =
    {
        new CaptionButton(CaptionButton.Kind.Minimize),
        new CaptionButton(CaptionButton.Kind.Maximize),
        new CaptionButton(CaptionButton.Kind.Close)
    };
    private ListBox convList = new()
    {
        Dock = DockStyle.Fill,
        DrawMode = DrawMode.OwnerDrawFixed,
        ItemHeight = 58,
        IntegralHeight = false,
        BorderStyle = BorderStyle.None
    };
    private Label noResults = new() { Text = "No matches", Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter, Visible = false };
    private System.Windows.Forms.Timer searchTimer = new() { Interval = 200 };
    private System.Windows.Forms.Timer backupTimer = new() { Interval = 60000 };
    private System.Windows.Forms.Timer cloudTimer = new() { Interval = 900000 };
    private Label header = new()
    {
        Dock = DockStyle.Top,
        Height = 46,
        Font = new Font("Segoe UI Semibold", 12f),
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(14, 0, 0, 0),
        UseMnemonic = false
    };
    private ChatView chat = new(new ThumbCache()) { Dock = DockStyle.Fill };
    private TextBox compose = new()
    {
        Multiline = true,
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI", 10.5f),
        PlaceholderText = "Text message",
        BorderStyle = BorderStyle.FixedSingle
    };
    private IconButton send = new() { Text = "Send", Dock = DockStyle.Right, Width = 80 };
    private IconButton micButton = new() { Dock = DockStyle.Right, Width = 40 };
    private System.Windows.Forms.Timer micPulse = new() { Interval = 550 };
    private IconButton saveContact = new()
    {
        Text = "Save Contact",
        Width = 110,
        Height = 30,
        Font = new Font("Segoe UI", 9.5f),
        Anchor = AnchorStyles.Top | AnchorStyles.Right,
        Visible = false
    };
    private IconButton scheduleButton = new() { Text = "🕒", Dock = DockStyle.Right, Width = 40, Font = new Font("Segoe UI Emoji", 12f) };
    private System.Windows.Forms.Timer scheduleTimer = new() { Interval = 15000 };
    private HashSet<string> sendingScheduled = new();
    private IconButton templatesButton = new() { Text = "📋", Dock = DockStyle.Right, Width = 40, Font = new Font("Segoe UI Emoji", 12f) };
    private IconButton pinsButton = new()
    {
        Width = 56,
        Height = 30,
        Font = new Font("Segoe UI Emoji", 9.5f),
        Anchor = AnchorStyles.Top | AnchorStyles.Right,
        Visible = false
    };
    private ContextMenuStrip pinsMenu = new();
    private List<PinnedMessage> pinnedHere = new();
    private IconButton exportButton = new() { Width = 36, Height = 30, Anchor = AnchorStyles.Top | AnchorStyles.Right };
    private IconButton csvButton = new() { Width = 36, Height = 30, Anchor = AnchorStyles.Top | AnchorStyles.Right };
    private IconButton findButton = new()
    {
        Text = "🔍",
        Width = 36,
        Height = 30,
        Font = new Font("Segoe UI Emoji", 10f),
        Anchor = AnchorStyles.Top | AnchorStyles.Right
    };
    private Panel findBar = new() { Dock = DockStyle.Top, Height = 48, Padding = new Padding(10, 8, 10, 8), Visible = false };
    private TextBox findBox = new() { Dock = DockStyle.Fill, PlaceholderText = "Find in this conversation" };
    private Label findCount = new() { Dock = DockStyle.Right, Width = 110, TextAlign = ContentAlignment.MiddleCenter };
    private IconButton findOlder = new() { Text = "▲", Dock = DockStyle.Right, Width = 34 };
    private IconButton findNewer = new() { Text = "▼", Dock = DockStyle.Right, Width = 34 };
    private IconButton findClose = new() { Text = "✕", Dock = DockStyle.Right, Width = 34 };
    private System.Windows.Forms.Timer findTimer = new() { Interval = 200 };
    private Dictionary<string, string> drafts = AppData.Read<Dictionary<string, string>>("drafts.json");
    private System.Windows.Forms.Timer draftTimer = new() { Interval = 3000 };
    private List<ChatMessage> findMatches = new();
    private int findAt = -1;
    private IconButton emoji = new() { Text = "☺", Dock = DockStyle.Right, Width = 40, Font = new Font("Segoe UI Emoji", 12f) };
    private ToolStripStatusLabel historyStatus = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private ToolStripStatusLabel phoneStatus = new() { TextAlign = ContentAlignment.MiddleRight };
    private ToolStripStatusLabel quietStatus = new() { TextAlign = ContentAlignment.MiddleRight, Visible = false };
    private System.Windows.Forms.Timer quietTimer = new() { Interval = 30000 };
    private NotifyIcon tray = new() { Icon = SystemIcons.Application, Text = "Pelravia", Visible = true };
    private Font titleFont = new("Segoe UI Semibold", 10f);
    private Font bodyFont = new("Segoe UI", 9f);
    private Font smallBold = new("Segoe UI Semibold", 8f);
    private List<Panel> lines = new();
    private List<Panel> gaps = new();
    private BigToolTip toggleTip = new();
    private TwoToneMenuRenderer twoTone = new();
    private List<(Conversation conversation, string reply)> autoReplyTo = new();
    private DateTime lastBackupOffer = DateTime.MinValue;
    private bool suggestOnce = Environment.GetCommandLineArgs().Contains("--suggest-once");
    private DateTime lastActivity = DateTime.MinValue;
    private string lastPhoneText = "";
    private System.Windows.Forms.Timer batteryTimer = new() { Interval = 120000 };

    public MainForm(bool demo, bool openSetup = false, bool startHidden = false)
    {
        this.demo = demo;
        this.openSetup = openSetup;
        this.startHidden = startHidden;
        state = AppState.Load();
        phoneContacts = PhoneContacts.Load();
        if (phoneContacts.Names.Count > 0)
            contactsNote = $"Contacts from iPhone: {phoneContacts.Names.Values.Distinct().Count():N0} (updated {phoneContacts.Fetched:MMM d, h:mm tt})";
        Theme.Set(ArgAfter("--theme") ?? state.Theme);
        Text = demo ? "Pelravia™ (demo data)" : "Pelravia™";
        Size = new Size(1100, 760);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        if (startHidden) { Opacity = 0; ShowInTaskbar = false; }

        left = new Panel { Dock = DockStyle.Fill };
        top = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(10) };

        searchPill = new SearchPill(search) { Dock = DockStyle.Fill };
        top.Controls.Add(searchPill);

        Panel Gap(int w) => new Panel { Width = w, Dock = DockStyle.Right };
        top.Controls.Add(Gap(8));
        top.Controls.Add(newText);
        brand = new CaptionPanel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(12, 10, 12, 10) };
        brandIcon = new CaptionPicture
        {
            SizeMode = PictureBoxSizeMode.CenterImage,
            Dock = DockStyle.Left,
            Width = 44
        };
        brandName = new CaptionLabel
        {
            Text = "Pelravia™",
            Dock = DockStyle.Left,
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 15f),
            Padding = new Padding(6, 0, 10, 2),
            UseMnemonic = false
        };
        menuButton.Dock = DockStyle.Left;
        brand.Controls.Add(menuButton);
        brand.Controls.Add(brandName);
        brand.Controls.Add(brandIcon);
        foreach (var item in new Control[] { searchAllButton, pinsAllButton, templatesTop,
                                             scheduledTop, appearanceTop, autoReplyTop, csvTop })
        {
            brand.Controls.Add(item);
            brand.Controls.Add(Gap(6));
        }
        brand.Controls.Add(backupButton);
        brand.Controls.Add(Gap(6));
        brand.Controls.Add(darkToggle);
        foreach (var caption in captionButtons)
        {
            brand.Controls.Add(caption);
        }
        brand.Resize += (_, _) => captionButtons[0].Left = brand.Width - 138;
        SizeChanged += (_, _) => captionButtons[0].Left = brand.Width - 138;
        // once the window exists, ask not to be framed like a dialog
        HandleCreated += (_, _) =>
        {
            var policy = DWMNCRENDERINGPOLICY.DWMNCRP_ENABLED;
            DwmSetWindowAttribute(Handle, DWMWA_NCRENDERING_POLICY, ref policy, 4);
        };

        left.Controls.Add(convList);
        left.Controls.Add(noResults);
        left.Controls.Add(HSplitter(DockStyle.Top));
        left.Controls.Add(top);

        bottom = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(10) };

        composeBox = new RoundBox(compose) { Dock = DockStyle.Fill };
        bottom.Controls.Add(composeBox);
        bottom.Controls.Add(Gap(6));
        bottom.Controls.Add(micButton);
        bottom.Controls.Add(Gap(6));
        bottom.Controls.Add(templatesButton);
        bottom.Controls.Add(Gap(6));
        bottom.Controls.Add(emoji);
        bottom.Controls.Add(Gap(6));
        bottom.Controls.Add(scheduleButton);
        bottom.Controls.Add(Gap(8));
        bottom.Controls.Add(send);

        right = new Panel { Dock = DockStyle.Fill };
        right.Controls.Add(chat);
        right.Controls.Add(findBar);
        right.Controls.Add(HSplitter(DockStyle.Bottom));
        right.Controls.Add(bottom);
        right.Controls.Add(HSplitter(DockStyle.Top));
        right.Controls.Add(header);

        split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            SplitterWidth = 1
        };
        split.Panel1.Controls.Add(left);
        split.Panel2.Controls.Add(right);
        status = new StatusStrip { ShowItemToolTips = true, SizingGrip = false };
        status.Renderer = new GlossyStatusRenderer();
        status.AutoSize = false;
        status.Height = 30;
        status.Padding = new Padding(8, 0, 8, 0);
        historyStatus.ImageScaling = phoneStatus.ImageScaling = quietStatus.ImageScaling = ToolStripItemImageScaling.None;
        phoneStatus.TextImageRelation = historyStatus.TextImageRelation = quietStatus.TextImageRelation = TextImageRelation.ImageBeforeText;
        autoStatus.Font = licenseStatus.Font = quietStatus.Font = phoneStatus.Font = historyStatus.Font =
            new Font("Segoe UI Semibold", 9f);
        licensing = new Licensing(FixedLicense());
        licensing.StatusChanged += () => BeginInvoke(new Action(UpdateLicenseStatus));
        licenseStatus.Click += (_, _) => Process.Start(new ProcessStartInfo(Licensing.BuyUrl) { UseShellExecute = true });
        historyStatus.ImageAlign = historyStatus.TextAlign = ContentAlignment.MiddleLeft;
        status.Items.AddRange(new ToolStripItem[] { historyStatus, quietStatus, autoStatus, licenseStatus, phoneStatus });
        quietTimer.Tick += (_, _) => { UpdateQuietStatus(); ShowAutoStatus(); };
        quietTimer.Start();
        Controls.Add(split);
        Controls.Add(HSplitter(DockStyle.Bottom));
        Controls.Add(status);
        Controls.Add(HSplitter(DockStyle.Top));
        Controls.Add(brand);
        Icon = AppIcon.Create();
        tray.Icon = Icon;
        RestoreWindowLayout();
        preferredList = state.ListWidth > 0 ? state.ListWidth : 330;
        Load += (_, _) => ColumnResize();
        split.Resize += (_, _) => ColumnResize();
        ResizeEnd += (_, _) => ColumnResize();
        SizeChanged += (_, _) => { if (split.Orientation == Orientation.Horizontal) ColumnResize(); };
        split.SplitterMoved += (_, _) =>
        {
            if (!autoSized)
            {
                if (split.Orientation == Orientation.Vertical)
                {
                    preferredList = split.SplitterDistance;
                    state.ListWidth = preferredList;
                    state.Save();
                }
                else
                {
                    state.ReadHeight = split.Height - split.SplitterDistance;
                    state.Save();
                }
            }
        };
        FormClosing += (_, _) => SaveWindowLayout();
        // measure the filter column before anything is drawn, while the
        // window is still offscreen
        HandleCreated += (_, _) => MeasureLabels(Handle);

        Theme.SetFont(state.FontName, state.TextScale);
        Theme.SetBackground(state.Background);
        ApplyFonts();

        toggleTip.SetToolTip(emoji, "Emoji");
        toggleTip.SetToolTip(micButton, "Speak your text (Win+H)");
        micButton.Click += (_, _) => ToggleDictation();
        micPulse.Tick += (_, _) =>
        {
            micHue = micHue == 160 ? 340 : micHue + 16;
            micButton.Invalidate();
        };
        compose.TextChanged += (_, _) => { ComposeChanged(); ShowSuggestion(); };
        Spelling.Attach(compose);
        // re-check the battery in case the charger was plugged or removed
        batteryTimer.Tick += (_, _) => UpdateConnectionStatus();
        batteryTimer.Start();
        batteryTimer.Tick += (_, _) => UpdateContactsStatus();

        // one test per process run
        Shown += (_, _) => { if (suggestOnce) Marquee.Speak("TEXT MESSAGE: See you at noon. Bring the snacks."); };
        Shown += (_, _) => ShowPromoModal();
        int licenseTicks = 0;
        batteryTimer.Tick += (_, _) =>
        {
            if (licenseTicks++ % 30 == 0 && licensing.NeedsRefresh && state.LicenseKey.Length > 5
                && !licensing.Checking)
            {
                licensing.Check(state.LicenseKey);
            }
        };
        Shown += (_, _) => ShowUpdateModal();

        toggleTip.SetToolTip(newText, "New text");
        toggleTip.SetToolTip(menuButton, "Menu");
        toggleTip.SetToolTip(templatesButton, "Templates");
        toggleTip.SetToolTip(scheduleButton, "Schedule");

        var templateMenu = new ContextMenuStrip();
        templateMenu.Opening += (s, e) =>
        {
            var templates = Templates.Load();
            if (templates.Count == 0)
            {
                e.Cancel = true;
                ShowHelp("Templates", "No saved templates yet.", "Write a message, then choose Save as Template.", 34);
                return;
            }
            templateMenu.Items.Clear();
            for (int i = 0; i < templates.Count; i++)
            {
                var template = templates[i];
                // a highlighted menu row renders the button's caption black
                // against the selection; the hover image carries its own
                // contrast and is what the row shows there
                string hover = Path.Combine(AppData.Folder, "highlight.png");
                var row = Button("   " + template.Caption, hover, 156, 34);
                row.AutoSize = true;
                row.BackColor = Theme.Surface;
                row.ForeColor = Theme.Accent;
                row.Tag = template.Body;
                row.Click += (_, _) =>
                {
                    compose.Text = template.Body;
                    templateMenu.Close();
                    compose.Select();
                    compose.SelectionStart = compose.TextLength;
                };
                int number = i;
                var host = new ToolStripControlHost(row)
                {
                    AutoSize = false,
                    Size = new Size(176, 34),
                    ToolTipText = template.Body.Length > 58 ? template.Body[..58] + "…" : template.Body
                };
                templateMenu.Items.Add(host);
                // a translucent key overprints only the caption, with the
                // background left out at its natural size
                if (number < 9)
                {
                    string name = $"{number + 1}.png";
                    var keyImage = Theme.AssetImage("Templates", name);
                    if (keyImage is not null)
                    {
                        int width = 20 * keyImage.Width / keyImage.Height;
                        var mask = new PictureBox
                        {
                            Image = ColorizedGlyph(keyImage, Color.FromArgb(100, 255, 255, 255), 20 * 3),
                            Size = new Size(width, 20),
                            Location = new Point(row.Width - width - 6, (row.Height - 20) / 2),
                            BackColor = Color.Transparent
                        };
                        int x = mask.Location.X, y = mask.Location.Y;
                        row.Paint += (_, _) =>
                        {
                            var graphics = row.CreateGraphics();
                            graphics.DrawImage(mask.Image, x, y, width, 20);
                        };
                    }
                }
            }
            e.Cancel = false;
        };
        templatesButton.Click += (_, _) => templateMenu.Show(templatesButton, new Point(0, -templateMenu.Height));

        scheduleButton.Click += (_, _) => ScheduleMessage();
        scheduleTimer.Tick += (_, _) => SendDueMessages();

        // the same controls, reached from where the eye already is
        darkToggle.Click += (_, _) => ToggleDark();
        backupButton.Click += (_, _) => ReadFromBackup();
        searchAllButton.Click += (_, _) => ShowSearchAll();
        toggleTip.SetToolTip(searchAllButton, "Search all messages (Ctrl+Shift+A)");
        pinsAllButton.Click += (_, _) => ShowAllPinned();
        autoReplyTop.Click += (_, _) => ToggleAutoReply();
        toggleTip.SetToolTip(pinsAllButton, "All pinned messages");
        toggleTip.SetToolTip(templatesTop, "Templates");
        toggleTip.SetToolTip(scheduledTop, "Scheduled texts");
        toggleTip.SetToolTip(appearanceTop, "Appearance: mode, background, text size, font");
        toggleTip.SetToolTip(csvTop, "Export all messages to CSV");
        templatesTop.Click += (_, _) => templateMenu.Show(templatesTop, new Point(0, -templateMenu.Height));
        scheduledTop.Click += (_, _) => ShowScheduled();
        appearanceTop.Click += (_, _) => ShowAppearance();
        csvTop.Click += (_, _) => ExportCsv();
        BackupTip();

        ChatMessage? overText = null;
        header.MouseMove += (s, e) =>
        {
            var text = MessageAt(e.Location);
            if (text is null) { toggleTip.Visible = false; return; }
            if (!ReferenceEquals(text.Value.message, overText))
            {
                overText = text.Value.message;
                var message = text.Value.message;
                string tip = $"{(message.IsMine ? "You" : "Them")}", time = message.Sent.ToString("ddd M/d/yyyy h:mm:ss tt");
                if (!string.IsNullOrEmpty(message.Sender)) tip += "\n" + message.Sender;
                tip += "\n" + time + (text.Value.forecast ? " (predicted)" : "");
                toggleTip.Title = null;
                toggleTip.Body = tip;
                toggleTip.Show(header, e.X + 18, e.Y);
            }
        };
        header.MouseLeave += (s, e) => { overText = null; toggleTip.Visible = false; };

        header.MouseClick += (s, e) =>
        {
            if (thread is null || suggestionWide) return;
            if (scoll.Visible && e.X > scoll.Left - 6) return;
            var message = MessageAt(e.Location);
            if (message is null) return;
            // any click here starts a fresh multi-selection; double-click
            // still copies one message the way it always has
            multiPicked.Clear();
            multiPicked.Add(message.Value.message.Id);
            if (e.Clicks >= 2)
            {
                var view = WebMessageView.For(message.Value.message);
                Clipboard.SetText(string.IsNullOrEmpty(view.Text) ? view.Caption : view.Text);
                header.Invalidate();
            }
        };
        header.Controls.Add(saveContact);
        header.Controls.Add(findButton);
        header.Controls.Add(exportButton);
        toggleTip.SetToolTip(exportButton, "Print this conversation (or save it as a PDF)");
        exportButton.VisibleChanged += (_, _) => RepositionHeaderControls();
        exportButton.Click += (_, _) => ExportConversation();
        header.Controls.Add(csvButton);
        toggleTip.SetToolTip(csvButton, "Save this conversation as a CSV spreadsheet");
        csvButton.Click += (_, _) => ExportConversation(csv: true);
        header.Controls.Add(pinsButton);
        toggleTip.SetToolTip(pinsButton, "Pinned messages in this conversation");
        pinsButton.VisibleChanged += (_, _) => RepositionHeaderControls();
        pinsMenu.Opening += (_, _) => ShowPinned();
        pinsButton.Click += (_, _) => pinsMenu.Show(pinsButton, new Point(pinsButton.Width - pinsMenu.Width, pinsButton.Height + 2));
        chat.IsPinned = (m) => pinnedHere.Any(p => p.MessageId == m.Id);
        // The shared bubble menu. Opening decides each item from the right-clicked
        // message: a non-empty selection adds copy-selection and save-as-template
        // to the single-message copy, purely additive, never subtracting.
        var messageMenu = new ContextMenuStrip();
        messageMenu.Opening += (_, _) => BuildMessageMenu();
        chat.ContextMenuStrip = messageMenu;
        chat.LinkClicked += (link, message, at) => OpenLink(link, message, at);
        chat.NearTop += LoadOlder;
        chat.NearBottom += LoadNewer;
        // a search field in a glass well, like the compose field in its rounded box
        findFrame = new RoundBox(findBox) { Dock = DockStyle.Fill };
        findBar.Controls.Add(findFrame);
        findBar.Controls.Add(findCount);
        findBar.Controls.Add(findOlder);
        findBar.Controls.Add(new Panel { Width = 4, Dock = DockStyle.Right });
        findBar.Controls.Add(findNewer);
        findBar.Controls.Add(new Panel { Width = 8, Dock = DockStyle.Right });
        findBar.Controls.Add(findClose);
        toggleTip.SetToolTip(findButton, "Find in this conversation (Ctrl+F)");
        toggleTip.SetToolTip(findOlder, "Older match (Enter)");
        toggleTip.SetToolTip(findNewer, "Newer match (Shift+Enter)");
        findButton.Click += (_, _) => ToggleFind();
        findClose.Click += (_, _) => CloseFind();
        findOlder.Click += (_, _) => StepFind(-1);
        findNewer.Click += (_, _) => StepFind(1);
        findTimer.Tick += (_, _) => RunFind();
        findBox.TextChanged += (_, _) =>
        {
            findTimer.Stop();
            findTimer.Interval = findBox.Text.Length < 2 ? 750 : 200;
            findTimer.Start();
        };
        findBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { StepFind(e.Shift ? 1 : -1); e.SuppressKeyPress = e.Handled = true; }
            else if (e.KeyCode == Keys.Escape) { CloseFind(); e.SuppressKeyPress = e.Handled = true; }
        };
        // Alt+1-9 sends the matching template, consumed so it can't type into
        // the box. Only over this form and when it's the active window, so a
        // global hotkey can't hijack those keystrokes while another app is up.
        KeyPreview = true;
        KeyDown += (s, e) =>
        {
            // Ctrl+Shift+A is the global hotkey; keep it from also reaching here
            if (e.Control && e.Shift && e.KeyCode == Keys.A) { ShowSearchAll(); e.SuppressKeyPress = e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.F) { ToggleFind(); e.SuppressKeyPress = e.Handled = true; }
            // Alt+1 … Alt+9: send the matching template, if there is one
            else if (e.Alt && e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9)
            {
                var templates = Templates.Load();
                int index = e.KeyCode - Keys.D1;
                if (index < templates.Count)
                {
                    compose.Text = templates[index].Body;
                    compose.Select();
                    compose.SelectionStart = compose.TextLength;
                    e.SuppressKeyPress = e.Handled = true;
                }
            }
        };
        header.Resize += (_, _) => RepositionHeaderControls();
        header.Paint += (_, _) => RepositionHeaderControls();
        RepositionHeaderControls();
        saveContact.Click += SaveContactClick;

        convList.DrawItem += DrawConversation;
        convList.Resize += (_, _) => FillList();
        // Context menu for the conversation under the right-click: archive,
        // mark read/unread, mark spam, delete. The list shows unarchived
        // threads; restore lives in the All You Text Me window.
        var convMenu = new ContextMenuStrip();
        convMenu.AutoClose = true;
        convMenu.AutoSize = true;
        convMenu.Opening += (s, e) =>
        {
            Conversation? c = RightClickedConversation();
            if (c is null) { e.Cancel = true; return; }
            convMenu.Items.Clear();
            bool read = IsRespondedToLocal(c);
            string markText = read ? "Mark unread" : "Mark read";
            bool spam = actions.IsJunk(c.Key);

            // Archive / Unarchive only applies to the top-bar filter list,
            // which shows unarchived threads. Restore lives in the All You
            // Text Me window, so there it would be a no-op that still unread'd
            // the thread; hide it there.
            if (pendingPickMode is not PendingPickMode.AllYouTextMe)
            {
                convMenu.Items.Add(MenuRow(IsArchivedLocal(c) ? "Unarchive" : "Archive", "archive.png", colorized: true, onClick: () => ApplyActionOne(c, "archive", () => IsArchivedLocal(c) ? actions.Unarchive(c.Key) : actions.Archive(c.Key))));
            }
            convMenu.Items.Add(MenuRow(markText, "read.png", colorized: true, onClick: () => ApplyActionOne(c, "respond", () => read ? actions.MarkUnresponded(c.Key) : actions.MarkResponded(c.Key))));
            convMenu.Items.Add(MenuRow(spam ? "Remove from spam" : "Mark as spam", "spam.png", colorized: true, onClick: () => ApplyActionOne(c, "junk", () => spam ? actions.MarkNotJunk(c.Key) : actions.MarkJunk(c.Key))));
            convMenu.Items.Add(menuSeparator());
            convMenu.Items.Add(MenuRow("Delete", "delete.png", colorized: true, onClick: () => DeleteConversationOne(c), danger: true));
            convMenu.Items[convMenu.Items.Count - 2].Margin = new Padding(0, 6, 0, 6);
            e.Cancel = false;
        };
        convList.ContextMenuStrip = convMenu;

        // Right-click selects the row under the pointer first, so the menu acts
        // on that conversation (and shows it highlighted) rather than the old
        // selection.
        convList.MouseDown += (s, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            int i = convList.IndexFromPoint(e.Location);
            if (i >= 0 && i < shown.Count) convList.SelectedIndex = i;
        };

        convList.SelectedIndexChanged += (s, e) => ConversationChosen();
        searchTimer.Tick += (s, e) => { searchTimer.Stop(); HostContact = null; FillList(); };
        search.TextChanged += (s, e) =>
        {
            searchTimer.Stop();
            searchTimer.Interval = search.Text.Length < 2 ? 750 : 200;
            searchTimer.Start();
        };
        search.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Enter && shown.Count > 0)
            {
                int current = convList.SelectedIndex;
                convList.SelectedIndex = (current < 0 ? 0 : current + 1) % shown.Count;
                e.SuppressKeyPress = true;
            }
        };
        noResults.BringToFront();

        send.Click += (s, e) => Send();
        emoji.Click += (s, e) => ShowEmoji();
        newText.Click += (s, e) => ShowNew();
        compose.TextChanged += (s, e) => UpdateSharedPreview();
        compose.Resize += (s, e) => { if (!suggestionWide) RepositionPreview(); };
        compose.TextChanged += (s, e) => ComposeChanged();
        // Offer the draft again if a copy shows up within a few minutes
        draftTimer.Tick += (s, e) =>
        {
            draftTimer.Stop();
            var draft = AppData.Read<Dictionary<string, string>>("drafts.json");
            if (draft.TryGetValue(PhoneSettings.Load().Address, out var text)
                && compose.Text.Length == 0 && !string.IsNullOrWhiteSpace(text))
                compose.Text = text;
        };
        draftTimer.Start();
        FormClosing += (s, e) =>
        {
            string draftKey = PhoneSettings.Load().Address;
            var drafts = AppData.Read<Dictionary<string, string>>("drafts.json");
            if (string.IsNullOrWhiteSpace(compose.Text)) drafts.Remove(draftKey);
            else drafts[draftKey] = compose.Text;
            AppData.Write("drafts.json", drafts);
        };
        compose.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Enter && !e.Control && !e.Shift)
            {
                // Enter sends only when there is text; this stops Enter from
                // reaching the text box at all, so it can't add a paragraph.
                if (compose.Text.Length > 0) Send();
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Enter && e.Shift)
            {
                // Hand Shift+Enter to the text box as a plain newline so it is
                // not passed on to the autocomplete text beside the box.
                compose.SelectedText = "\n";
                e.SuppressKeyPress = true;
            }
        };

        var mainMenu = new ContextMenuStrip();
        mainMenu.Opening += (s, e) =>
        {
            mainMenu.Items.Clear();
            mainMenu.Items.Add(MenuRow("Search All", onClick: ShowSearchAll));
            mainMenu.Items.Add(MenuRow("Pinned Messages", onClick: ShowAllPinned));
            mainMenu.Items.Add(MenuRow("Templates", onClick: () => templateMenu.Show(menuButton, new Point(0, -templateMenu.Height))));
            mainMenu.Items.Add(MenuRow("Scheduled", onClick: ShowScheduled));
            mainMenu.Items.Add(MenuRow("Appearance and Background...", onClick: ShowAppearance));
            mainMenu.Items.Add(menuSeparator());
            mainMenu.Items.Add(MenuRow("Export as CSV...", onClick: ExportCsv));
            mainMenu.Items.Add(MenuRow("Print Conversation...", onClick: () => ExportConversation()));
            mainMenu.Items.Add(MenuRow("Save Conversation as CSV...", onClick: () => ExportConversation(csv: true)));
            mainMenu.Items.Add(menuSeparator());
            // for reading the real conversations off the device
            mainMenu.Items.Add(MenuRow("Temporary Backup...", onClick: ReadFromBackup));
            mainMenu.Items.Add(MenuRow("Change Phone...", onClick: SetUp));
            mainMenu.Items.Add(MenuRow("Contact List...", onClick: () => new ContactListForm().ShowDialog()));
            mainMenu.Items.Add(menuSeparator());
            mainMenu.Items.Add(MenuRow("Incognito", onClick: Incognito.Toggle));
            mainMenu.Items.Add(MenuRow("Blacked Out Read-Only Mode", onClick: ToggleReadOnly));
            mainMenu.Items.Add(MenuRow("Dump Data", onClick: DumpData));
            var auto = MenuRow(AutoReplyLabel, onClick: ToggleAutoReply);
            mainMenu.Items.Add(auto);
            mainMenu.Items.Add(menuSeparator());
            mainMenu.Items.Add(MenuRow("Sound Cues", onClick: () => ToggleSetting(ref state.SoundCues, "Sound cues", "They play through your sound device and system volume.")));
            mainMenu.Items.Add(MenuRow("Slider Controls Messages", onClick: () => ToggleSetting(ref state.AfterArrivalEnabled, "Slider controls", "Sliding onto this window after each arrival; the top bar shows a warm hint whenever it can do something.", r => r.AssignAfterArrival(state.AfterArrivalEnabled))));
            mainMenu.Items.Add(MenuRow("Predict Incoming Messages", onClick: ToggleForecasts));
            mainMenu.Items.Add(MenuRow("Smart Replies", onClick: ToggleChips));
            mainMenu.Items.Add(MenuRow("Check Phone Battery", onClick: ToggleBattery));
            mainMenu.Items.Add(MenuRow("Check Phone Connection", onClick: ToggleConnection));
            mainMenu.Items.Add(MenuRow("Launch with Windows", onClick: ToggleLaunchWithWindows));
            mainMenu.Items.Add(menuSeparator());
            mainMenu.Items.Add(MenuRow("Get Help", onClick: () => Process.Start(new ProcessStartInfo("mailto:support@texting-help.example?subject=Pelravia+help") { UseShellExecute = true })));
            mainMenu.Items.Add(MenuRow("Tell Everyone...", onClick: () => new MessageTo($"{licensing.Promo?.Text ?? "Pelravia is a free iPhone texting app for Windows 11. It works with a work phone number, no carrier account, for about $17 a year, with no setup after the first run."}\n\n{licensing.Promo?.Link ?? "https://texting-help.example"}", showLiteral: true).ShowDialog(this)));
            mainMenu.Items.Add(MenuRow("Lucky Me Ugh!", onClick: SendRandomMessage));
            mainMenu.Items.Add(MenuRow("My License: Status and Renewal", onClick: () => Process.Start(new ProcessStartInfo(Licensing.MyLicenseUrl) { UseShellExecute = true })));
            mainMenu.Items.Add(MenuRow("Product Updates", onClick: () => new UpdateForm(true).ShowDialog()));
            mainMenu.Items.Add(menuSeparator());
            mainMenu.Items.Add(MenuRow("Exit Pelravia", onClick: () => System.Windows.Forms.Application.Exit()));

            DarkPingBinder.BindAll(mainMenu);
        };

        menuButton.Click += (s, e) => mainMenu.Show(menuButton, new Point(0, menuButton.Height));

        // tray icon: close or minimize keep messages coming in
        var trayMenu = new ContextMenuStrip();
        trayMenu.Opening += (s, e) =>
        {
            trayMenu.Items.Clear();
            string? unread = Unread();
            if (unread is null)
            {
                tray.Text = "Pelravia";
                waitingButton.Image = AppIcon.Waiting(false).ToBitmap();
            }
            else
            {
                tray.Text = $"Pelravia — {unread}";
                waitingButton.Name = unread;
                waitingButton.Image = AppIcon.Waiting(true).ToBitmap();
            }
            trayMenu.Items.Add(waitingButton);
            trayMenu.Items.Add(MenuRow("Incognito", onClick: Incognito.Toggle));
            trayMenu.Items.Add(MenuRow("Restore Pelravia", onClick: RestoreAndActivate));
            trayMenu.Items.Add(MenuRow("Quit Pelravia", onClick: () => System.Windows.Forms.Application.Exit()));
            DarkPingBinder.BindAll(trayMenu);
        };
        tray.ContextMenuStrip = trayMenu;

        // click the tray icon to open it, the common way to get back
        tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) { lastClickTray = DateTime.Now; RestoreAndActivate(); } };

        tray.BalloonTipClicked += (s, e) => RestoreAndActivate();
        tray.BalloonTipClosed += (s, e) => { waitingButton.ClearPending();  Marquee.Hide(); };

        // X means put it away: the window comes back from the tray icon.
        // Closing can happen without a keystroke or a toolbar hover, so send
        // the first hint here in case it has not been shown yet.
        FormClosing += (s, e) =>
        {
            if (e.Cancel || e.CloseReason != CloseReason.UserClosing) return;
            ShowTrayHintOnce();
            WindowState = FormWindowState.Minimized;
            e.Cancel = true;
        };
        Activated += (s, e) => { waitingButton.ClearPending(); Marquee.Hide(); RestoreFromQuiet(); };
        // the watcher only starts for real mode
        Shown += (s, e) =>
        {
            if (demo)
                StartDemo();
            else
                Task.Run(() => StartFolderWatch());

            directContact.LoadThread(null);
        };
        FormClosed += (s, e) =>
        {
            EventLog.Write(EventLog.AppClose, "reason", "form_closed");
            autoReplyReader?.Dispose();
            autoReplyWriter?.Dispose();
            acknowledged?.Dispose();
            readOnlyReader?.Dispose();
            blackoutReader?.Dispose();
            escapeReader?.Dispose();
            favoritesReader?.Dispose();
            escapeTimer?.Dispose();
            powerSettings?.Dispose();
            watcher?.Dispose();
            tray?.Dispose();
        };

        ShowConversation(null, null, true);
    }
}
