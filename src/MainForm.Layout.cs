namespace Pelravia;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns the value after the first exact match of name, or null when name is missing or last.
    /// Example: [app, "--x", "5"] with "--x" gives "5".
    /// </summary>
    private static string? ArgAfter(string name)
    {
        var a = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(a, name);
        return i < 0 || i + 1 >= a.Length ? null : a[i + 1];
    }

    /// <summary>
    /// Saved bounds are used only if there are exactly four values, the size is at least 500 by
    /// 350, and some screen's working area overlaps them by at least 200 by 100. Otherwise the
    /// default start position stays. The maximized flag is applied either way.
    /// </summary>
    private void RestoreWindowLayout()
    {
        int[] b = state.WindowBounds;
        if (b is { Length: 4 } && b[2] >= 500 && b[3] >= 350)
        {
            var r = new Rectangle(b[0], b[1], b[2], b[3]);
            if (Screen.AllScreens.Any(s =>
            {
                Rectangle x = Rectangle.Intersect(s.WorkingArea, r);
                return x.Width >= 200 && x.Height >= 100;
            }))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
            }
        }

        if (state.WindowMaximized)
            WindowState = lastWindowState = FormWindowState.Maximized;
        // SaveWindowLayout writes nothing until this is set, so the stored layout can't be
        // replaced before it has been read back.
        layoutRestored = true;
    }

    /// <summary>
    /// Leaves room for every bottom-bar control except the compose box, plus padding and 200
    /// logical pixels for the compose box.
    /// </summary>
    private int RightMin() =>
        bottom.Controls.Cast<Control>().Where(c => c != composeBox).Sum(c => c.Width)
        + bottom.Padding.Horizontal + LogicalToDeviceUnits(200);

    private int LeftMin => LogicalToDeviceUnits(200);

    private void FitPanels()
    {
        if (split.Width <= 0) return;
        int available = split.Width - split.SplitterWidth;
        // The upper bound is raised to at least LeftMin so Math.Clamp, which throws when min
        // exceeds max, still works in a narrow window. Example: split 1000, splitter 4, RightMin
        // 500 gives a range of 200 to 496, so a preferred 600 becomes 496.
        int target = Math.Clamp(preferredList, LeftMin, Math.Max(LeftMin, available - RightMin()));
        if (split.SplitterDistance == target) return;
        fitting = true;
        // A setter exception is swallowed and the splitter keeps its old position. The finally
        // clears fitting even then, so the flag is true only while this assignment runs.
        try { split.SplitterDistance = target; }
        catch { }
        finally { fitting = false; }
    }

    private void UpdateMinimumSize()
    {
        if (!IsHandleCreated) return;
        int headerMin = brand.Padding.Horizontal
            + brand.Controls.Cast<Control>().Where(c => c is not CaptionButton && c.Visible).Sum(c => c.Width)
            + LogicalToDeviceUnits(24);
        int appMin = LeftMin + split.SplitterWidth + RightMin();
        // MinimumSize applies to the whole window, but the widths above are client widths, so the
        // frame thickness is added. Example: Width 1016 with client 1000 adds 16.
        int extra = Width - ClientSize.Width;
        MinimumSize = new Size(Math.Max(headerMin, appMin) + extra, LogicalToDeviceUnits(520));
        // Re-fit because RightMin may have changed.
        FitPanels();
    }

    private void SaveWindowLayout()
    {
        // Nothing is saved before restoring, while minimized, or without a handle.
        if (!layoutRestored || WindowState == FormWindowState.Minimized || !IsHandleCreated) return;
        // When maximized, RestoreBounds holds the normal-size rectangle, so the saved bounds are
        // never the maximized ones.
        Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        state.WindowBounds = [b.X, b.Y, b.Width, b.Height];
        state.WindowMaximized = WindowState == FormWindowState.Maximized;
        state.ListWidth = preferredList;
        state.Save();
    }

    private void ExitApp()
    {
        if (state.ConfirmExit && !ConfirmExit()) return;
        Program.Log("Exit chosen from the menu");
        // This marks the Close as a real exit, unlike the ✕ that the dialog text says keeps the
        // app in the tray.
        exiting = true;
        Close();
    }

    private bool ConfirmExit()
    {
        // Waiting schedules are counted only to warn about them. Zero leaves that clause out, and
        // exactly one uses the singular "text".
        int waiting = ScheduleStore.Load().Count(s => s.Status == "Waiting");
        var exit = new TaskDialogButton("Exit Pelravia", allowCloseDialog: true);
        var keep = new TaskDialogButton("Keep running", allowCloseDialog: true);
        var page = new TaskDialogPage
        {
            Caption = "Pelravia",
            Heading = "Exit Pelravia?",
            Text = "New texts and pop-ups stop reaching this PC until you open Pelravia again"
                + (waiting <= 0 ? "" : $", and your {waiting} scheduled text{(waiting == 1 ? "" : "s")} won't be sent")
                + ".\n\nTo keep it running in the tray, close the window with ✕ instead.",
            Icon = TaskDialogIcon.Warning,
            Buttons = { exit, keep },
            DefaultButton = keep,
            Verification = new TaskDialogVerificationCheckBox("Don't ask again") { Checked = false }
        };
        TaskDialogButton pressed = Visible
            ? TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner)
            : TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterOwner);
        // "Don't ask again" counts only together with Exit. Ticking it and choosing Keep running
        // changes nothing.
        if (pressed == exit && page.Verification.Checked) { state.ConfirmExit = false; state.Save(); }
        return pressed == exit;
    }

    private void ApplyTheme()
    {
        BackColor = Theme.Back;
        foreach (Control c in new Control[] { top, bottom, header, status, brand })
            c.BackColor = Theme.Chrome;
        foreach (CaptionButton b in captionButtons)
        {
            b.BackColor = Theme.Chrome;
            b.ForeColor = Theme.ChromeText;
            b.Invalidate();
        }
        status.Invalidate();
        // The old image is disposed only after its replacement is assigned, so the control never
        // holds a disposed image.
        Image? old = historyStatus.Image;
        historyStatus.Image = Icons.Draw("clock", LogicalToDeviceUnits(18), Icons.Style.Glossy, Theme.Text, Theme.Dark);
        old?.Dispose();
        brandName.ForeColor = Theme.ChromeText;
        searchPill.ApplyTheme();
        mutedIcon?.Dispose();
        mutedIcon = null;
        foreach (Panel p in gaps) p.BackColor = Theme.Chrome;
        foreach (Panel p in lines) p.BackColor = Theme.Edge;
        split.BackColor = Theme.Edge;
        foreach (Control c in new Control[] { split.Panel2, right }) c.BackColor = Theme.Back;
        foreach (Control c in new Control[] { split.Panel1, left, convList, noResults }) c.BackColor = Theme.ChatBack;
        header.ForeColor = historyStatus.ForeColor = phoneStatus.ForeColor = quietStatus.ForeColor
            = autoStatus.ForeColor = licenseStatus.ForeColor = Theme.ChromeText;
        noResults.ForeColor = Theme.SubText;
        composeBox.ApplyTheme();
        Theme.IconButtons(micButton, backupButton, searchAllButton, pinsAllButton, autoReplyTop, templatesTop, scheduledTop, appearanceTop, csvTop, newText, menuButton, send, emoji, saveContact, darkToggle, scheduleButton, templatesButton,
                          findButton, exportButton, csvButton, pinsButton, findOlder, findNewer, findClose);
        findBar.BackColor = Theme.Chrome;
        findCount.ForeColor = Theme.ChromeText;
        findFrame.ApplyTheme();
        ApplyIcons();
        toggleTip.SetToolTip(darkToggle, Theme.Dark ? "Light mode" : "Dark mode");
        Theme.ScrollBars(convList);
        Theme.ScrollBars(compose);
        Theme.TitleBar(this);
        chat.ApplyTheme();
        convList.Invalidate();
        Invalidate(true);
    }

    private void ApplyFonts()
    {
        titleFont = Theme.Reading(10, true);
        bodyFont = Theme.Reading(9, false);
        smallBold = Theme.Reading(8, true);
        // Row height is both text lines plus 20 px of spacing, capped at 255. Example: title 17
        // and body 15 give 52.
        convList.ItemHeight = Math.Min(255, 7 + titleFont.Height + 3 + bodyFont.Height + 10);
        search.Font = Theme.Reading(10);
        compose.Font = Theme.Reading(10.5f);
        header.Font = Theme.Reading(12, true);
        header.Height = Math.Max(LogicalToDeviceUnits(56), header.Font.Height + 24);
        header.Padding = new Padding(LogicalToDeviceUnits(14) + HeaderAvatarSize + LogicalToDeviceUnits(10), 0, 0, 0);
        top.Height = LogicalToDeviceUnits(58);
        PlaceHeaderButtons();
        FitCompose();
        chat.ApplyFonts();
        convList.Invalidate();
    }

    private void SetFont(string? name, double? scale)
    {
        // A null argument keeps the stored value, so font and scale can be changed separately.
        state.FontName = name ?? state.FontName;
        state.TextScale = scale ?? state.TextScale;
        state.Save();
        Theme.SetFont(state.FontName, state.TextScale);
        Theme.SetBackground(state.Background);
        ApplyFonts();
    }

    private void ApplyIcons()
    {
        RestyleIconButton(newText, "new", IconSize);
        RestyleIconButton(menuButton, "menu", IconSize);
        // The dot is painted onto the image RestyleIconButton just set, so it must follow that
        // call. It takes 36% of the width at the top right. Example: a 24 px image gets an 8.64 px
        // dot.
        if (menuDot && menuButton.Image is { } mb)
        {
            using var g = Graphics.FromImage(mb);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float d = mb.Width * 0.36f;
            var dot = new RectangleF(mb.Width - d - 0.5f, 0.5f, d, d);
            using (var fill = new SolidBrush(Color.FromArgb(255, 59, 48))) g.FillEllipse(fill, dot);
            using var ring = new Pen(Color.White, Math.Max(1.2f, mb.Width / 22f));
            g.DrawEllipse(ring, dot);
        }
        RestyleIconButton(darkToggle, Theme.Dark ? "sun" : "moon", IconSize);
        RestyleIconButton(backupButton, "backup", IconSize);
        RestyleIconButton(searchAllButton, "searchall", IconSize);
        RestyleIconButton(pinsAllButton, "pinsearch", IconSize);
        RestyleIconButton(autoReplyTop, "autoreply", IconSize);
        // Same overlay as the menu dot: green, at 34% of the width, shown only while auto-reply is
        // active.
        if (state.AutoReply.Active && autoReplyTop.Image is { } ar)
        {
            using var g = Graphics.FromImage(ar);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float d = ar.Width * 0.34f;
            var dot = new RectangleF(ar.Width - d - 0.5f, 0.5f, d, d);
            using (var fill = new SolidBrush(Color.FromArgb(52, 199, 89))) g.FillEllipse(fill, dot);
            using var ring = new Pen(Color.White, Math.Max(1.2f, ar.Width / 22f));
            g.DrawEllipse(ring, dot);
        }
        toggleTip.SetToolTip(autoReplyTop, state.AutoReply.Active
            ? "Auto-reply: " + state.AutoReply.Describe() : "Auto-reply while you're away");
        RestyleIconButton(templatesTop, "template", IconSize);
        RestyleIconButton(scheduledTop, "clock", IconSize);
        RestyleIconButton(appearanceTop, "palette", IconSize);
        RestyleIconButton(csvTop, "csv", IconSize);
        Image? oldBrand = brandIcon.Image;
        brandIcon.Image = AppIcon.Draw(Scaled(42));
        oldBrand?.Dispose();
        RestyleIconButton(micButton, "mic", IconSize);
        SetMicIcon(listening ? "miclive" : "mic");
        RestyleIconButton(templatesButton, "template", IconSize);
        RestyleIconButton(emoji, "emoji", IconSize);
        RestyleIconButton(scheduleButton, "clock", IconSize);
        RestyleIconButton(send, "send", IconSize, "Send");
        RestyleIconButton(findButton, "search", IconSize);
        RestyleIconButton(exportButton, "print", IconSize);
        RestyleIconButton(csvButton, "csv", IconSize);
        RestyleIconButton(pinsButton, "pin", IconSize);
        RestyleIconButton(saveContact, "contact", IconSize, "Save Contact");
        foreach (IconButton b in new[] { findButton, exportButton, csvButton, pinsButton, saveContact })
            b.Height = Scaled(46);
        brand.Height = Scaled(62);
        brandIcon.Width = Scaled(48);
        PlaceHeaderButtons();
        UpdateMinimumSize();
    }

    private void PlaceHeaderButtons()
    {
        int gap = LogicalToDeviceUnits(8);
        findButton.Location = new Point(header.ClientSize.Width - findButton.Width - LogicalToDeviceUnits(12),
                                        (header.Height - findButton.Height) / 2);
        exportButton.Location = new Point(findButton.Left - exportButton.Width - gap,
                                          (header.Height - exportButton.Height) / 2);
        csvButton.Location = new Point(exportButton.Left - csvButton.Width - gap,
                                       (header.Height - csvButton.Height) / 2);
        // When the export button is hidden, pins sits next to find instead of next to csv.
        int pinAnchor = exportButton.Visible ? csvButton.Left : findButton.Left;
        pinsButton.Location = new Point(pinAnchor - pinsButton.Width - gap, (header.Height - pinsButton.Height) / 2);
        // Save contact takes the pins button's place when pins is hidden.
        saveContact.Location = new Point((pinsButton.Visible ? pinsButton.Left : pinAnchor) - saveContact.Width - gap,
                                         (header.Height - saveContact.Height) / 2);
    }

    private void FitCompose()
    {
        // Kept at 50 or more so measuring still works when the box is collapsed.
        int textWidth = Math.Max(50, compose.ClientSize.Width - 8);
        // A trailing newline adds no height when measured, so an "x" stands in for the empty last
        // line. Empty text is measured as one line.
        string measured = compose.Text.Length == 0 ? "x" : compose.Text + (compose.Text.EndsWith("\n") ? "x" : "");
        int content = TextRenderer.MeasureText(measured, compose.Font,
            new Size(textWidth, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 10;
        int min = compose.Font.Height * 2 + 10;
        // The box grows with its text up to two fifths of the client height and never shrinks
        // below two lines. Example: font 20 and client 900 give a range of 50 to 360.
        int max = Math.Max(min, ClientSize.Height * 2 / 5);
        int wanted = Math.Clamp(content, min, max) + composeBox.Padding.Vertical + bottom.Padding.Vertical;
        int tight = Math.Max(LogicalToDeviceUnits(44), min);
        foreach (IconButton tile in new[] { micButton, templatesButton, emoji, scheduleButton, send })
            tile.ContentHeight = tight;
        if (bottom.Height != wanted) bottom.Height = wanted;
        if (compose.Focused) compose.ScrollToCaret();
    }

    private void SetTheme(string mode)
    {
        state.Theme = mode;
        state.Save();
        Theme.Set(mode);
        // Runs after Theme.Set so Mode and Dark already reflect the new choice.
        Application.SetColorMode(Theme.Mode == "system" ? SystemColorMode.System
            : Theme.Dark ? SystemColorMode.Dark : SystemColorMode.Classic);
        ApplyTheme();
    }

    private ToolStripMenuItem StartWithWindowsItem()
    {
        var item = new ToolStripMenuItem("Start with Windows") { Checked = SafeStartupEnabled() };
        item.Click += (_, _) =>
        {
            try { Startup.Enabled = !item.Checked; }
            catch (Exception ex) { MessageBox.Show(this, "Couldn't change it: " + ex.Message, "Pelravia"); }
        };
        return item;
    }

    private static bool SafeStartupEnabled()
    {
        // Any error reading the setting counts as off, so building the menu never fails.
        try { return Startup.Enabled; } catch { return false; }
    }

    private void FillMainMenu(ContextMenuStrip m)
    {
        // Rebuilt on every opening so connection state and check marks are current.
        m.Items.Clear();
        m.Items.Add("Set up…", null, async (_, _) => await RunSetupAsync(false));
        bool connected = link != null;
        m.Items.Add(new ToolStripMenuItem(connected ? "Bluetooth (Connected)" : "Bluetooth (Not Connected)",
            null, (_, _) => { using var w = new BluetoothCheckWindow(() => phoneStatus.Text); w.ShowDialog(this); })
        {
            Tag = connected ? Color.FromArgb(30, 150, 60) : Color.FromArgb(214, 40, 40),
            ToolTipText = connected ? null : "Click to find out why and fix it"
        });
        m.Renderer = twoTone;
        var startup = StartWithWindowsItem();
        startup.Text = "Start Pelravia with Windows";
        m.Items.Add(startup);
        m.Items.Add(SoundMenu());
        m.Items.Add("Tray notification…", null, (_, _) => ShowTrayNotification());
        m.Items.Add("Quiet hours…", null, (_, _) =>
        {
            using var w = new QuietHoursDialog(state.Quiet);
            if (w.ShowDialog(this) != DialogResult.OK) return;
            state.Quiet = w.Result;
            state.Save();
            UpdateQuietStatus();
        });
        var batteryMenu = new ToolStripMenuItem("New-text checks");
        batteryMenu.DropDownItems.Add(new ToolStripMenuItem("Fast (every 1.5 to 4 seconds)", null, (_, _) => { state.BatterySaver = false; state.Save(); })
            { Checked = !state.BatterySaver });
        batteryMenu.DropDownItems.Add(new ToolStripMenuItem("iPhone battery saver (every 10 seconds)", null, (_, _) => { state.BatterySaver = true; state.Save(); })
            { Checked = state.BatterySaver });
        m.Items.Add(batteryMenu);
        m.Items.Add("Backup…", null, (_, _) => ShowBackupSettings());
        m.Items.Add(new ToolStripSeparator());
        // Posted to run after the click handler has returned.
        m.Items.Add("Tour Pelravia", null, (_, _) => BeginInvoke(new Action(() => StartTour())));
        m.Items.Add("Keyboard shortcuts", null, (_, _) => BeginInvoke(new Action(ShowShortcuts)));
        m.Items.Add("License…", null, (_, _) => BeginInvoke(new Action(() => ShowLicense(null))));
        m.Items.Add("Send Feedback", null, (_, _) => SendFeedback());
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Exit Pelravia", null, (_, _) => ExitApp());
    }

    private void ShowTrayNotification()
    {
        using var dialog = new TrayNotificationWindow(state.PopupOn, state.PopupSeconds,
            seconds =>
            {
                // The preview applies the chosen lifetime to ReplyPopup before the dialog is
                // confirmed. The sample reply sends nothing.
                ReplyPopup.LifeSeconds = seconds;
                new ReplyPopup("sample", "Pelravia",
                    "This is how a new text pops up. You can type a reply right here.",
                    true, _ => Task.FromResult<string?>("This is only a sample: nothing was sent."), () => { }).ShowInCorner();
            });
        // Settings are stored only on OK.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        state.PopupOn = dialog.PopupOn;
        state.PopupSeconds = dialog.Seconds;
        state.Save();
    }

    private void ShowBackupSettings()
    {
        string HistoryNote()
        {
            if (history.BackupTime is { } b)
                return $"From the iPhone backup of {b:MMM d, h:mm tt}"
                    + $"{(history.Encrypted ? " (encrypted)" : "")}: {history.Conversations.Count:N0} conversations.";
            return history.Problem ?? "No iPhone backup on this PC yet.";
        }
        using var w = new BackupSettingsWindow(new BackupSettingsWindow.Actions(
            HistoryNote(), contactsNote, history.Encrypted, state.BackupReminderDays > 0,
            on => { state.BackupReminderDays = on ? 7 : 0; state.Save(); },
            LoadHistoryAsync,
            () => BeginInvoke(new Action(() => ShowBackupWindow(false))),
            AskBackupPasswordAsync,
            async () => { BackupKey.Forget(); askedPassword = true; await LoadHistoryAsync(); },
            async () => { nextContactsTry = DateTime.MinValue; await RefreshContactsAsync(true); return contactsNote; },
            () =>
            {
                using var cw = new CloudBackupWindow(() => CloudBackup.Collect(history), async () => await LoadHistoryAsync());
                cw.ShowDialog(this);
            }));
        w.ShowDialog(this);
    }

    private void SendFeedback()
    {
        var version = typeof(MainForm).Assembly.GetName().Version;
        // Several lines of blank space up top, so whatever is typed is what reads first.
        string bodyText = "\n\n\n---\n"
            + $"Pelravia {version}, {Environment.OSVersion.VersionString}";
        // Both parts are percent-escaped, so the blank lines in the body survive as %0A.
        string mailto = $"mailto:feedback@support.example?subject={Uri.EscapeDataString("Pelravia feedback")}&body={Uri.EscapeDataString(bodyText)}";
        try
        {
            ShellCompat.Open(mailto);
        }
        catch
        {
            Clipboard.SetText("feedback@support.example");
            MessageBox.Show(this, "There's no email app set up on this PC. Write to feedback@support.example "
                                  + "(copied to the clipboard).", "Send Feedback");
        }
    }
}
