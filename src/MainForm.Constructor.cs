/*
 * Builds the entire main window: fields create its controls and timers, and the constructor loads
 * saved state and phone contacts, picks a theme, and assembles the panels by docking. Inside each
 * container the fill control is added first, and the edge-docked controls come after it; among
 * controls docked to the same edge, the last one added sits nearest that edge. Event wiring uses
 * two forms: lambdas that call other MainForm methods, and methods on one Handlers object that
 * carries the form and its start flags. The constructor ends by calling ShowConversation with no
 * conversation, after every handler is attached.
 */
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
    /// <summary>
    /// Starts true before any inbox poll has run.
    /// </summary>
    private bool firstPoll = true;
    private List<Conversation> shown = new();
    /// <summary>
    /// MinValue lies before any real clock time, so no wait is pending at startup.
    /// </summary>
    private DateTime nextContactsTry = DateTime.MinValue;
    /// <summary>
    /// Placeholder text, replaced in the constructor when saved phone contacts are found.
    /// </summary>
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
    /// <summary>
    /// Minimize, maximize and close, in that order; they join the brand panel and are positioned by
    /// PlaceCaptionButtons whenever that panel resizes.
    /// </summary>
    private CaptionButton[] captionButtons =
    {
        new CaptionButton(CaptionButton.Kind.Minimize),
        new CaptionButton(CaptionButton.Kind.Maximize),
        new CaptionButton(CaptionButton.Kind.Close)
    };
    /// <summary>
    /// Rows are painted by DrawConversation at a fixed 58 pixels; with IntegralHeight off, the list
    /// fills its panel exactly instead of shrinking to whole rows.
    /// </summary>
    private ListBox convList = new()
    {
        Dock = DockStyle.Fill,
        DrawMode = DrawMode.OwnerDrawFixed,
        ItemHeight = 58,
        IntegralHeight = false,
        BorderStyle = BorderStyle.None
    };
    private Label noResults = new() { Text = "No matches", Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter, Visible = false };
    /// <summary>
    /// A 200 ms timer; its Tick goes to the Handlers search method.
    /// </summary>
    private System.Windows.Forms.Timer searchTimer = new() { Interval = 200 };
    /// <summary>
    /// Interval is in milliseconds, so 60000 is one minute; nothing in the constructor starts it.
    /// </summary>
    private System.Windows.Forms.Timer backupTimer = new() { Interval = 60000 };
    /// <summary>
    /// 900000 ms is fifteen minutes; nothing in the constructor starts it.
    /// </summary>
    private System.Windows.Forms.Timer cloudTimer = new() { Interval = 900000 };
    /// <summary>
    /// UseMnemonic is off so an ampersand in a title shows as itself instead of underlining the
    /// next letter.
    /// </summary>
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
    /// <summary>
    /// Each 550 ms tick swaps the mic icon between two images while dictation is live.
    /// </summary>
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
    /// <summary>
    /// Every 15 seconds it runs CheckScheduledAsync once started; nothing in the constructor starts
    /// it.
    /// </summary>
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
    /// <summary>
    /// Pins for the open conversation; chat.IsPinned checks each message against this list.
    /// </summary>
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
    /// <summary>
    /// Its interval is reset on every keystroke in the find box, depending on how long the query
    /// is.
    /// </summary>
    private System.Windows.Forms.Timer findTimer = new() { Interval = 200 };
    /// <summary>
    /// Drafts keyed by string are read once, while the form's fields initialize;
    /// SaveDraftsOnClosing is hooked to closing.
    /// </summary>
    private Dictionary<string, string> drafts = AppData.Read<Dictionary<string, string>>("drafts.json");
    private System.Windows.Forms.Timer draftTimer = new() { Interval = 3000 };
    /// <summary>
    /// findAt indexes into findMatches; -1 means no match is selected yet.
    /// </summary>
    private List<ChatMessage> findMatches = new();
    private int findAt = -1;
    private IconButton emoji = new() { Text = "☺", Dock = DockStyle.Right, Width = 40, Font = new Font("Segoe UI Emoji", 12f) };
    private ToolStripStatusLabel historyStatus = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private ToolStripStatusLabel phoneStatus = new() { TextAlign = ContentAlignment.MiddleRight };
    private ToolStripStatusLabel quietStatus = new() { TextAlign = ContentAlignment.MiddleRight, Visible = false };
    /// <summary>
    /// Every 30 seconds it refreshes the quiet status and the auto-reply state.
    /// </summary>
    private System.Windows.Forms.Timer quietTimer = new() { Interval = 30000 };
    /// <summary>
    /// Visible from construction, so the tray icon appears before the window is shown; its generic
    /// icon is replaced with the app icon later in the constructor.
    /// </summary>
    private NotifyIcon tray = new() { Icon = SystemIcons.Application, Text = "Pelravia", Visible = true };
    private Font titleFont = new("Segoe UI Semibold", 10f);
    private Font bodyFont = new("Segoe UI", 9f);
    private Font smallBold = new("Segoe UI Semibold", 8f);
    /// <summary>
    /// Every one-pixel rule made by HSplitter is kept here so the theme can recolour them all.
    /// </summary>
    private List<Panel> lines = new();
    /// <summary>
    /// Every spacer made by the constructor's Gap helper is collected here.
    /// </summary>
    private List<Panel> gaps = new();
    private BigToolTip toggleTip = new();
    private TwoToneMenuRenderer twoTone = new();
    private List<(Conversation conversation, string reply)> autoReplyTo = new();
    private DateTime lastBackupOffer = DateTime.MinValue;
    /// <summary>
    /// True only if one command-line argument equals "--suggest-once" exactly.
    /// </summary>
    private bool suggestOnce = Environment.GetCommandLineArgs().Contains("--suggest-once");
    private DateTime lastActivity = DateTime.MinValue;
    private string lastPhoneText = "";
    /// <summary>
    /// 120000 ms is two minutes; each tick re-reads the battery.
    /// </summary>
    private System.Windows.Forms.Timer batteryTimer = new() { Interval = 120000 };
    private System.Windows.Forms.Timer licenseTimer = new() { Interval = 60000 };

    /// <summary>
    /// demo picks generated data over the real inbox, openSetup and startHidden change how startup
    /// proceeds, and all three are copied into the Handlers object too.
    /// </summary>
    public MainForm(bool demo, bool openSetup = false, bool startHidden = false)
    {
        this.demo = demo;
        this.openSetup = openSetup;
        this.startHidden = startHidden;
        var on = new Handlers { form = this, startHidden = startHidden, openSetup = openSetup, demo = demo };
        // Saved state is loaded before anything reads it, because the theme, list width, fonts and
        // background below all come from it.
        state = AppState.Load();
        phoneContacts = PhoneContacts.Load();
        // Counts distinct names, not numbers: three numbers saved under two names gives "2",
        // formatted with thousands separators alongside the fetch time.
        if (phoneContacts.Names.Count > 0)
            contactsNote = $"Contacts from iPhone: {phoneContacts.Names.Values.Distinct().Count():N0} (updated {phoneContacts.Fetched:MMM d, h:mm tt})";
        // A "--theme" command-line value wins over the saved theme.
        Theme.Set(ArgAfter("--theme") ?? state.Theme);
        Text = demo ? "Pelravia™ (demo data)" : "Pelravia™";
        Size = new Size(1100, 760);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        // Zero opacity plus no taskbar button lets the window be created and shown while
        // invisible.
        if (startHidden) { Opacity = 0; ShowInTaskbar = false; }

        left = new Panel { Dock = DockStyle.Fill };
        top = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(10) };

        searchPill = new SearchPill(search) { Dock = DockStyle.Fill };
        top.Controls.Add(searchPill);

        // Spacer docked right, recorded in gaps; width in pixels.
        Panel Gap(int w) { var g = new Panel { Width = w, Dock = DockStyle.Right }; gaps.Add(g); return g; }
        top.Controls.Add(Gap(8));
        // Added after the fill pill, so it docks first: New sits at the far right, the 8-pixel gap
        // beside it, and the search pill takes the rest.
        top.Controls.Add(newText);
        brand = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(12, 10, 12, 10) };
        brandIcon = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.CenterImage,
            Dock = DockStyle.Left,
            Width = 44
        };
        brandName = new Label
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
        // Left-docked, last added goes furthest left: icon, then name, then the menu button.
        brand.Controls.Add(brandIcon);
        // Right-docked, later additions sit further right, so searchAllButton is the leftmost of
        // these and darkToggle, added after them, is the rightmost docked button.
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
        brand.Resize += (_, _) => PlaceCaptionButtons();
        // Theming waits for the handle, as does UpdateMinimumSize further down; both run in the
        // order they were subscribed.
        HandleCreated += (_, _) => ApplyTheme();

        left.Controls.Add(convList);
        left.Controls.Add(noResults);
        left.Controls.Add(HSplitter(DockStyle.Top));
        // Added last, so the top bar takes the top edge, then a rule, then the no-results label,
        // and the list fills what remains.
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
        // Left to right: compose field, mic, templates, emoji, schedule and Send at the far right,
        // with spacers between them.
        bottom.Controls.Add(send);

        right = new Panel { Dock = DockStyle.Fill };
        right.Controls.Add(chat);
        right.Controls.Add(findBar);
        right.Controls.Add(HSplitter(DockStyle.Bottom));
        right.Controls.Add(bottom);
        right.Controls.Add(HSplitter(DockStyle.Top));
        // The header is added last, so it takes the top edge with a rule beneath it; the bottom
        // panel sits at the bottom with its rule above it; the find bar sits under the header
        // rule, and the chat fills the middle.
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
        // AutoSize is turned off so the fixed 30-pixel height is kept.
        status.AutoSize = false;
        status.Height = 30;
        status.Padding = new Padding(8, 0, 8, 0);
        historyStatus.ImageScaling = phoneStatus.ImageScaling = quietStatus.ImageScaling = ToolStripItemImageScaling.None;
        phoneStatus.TextImageRelation = historyStatus.TextImageRelation = quietStatus.TextImageRelation = TextImageRelation.ImageBeforeText;
        autoStatus.Font = licenseStatus.Font = quietStatus.Font = phoneStatus.Font = historyStatus.Font =
            new Font("Segoe UI Semibold", 9f);
        licensing = new Licensing(FixedLicense());
        // BeginInvoke runs UpdateLicense on the window's thread, so the status can change from any
        // thread.
        licensing.StatusChanged += () => BeginInvoke(new Action(UpdateLicense));
        licenseStatus.Click += (_, _) => ShowLicense(null);
        Shown += (_, _) => { UpdateLicense(); AnnounceLicense(); };
        historyStatus.ImageAlign = historyStatus.TextAlign = ContentAlignment.MiddleLeft;
        // historyStatus has Spring set, so it takes the spare width on the left and the rest line
        // up after it.
        status.Items.AddRange(new ToolStripItem[] { historyStatus, quietStatus, autoStatus, licenseStatus, phoneStatus });
        quietTimer.Tick += (_, _) => { UpdateQuietStatus(); UpdateAutoReply(); };
        quietTimer.Start();
        Controls.Add(split);
        Controls.Add(HSplitter(DockStyle.Bottom));
        Controls.Add(status);
        Controls.Add(HSplitter(DockStyle.Top));
        // Brand goes at the very top with a rule under it, status at the very bottom with a rule
        // over it, and the split container fills between them.
        Controls.Add(brand);
        Icon = AppIcon.Create();
        tray.Icon = Icon;
        RestoreWindowLayout();
        // Falls back to 330 pixels when no positive width was saved.
        preferredList = state.ListWidth > 0 ? state.ListWidth : 330;
        Load += (_, _) => FitPanels();
        split.Resize += (_, _) => FitPanels();
        ResizeEnd += (_, _) => FitPanels();
        split.SplitterMoved += (_, _) =>
        {
            // Moves that happen while fitting is set are ignored, so only moves made outside
            // FitPanels become the preferred width; each recorded move writes state to disk
            // immediately.
            if (!fitting)
            {
                preferredList = split.SplitterDistance;
                state.ListWidth = preferredList;
                state.Save();
            }
        };
        // Layout is saved first among the closing handlers; drafts and hide-to-tray are subscribed
        // later and so run after it.
        FormClosing += (_, _) => SaveWindowLayout();
        // measure the filter column before anything is drawn, while the
        // window is still offscreen
        HandleCreated += (_, _) => UpdateMinimumSize();

        Theme.SetFont(state.FontName, state.TextScale);
        Theme.SetBackground(state.Background);
        // Fonts are applied after Theme.SetFont, so they use the saved font name and text scale.
        ApplyFonts();

        toggleTip.SetToolTip(emoji, "Emoji");
        toggleTip.SetToolTip(micButton, "Speak your text (Win+H)");
        micButton.Click += async (_, _) => await ToggleDictationAsync();
        // micPhase flips on each tick, alternating "miclive2" and "miclive".
        micPulse.Tick += (_, _) => SetMicIcon((micPhase = !micPhase) ? "miclive2" : "miclive");
        Spelling.Attach(compose);
        // re-check the battery in case the charger was plugged or removed
        batteryTimer.Tick += async (_, _) => await RefreshBatteryAsync();
        batteryTimer.Start();
        // Started here, but it has no Tick handler in this constructor.
        licenseTimer.Start();

        toggleTip.SetToolTip(newText, "New text");
        toggleTip.SetToolTip(menuButton, "Menu");
        toggleTip.SetToolTip(templatesButton, "Templates");
        toggleTip.SetToolTip(scheduleButton, "Schedule");

        scheduleButton.Click += (_, _) => ScheduleCurrent();
        // Only the handler is attached here; the timer is not started in the constructor.
        scheduleTimer.Tick += async (_, _) => await CheckScheduledAsync();

        // the same controls, reached from where the eye already is
        darkToggle.Click += (_, _) => SetTheme(Theme.Dark ? "light" : "dark");
        backupButton.Click += (_, _) => ShowBackupWindow();
        searchAllButton.Click += (_, _) => OpenArchiveSearch();
        toggleTip.SetToolTip(searchAllButton, "Search all messages (Ctrl+Shift+A)");
        pinsAllButton.Click += (_, _) => ShowAllPinned();
        autoReplyTop.Click += (_, _) => ShowAutoReply();
        toggleTip.SetToolTip(pinsAllButton, "All pinned messages");
        toggleTip.SetToolTip(templatesTop, "Templates");
        toggleTip.SetToolTip(scheduledTop, "Scheduled texts");
        toggleTip.SetToolTip(appearanceTop, "Appearance: mode, background, text size, font");
        toggleTip.SetToolTip(csvTop, "Export all messages to CSV");
        scheduledTop.Click += (_, _) => ShowScheduled();
        appearanceTop.Click += (_, _) => ShowAppearance();
        csvTop.Click += async (_, _) => await ExportAllCsvAsync();
        BackupTip();

        header.Controls.Add(saveContact);
        header.Controls.Add(findButton);
        header.Controls.Add(exportButton);
        toggleTip.SetToolTip(exportButton, "Print this conversation (or save it as a PDF)");
        exportButton.VisibleChanged += (_, _) => PlaceHeaderButtons();
        // Does nothing while no conversation is open; the CSV button below passes true to the same
        // export call.
        exportButton.Click += async (_, _) => { if (current != null) await ExportAsync(current); };
        header.Controls.Add(csvButton);
        toggleTip.SetToolTip(csvButton, "Save this conversation as a CSV spreadsheet");
        csvButton.Click += async (_, _) => { if (current != null) await ExportAsync(current, true); };
        header.Controls.Add(pinsButton);
        toggleTip.SetToolTip(pinsButton, "Pinned messages in this conversation");
        pinsButton.VisibleChanged += (_, _) => PlaceHeaderButtons();
        pinsMenu.Opening += (_, _) => ShowPinned();
        // Aligns the menu's right edge with the button's and drops it 2 pixels below: a 56-wide
        // button and a 200-wide menu put it at x = -144.
        pinsButton.Click += (_, _) => pinsMenu.Show(pinsButton, new Point(pinsButton.Width - pinsMenu.Width, pinsButton.Height + 2));
        chat.IsPinned = (m) => pinnedHere.Any(p => PinnedMessages.Matches(p, m));
        chat.LinkClicked += (link, message, at) => OpenLink(link, message, at);
        // Scrolling near either end asks for older or newer messages.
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
        // Left to right: find box, match count, older, a 4-pixel gap, newer, an 8-pixel gap,
        // close.
        findBar.Controls.Add(findClose);
        toggleTip.SetToolTip(findButton, "Find in this conversation (Ctrl+F)");
        toggleTip.SetToolTip(findOlder, "Older match (Enter)");
        toggleTip.SetToolTip(findNewer, "Newer match (Shift+Enter)");
        findButton.Click += (_, _) => OpenFind();
        findClose.Click += (_, _) => CloseFind();
        findOlder.Click += (_, _) => FindStep(-1);
        findNewer.Click += (_, _) => FindStep(1);
        // Acts as a one-shot: it stops itself, so each pause in typing runs one search.
        findTimer.Tick += (_, _) => { findTimer.Stop(); RunFind(); };
        findBox.TextChanged += (_, _) =>
        {
            findTimer.Stop();
            // With 0 or 1 characters it waits 750 ms, so a short query is only searched after a
            // longer pause; from 2 characters it waits 200 ms.
            findTimer.Interval = findBox.Text.Length < 2 ? 750 : 200;
            findTimer.Start();
        };
        findBox.KeyDown += (_, e) =>
        {
            // Enter steps to an older match (-1) and Shift+Enter to a newer one (+1); setting
            // SuppressKeyPress keeps the key from reaching the box.
            if (e.KeyCode == Keys.Enter) { FindStep(e.Shift ? 1 : -1); e.SuppressKeyPress = e.Handled = true; }
            else if (e.KeyCode == Keys.Escape) { CloseFind(); e.SuppressKeyPress = e.Handled = true; }
        };
        // Alt+1-9 sends the matching template, consumed so it can't type into
        // the box. Only over this form and when it's the active window, so a
        // global hotkey can't hijack those keystrokes while another app is up.
        KeyPreview = true;
        // With KeyPreview set, this runs before the focused control sees the key, and each handled
        // shortcut is suppressed there.
        KeyDown += (s, e) =>
        {
            // Ctrl+Shift+A is the global hotkey; keep it from also reaching here
            if (e.Control && e.Shift && e.KeyCode == Keys.A) { OpenArchiveSearch(); e.SuppressKeyPress = e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.F) { OpenFind(); e.SuppressKeyPress = e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.K) { QuickJump(); e.SuppressKeyPress = e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.N) { StartNewText(); e.SuppressKeyPress = e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.P && current != null) { _ = ExportAsync(current); e.SuppressKeyPress = e.Handled = true; }
            else if (e.Alt && e.KeyCode is Keys.Up or Keys.Down) { StepConversation(e.KeyCode == Keys.Up ? -1 : 1); e.SuppressKeyPress = e.Handled = true; }
            else if (e.KeyCode == Keys.F1) { ShowShortcuts(); e.SuppressKeyPress = e.Handled = true; }
            // Alt+1 … Alt+9: send the matching template, if there is one
            else if (e.Alt && e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9)
            {
                var templates = Templates.Load();
                // Templates are reloaded on every press; Alt+1 gives index 0 and Alt+3 gives index
                // 2.
                int index = e.KeyCode - Keys.D1;
                // When the template list is too short the key is not suppressed and passes on
                // unchanged.
                if (index < templates.Count)
                {
                    // Replaces the compose text and puts the caret at its end; this handler does
                    // not send the text.
                    compose.Text = templates[index];
                    compose.Select();
                    compose.SelectionStart = compose.TextLength;
                    e.SuppressKeyPress = e.Handled = true;
                }
            }
        };
        header.Resize += (_, _) => PlaceHeaderButtons();
        // The buttons are placed again on each resize and paint, and once immediately below.
        header.Paint += (_, _) => PlaceHeaderButtons();
        header.Paint += on.PaintHeaderAvatar;
        PlaceHeaderButtons();
        saveContact.Click += on.SaveContactClicked;

        convList.DrawItem += DrawConversation;
        convList.Resize += on.ConversationListResized;
        convList.MouseDown += on.ConversationListMouseDown;
        convList.SelectedIndexChanged += on.ConversationSelected;
        searchTimer.Tick += on.SearchTimerTick;
        search.TextChanged += on.SearchTextChanged;
        search.KeyDown += on.SearchKeyDown;
        // Raises the label above the list in z-order so it is not hidden beneath it.
        noResults.BringToFront();

        send.Click += on.SendClicked;
        emoji.Click += on.EmojiClicked;
        newText.Click += on.NewTextClicked;
        compose.TextChanged += on.ComposeTextChanged;
        compose.Resize += on.ComposeResized;
        // Both TextChanged handlers run on every edit, in the order they are subscribed.
        compose.TextChanged += on.KeepDraft;
        draftTimer.Tick += on.DraftTimerTick;
        draftTimer.Start();
        FormClosing += on.SaveDraftsOnClosing;
        compose.KeyDown += on.ComposeKeyDown;

        BuildControls(on);
        tray.MouseClick += on.TrayMouseClick;
        tray.BalloonTipClicked += on.BalloonClicked;
        tray.BalloonTipClosed += on.BalloonClosed;
        // Hide-to-tray is subscribed after the layout and draft savers, so it runs after them.
        FormClosing += on.HideToTrayOnClosing;
        Activated += on.FormActivated;
        Shown += on.FormShown;
        FormClosed += on.CleanUpOnClosed;

        // Runs last, once every handler and control is in place.
        ShowConversation(null, null, true);
    }

    /// <summary>A one-pixel rule between the window's parts, coloured by ApplyTheme.</summary>
    private Panel HSplitter(DockStyle dock)
    {
        // One pixel tall, because callers dock it to the top or bottom; it is recorded in lines
        // for recolouring.
        var line = new Panel { Dock = dock, Height = 1 };
        lines.Add(line);
        return line;
    }

    /// <summary>The constructor's event handlers hold the window and how it was started.</summary>
    private sealed partial class Handlers
    {
        /// <summary>
        /// The null! initializer quiets the nullable warning; the constructor's object initializer
        /// sets the form right after creation.
        /// </summary>
        internal MainForm form = null!;
        internal bool startHidden, openSetup, demo;
    }
}
