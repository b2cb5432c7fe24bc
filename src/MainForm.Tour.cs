/*
 * Provides the main window's guided tour, its notification-sound menu, the license and auto-reply
 * status in the status strip, per-conversation muting and Quiet-hours exceptions, the conversation
 * right-click menu, history loading, and the backup-age texts. Most handlers change the shared
 * `state` object, call SaveState, and then redraw the list or strip so the screen matches the
 * saved settings. `history` is replaced wholesale by LoadHistoryAsync, and the backup properties
 * and the conversation menu read whatever it currently holds. `licensing.Status` decides what the
 * license strip shows and whether an auto-reply may be sent.
 */
using Pelravia.Shared;

namespace Pelravia;

internal sealed partial class MainForm : Form
{
    private Tour StartTour()
    {
        // When no conversation is open, the first listed one is selected before the tour starts,
        // so the steps that point at the header, chat and compose controls run over an open
        // conversation.
        if (current == null && shown.Count > 0) convList.SelectedIndex = 0;

        // Each step gets a function returning its target control rather than the control itself;
        // the welcome and closing steps return null because they point at no control. The four
        // steps with two extra arguments also pass a pair of callbacks that open and close the
        // window or pop-up the step points at. The trial step reads Licensing.TrialLength.Days, so
        // its text follows that value.
        return Tour.Run(this, [
            new TourStep(() => null, "Welcome to Pelravia",
                "A quick look at what's where. Use Next and Back (or the arrow keys); Close ends the tour any time."),
            new TourStep(() => convList, "Your conversations",
                "Newest first, like on the iPhone, each with the contact's photo from your backup (or their initials). " +
                "A blue dot and a number mean unread texts. Right-click a conversation to pin it to the top or for more."),
            new TourStep(() => convList, "Mute a chatty conversation",
                "Right-click a conversation > Mute: for 1 hour, 8 hours or until you unmute. Its texts still come in, " +
                "without a pop-up or a sound; a bell with a slash shows in the list."),
            new TourStep(() => searchPill, "Name Search",
                "Type a name or a number to find a conversation (words from a text work too)."),
            new TourStep(() => newText, "New text",
                "Start a text to anyone: type a name or number and pick from your contacts."),
            new TourStep(() => header, "This conversation",
                "The name and number: point at them and click to copy. On the right: pinned messages, save as a CSV " +
                "spreadsheet, print (or save as PDF), and find in this conversation (Ctrl+F)."),
            new TourStep(() => pinsButton, "Pinned messages",
                "Right-click any message, yours or theirs, and choose Pin message to keep it handy: an address, a code, a " +
                "flight time. This button lists them; click one to jump to it."),
            new TourStep(() => chat, "Links, numbers and dates",
                "Web links, phone numbers, emails, street addresses and dates in texts are underlined: click to open a " +
                "link, text the number, open a map, or add the date to your calendar."),
            new TourStep(() => chat, "Copy codes in one click",
                "A text with a one-time code (\"Your verification code is 482913\") gets a Copy code button on its pop-up, " +
                "and in the menu when you right-click it. The clipboard clears itself after 90 seconds."),
            new TourStep(() => csvButton, "Save as CSV",
                "This conversation, or a date range of it, as a spreadsheet for Excel or Google Sheets."),
            new TourStep(() => exportButton, "Print",
                "Print this conversation with its photos, or save it as a PDF. You see a preview first and can pick which pages."),
            new TourStep(() => findButton, "Find in this conversation",
                "Find words in this conversation (Ctrl+F). The arrows step through every match, older and newer; Esc closes it."),
            new TourStep(() => chat, "Messages",
                "Scroll up for older texts. Right-click a message to react, pin it, copy it, or delete it in Pelravia. " +
                "Click a photo to open it."),
            new TourStep(() => composeBox, "Write a text",
                "Type your text here. It grows as you type; Shift+Enter starts a new line. Misspelled words get a red " +
                "squiggle: right-click one for suggestions. What you type is kept as a draft if you switch conversations."),
            new TourStep(() => micButton, "Speak your text",
                "Click the mic and talk: Windows voice typing writes your words into the box. Click it again or press Esc " +
                "to stop. Nothing is sent until you press Send."),
            new TourStep(() => templatesButton, "Templates",
                "Insert a saved text, like \"On my way\" or your address, with one click."),
            new TourStep(() => emoji, "Emoji",
                "Pick an emoji to add to your text (or press the Windows key and the period key)."),
            new TourStep(() => scheduleButton, "Send later",
                "Pick a date and time; Pelravia sends the text then, as long as this PC is on and the iPhone is connected."),
            new TourStep(() => send, "Send",
                "Sends the text from your iPhone's number. Pressing Enter does the same."),
            new TourStep(() => searchAllButton, "Search all messages",
                "Every text in every conversation, back to your oldest backup (Ctrl+Shift+A)."),
            new TourStep(() => pinsAllButton, "All pinned messages",
                "Every message you've pinned, from all your conversations, in one list you can scroll or search. Click " +
                "one to open it."),
            new TourStep(TourPinDialog, "Search your pinned messages",
                "Type in the box to find a pinned message: words from it, a name, or \"you\" for your own. Double-click " +
                "one (or Go to message) to open it in its conversation; Unpin takes it off the list.",
                ShowTourPinDialog,
                HideTourPinDialog),
            new TourStep(() => templatesTop, "Templates",
                "Save texts you send often and insert them with one click."),
            new TourStep(() => scheduledTop, "Scheduled texts",
                "Texts waiting to go out later: change, send now or cancel them."),
            new TourStep(() => appearanceTop, "Appearance",
                "Light or dark, the background color, text size and font."),
            new TourStep(() => autoReplyTop, "Auto-reply while you're away",
                "Pick a message and how long; everyone who texts gets it once. Never to group chats, short codes or " +
                "verification texts. It only works while this PC is on and the iPhone is connected; a green dot and " +
                "\"Auto-reply on\" show it's working."),
            new TourStep(() => csvTop, "Export to CSV",
                "All your texts, or a date range, as a spreadsheet for Excel or Google Sheets."),
            new TourStep(() => backupButton, "Back up now",
                "Back up the iPhone over the USB cable: brings in texts sent from the iPhone and photos, and removes " +
                "texts deleted there."),
            new TourStep(TourBackupWindow, "The Backup window",
                "Plug the iPhone into this PC with its cable and click Back up now. The bar shows how far along it is " +
                "and about how long is left. Unlock the iPhone and tap Trust if it asks.",
                OpenTourBackup,
                CloseTourBackup),
            new TourStep(() => darkToggle, "Dark mode",
                "Switch between light and dark with one click."),
            new TourStep(() => menuButton, "Menu",
                "Setup, the Bluetooth connection, Start with Windows, sounds, the tray pop-up, quiet hours and backup " +
                "settings. A red dot here means the iPhone isn't connected."),
            new TourStep(() => status, "Status",
                "Left: where your history comes from. Right: the iPhone's Bluetooth connection (green is connected), " +
                "and its battery while it's plugged into this PC."),
            new TourStep(TourPopup, "Reply pop-up",
                "A new text pops up in the corner of the screen, even when Pelravia is closed to the tray. Click the box, " +
                "type a reply and press Enter; Templates and Emoji work here too, and the arrow at the top makes it " +
                "bigger. Menu > Tray notification turns it on or off and sets how long it stays.",
                ShowTourPopup, HideTourPopup),
            new TourStep(TourPopupMic, "Speak a reply",
                "The mic works here too: click it and say your reply, and Windows voice typing writes it into the box. " +
                "Click it again or press Esc to stop, then press Enter or Send.",
                ShowTourPopup, HideTourPopup),
            new TourStep(() => null, "Free trial and plans",
                $"Everything works free for {Licensing.TrialLength.Days} days; the days left show at the bottom. " +
                "Then pick Monthly ($4.99), Yearly ($39.99) or Lifetime ($99) in Menu > License. Reading and " +
                "searching your texts always keep working."),
            new TourStep(() => null, "Keyboard shortcuts",
                "Ctrl+N new text, Ctrl+K jump to a conversation, Alt+Up/Down the previous or next one, Ctrl+F find, " +
                "Ctrl+P print. Menu > Keyboard shortcuts (or F1) lists them all."),
            new TourStep(() => null, "Near the clock",
                "Closing the window keeps Pelravia running in the tray, near the clock, so new texts still pop up. " +
                "Right-click its icon there to exit. That's the tour!")]);
    }

    /// <summary>
    /// The menu is built fresh from state.Sound, which holds "off", the file value of a built-in
    /// sound, or a rooted path to a file the user picked; each check mark compares state.Sound with
    /// that item's value.
    /// </summary>
    private ToolStripMenuItem SoundMenu()
    {
        var root = new ToolStripMenuItem("Notification sound: " + Sounds.LabelOf(state.Sound));
        root.DropDownItems.Add(new ToolStripMenuItem("Off", null, (_, _) => ChooseSound("off")) { Checked = state.Sound == "off" });
        root.DropDownItems.Add(new ToolStripSeparator());
        foreach (var (label, file) in Sounds.BuiltIn)
        {
            // Built-in sounds that Sounds.Available rejects are left out of the list.
            if (!Sounds.Available(file)) continue;
            root.DropDownItems.Add(new ToolStripMenuItem(label, null, (_, _) => ChooseSound(file)) { Checked = state.Sound == file });
        }
        // A rooted path is how a user-picked file is told apart from a built-in value; for example
        // "C:\Music\ding.wav" is rooted, so the last item reads "Your sound: …" and is checked.
        var custom = Path.IsPathRooted(state.Sound);
        root.DropDownItems.Add(new ToolStripSeparator());
        // This one item both shows the current custom file and opens the picker, so clicking it
        // while a custom sound is set lets the user choose a different file.
        root.DropDownItems.Add(new ToolStripMenuItem(custom ? "Your sound: " + Sounds.LabelOf(state.Sound) : "Choose a sound file…",
            null, (_, _) =>
            {
                using var open = new OpenFileDialog
                {
                    Filter = "Sounds (*.wav)|*.wav",
                    Title = "Sound for new texts",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)
                };
                // Only an OK result changes the sound; cancelling leaves state.Sound as it was.
                if (open.ShowDialog(this) == DialogResult.OK) ChooseSound(open.FileName);
            }) { Checked = custom });
        var play = new ToolStripMenuItem("Play it", null, (_, _) => Sounds.Play(state.Sound));
        // Play is disabled when the sound is "off".
        play.Enabled = state.Sound != "off";
        root.DropDownItems.Add(play);
        return root;
    }

    /// <summary>
    /// Returns a fixed license state taken from the command line, or null when neither --license
    /// nor --demo is given.
    /// </summary>
    private LicenseStatus? FixedLicense()
    {
        // Screenshots: --license expired, --license trial, --license trial:12
        // (days left), or --license licensed. Plain --demo starts a trial.
        var arg = ArgAfter("--license") ?? (demo ? "trial:12" : null);
        if (arg == null) return null;
        // "trial" with no colon means 14 days left, and "trial:3" means 3; only the piece after
        // the first colon is parsed, and int.Parse throws if it isn't a number.
        if (arg.StartsWith("trial"))
            return new LicenseStatus(LicenseKind.Trial, arg.Contains(':') ? int.Parse(arg.Split(':')[1]) : 14);
        // "expired" gives an ended trial; any other value after --license, such as "licensed",
        // gives a licensed state labelled "demo".
        return arg == "expired" ? new LicenseStatus(LicenseKind.TrialEnded) : new LicenseStatus(LicenseKind.Licensed, null, "demo");
    }

    /// <summary>Shows the one-time window about the trial ending; when it's already open,
    /// brings it back to the front.</summary>
    private void ShowTrialEnded()
    {
        // An open, undisposed window is brought forward instead of opening a second one.
        if (trialEnded is { IsDisposed: false }) { trialEnded.Activate(); return; }
        Program.Log("license: showed that the free trial has ended");
        trialEnded = new TrialEndedWindow();
        // BeginInvoke posts the license dialog to the message loop, so it opens after the button's
        // handler has returned rather than inside it.
        trialEnded.BuyClicked += () => BeginInvoke(() => ShowLicense());
        trialEnded.EnterKeyClicked += () => BeginInvoke(() => ShowLicense(
            "Paste the license key from your purchase email, then click Activate."));
        // Clearing the field on close makes the next call create a new window.
        trialEnded.FormClosed += (_, _) => trialEnded = null;
        trialEnded.Show(this);
    }

    /// <summary>Announces a license state that started just now.</summary>
    private void AnnounceLicense()
    {
        var status = licensing.Status;
        // The ended-trial window shows once in total; the CheckNeeded balloon appears on every
        // call in that state.
        if (status.Kind == LicenseKind.TrialEnded && !state.TrialEndedNoticeShown)
        {
            state.TrialEndedNoticeShown = true;
            // The flag is saved before the window opens, so it stays set even if the app exits
            // while the window is up.
            SaveState();
            ShowTrialEnded();
        }
        else if (status.Kind == LicenseKind.CheckNeeded)
        {
            licenseBalloon = true;
            tray.ShowBalloonTip(8000, "Pelravia license",
                "Pelravia couldn't confirm your license for 30 days. Connect to the internet and it checks again. " +
                "Click here for details.", ToolTipIcon.Warning);
        }
    }

    private void ShowLicense(string? reason = null)
    {
        using var window = new LicenseWindow(licensing, reason);
        window.ShowDialog(this);
        // The dialog can change the license, so the strip is refreshed after it closes.
        UpdateLicense();
    }

    private void UpdateLicense()
    {
        // Returns early once the form is disposed, because its controls can no longer be updated.
        if (IsDisposed) return;
        var status = licensing.Status;
        // A licensed copy hides the strip item; every other state shows it, with the default
        // branch covering CheckNeeded and any other kind.
        licenseStatus.Visible = status.Kind != LicenseKind.Licensed;
        licenseStatus.Text = status.Kind switch
        {
            LicenseKind.Trial => status.Describe() + " · Buy   ",
            LicenseKind.TrialEnded => "Free trial ended: sending needs a license · Buy   ",
            _ => "License needs to be checked online   "
        };
        // A trial uses the normal chrome text color; every other shown state uses a light red.
        licenseStatus.ForeColor = status.Kind == LicenseKind.Trial
            ? Theme.ChromeText : Color.FromArgb(255, 205, 200);
        licenseStatus.ToolTipText = "Pelravia license: plans and your license key";
    }
    private void ShowAutoReply()
    {
        // The window edits the same AutoReply object and gets a callback that saves and refreshes
        // the strip item whenever it applies a change; the strip is refreshed once more after it
        // closes.
        using var window = new AutoReplyWindow(state.AutoReply, () => { SaveState(); UpdateAutoReply(); });
        window.ShowDialog(this);
        UpdateAutoReply();
    }

    private void UpdateAutoReply()
    {
        var setting = state.AutoReply;
        // On set but not Active means the end time has passed, so the setting is switched off and
        // saved to keep it off.
        if (setting.On && !setting.Active) { setting.On = false; SaveState(); }  // the time ran out
        autoStatus.Visible = setting.Active;
        // An Until of DateTime.MaxValue means no end time; otherwise today's end shows the time
        // only ("Auto-reply on until 5:30 PM"), and a later day adds the weekday ("until Fri 5:30
        // PM").
        autoStatus.Text = setting.Active
            ? (setting.Until == DateTime.MaxValue
                ? "Auto-reply on   "
                : "Auto-reply on until " + (setting.Until.Date == DateTime.Today ? setting.Until.ToString("h:mm tt") : setting.Until.ToString("ddd h:mm tt")) + "   ")
            : "";
        // ??= draws the icon only the first time it's needed; when auto-reply goes off the image
        // stays and the hidden item keeps it out of sight.
        if (setting.Active) autoStatus.Image ??= Icons.Draw("autoreply", LogicalToDeviceUnits(18), Icons.Style.Glossy, Theme.Text, Theme.Dark);
        ApplyIcons();
    }

    private async Task AutoReplyAsync(Conversation c, string said)
    {
        var setting = state.AutoReply;
        // Nothing is sent when the setting's own rules reject this conversation and text, or when
        // the license doesn't allow sending.
        if (!setting.ShouldReply(c, said) || !licensing.Status.CanSend) return;
        // The key is added and saved before the send, so a failed send isn't retried for this
        // conversation.
        setting.Replied.Add(c.Key);          // once per conversation, even if the send fails
        SaveState();
        // The unread count is saved before the send and restored after it, so the reply leaves the
        // conversation unread.
        var unread = c.Unread;
        // Templates.Fill gets the conversation title along with the message text.
        var error = await SendToAsync(c, Templates.Fill(setting.Message, c.Title));
        c.Unread = unread;                   // sending a reply doesn't mark it read
        RefreshList();
        Program.Log(error == null ? $"auto-reply: sent ({setting.Replied.Count} this time)" : "auto-reply: couldn't send");
    }

    private bool IsMuted(string key)
    {
        // A conversation with no entry isn't muted.
        if (!state.Muted.TryGetValue(key, out var until)) return false;
        if (until > DateTime.Now) return true;
        // An expired entry is dropped here, when it is next checked, so IsMuted returning false
        // also clears old mutes from the in-memory state.
        state.Muted.Remove(key);             // the time is up
        return false;
    }

    /// <summary>Mute for a while (or until unmuted), or unmute.</summary>
    private void SetMuted(Conversation c, TimeSpan? howLong)
    {
        // A null duration unmutes. TimeSpan.MaxValue maps to DateTime.MaxValue, because adding it
        // to DateTime.Now would throw. Otherwise the end is now plus the duration; for example, 8
        // hours at 2:00 PM gives 10:00 PM.
        if (howLong == null) state.Muted.Remove(c.Key);
        else state.Muted[c.Key] = howLong == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.Now + howLong.Value;
        SaveState();
        // The list is redrawn so its mute mark appears or disappears.
        convList.Invalidate();
    }

    /// <summary>
    /// A conversation comes through Quiet hours if it is on the allowed list, or if it is pinned
    /// while the pinned-come-through option is on.
    /// </summary>
    private bool ComesThroughQuiet(string key) =>
        state.QuietAllowed.Contains(key) || (state.Quiet.PinnedComeThrough && state.Pinned.Contains(key));

    private bool FillConversationMenu(ContextMenuStrip m, Conversation c)
    {
        // The shared menu is cleared and rebuilt for each conversation, and the handlers below
        // capture the values read at this moment.
        m.Items.Clear();
        // pinned is read when the menu opens, so the item toggles from that state.
        var pinned = state.Pinned.Contains(c.Key);
        m.Items.Add(pinned ? "Unpin" : "Pin to top", null, (_, _) =>
        {
            // A new pin is inserted at index 0, so the most recently pinned conversation goes
            // first.
            if (pinned) state.Pinned.Remove(c.Key);
            else state.Pinned.Insert(0, c.Key);
            SaveState();
            RefreshList();
        });
        var comes = ComesThroughQuiet(c.Key);
        // automatic means the pinned rule alone lets it through; the item is then shown checked
        // but disabled, since the allowed-list toggle wouldn't change the result.
        var automatic = pinned && state.Quiet.PinnedComeThrough && !state.QuietAllowed.Contains(c.Key);
        var quiet = new ToolStripMenuItem(automatic ? "Comes through during Quiet hours (pinned)" : "Comes through during Quiet hours")
        {
            Checked = comes
        };
        quiet.Enabled = !automatic;
        quiet.ToolTipText = automatic ? "Pinned conversations ring and pop up during Quiet hours (Menu > Quiet hours…)"
            : "Its texts still ring and pop up during Quiet hours";
        quiet.Click += (_, _) =>
        {
            // Remove returns false when the key is absent, so the click adds it instead; one line
            // toggles the entry.
            if (!state.QuietAllowed.Remove(c.Key)) state.QuietAllowed.Add(c.Key);
            SaveState();
        };
        m.Items.Add(quiet);
        // IsMuted has already dropped expired mutes, so reading state.Muted[c.Key] below finds an
        // entry.
        if (IsMuted(c.Key))
        {
            var until = state.Muted[c.Key];
            m.Items.Add(until == DateTime.MaxValue ? "Unmute" : "Unmute (muted until " +
                (until.Date == DateTime.Today ? until.ToString("h:mm tt") : until.ToString("ddd h:mm tt")) + ")",
                null, (_, _) => SetMuted(c, null));
        }
        else
        {
            var mute = new ToolStripMenuItem("Mute");
            mute.ToolTipText = "No pop-up and no sound for this conversation; its texts still come in";
            mute.DropDownItems.Add("For 1 hour", null, (_, _) => SetMuted(c, TimeSpan.FromHours(1)));
            mute.DropDownItems.Add("For 8 hours", null, (_, _) => SetMuted(c, TimeSpan.FromHours(8)));
            mute.DropDownItems.Add("Until I unmute", null, (_, _) => SetMuted(c, TimeSpan.MaxValue));
            m.Items.Add(mute);
        }
        m.Items.Add(c.Unread > 0 ? "Mark as read" : "Mark as unread", null, (_, _) =>
        {
            // Toggling between 0 and 1 means marking as unread always sets a count of exactly 1.
            c.Unread = c.Unread > 0 ? 0 : 1;
            SaveState();
            convList.Invalidate();
        });
        m.Items.Add(new ToolStripSeparator());
        // A one-to-one conversation offers its ReplyTo number; a group with members lists each
        // member's number, with the name from history where one is known.
        if (!c.IsGroup && c.ReplyTo != null)
            m.Items.Add("Save contact to iPhone…", null, (_, _) => SaveContact(c.ReplyTo!, c.Title));
        else if (c.IsGroup && c.Members.Count > 0)
        {
            // A group has many members, each with their own number, so offer each one
            // (by name where it's known).
            var save = new ToolStripMenuItem("Save a member to iPhone");
            foreach (var who in c.Members)
            {
                var name = history.NameFor(who);
                save.DropDownItems.Add(name != null ? $"{name}  ({who})" : who, null,
                    (_, _) => SaveContact(who, name));
            }
            m.Items.Add(save);
        }
        var printItem = m.Items.Add("Print…", null, async (_, _) => await ExportAsync(c, false));
        var csvItem = m.Items.Add("Save as CSV…", null, async (_, _) => await ExportAsync(c, true));
        // Print and CSV are disabled for a conversation with no messages.
        printItem.Enabled = csvItem.Enabled = c.Messages.Count > 0;
        // Every path returns true.
        return true;
    }

    private async Task LoadHistoryAsync()
    {
        // The flag turns a second call into a no-op while a load is already running.
        if (loadingHistory) return;
        loadingHistory = true;
        try
        {
            // The open conversation's key is kept so the same conversation can be found again in
            // the new history.
            var keepKey = current?.Key;
            historyStatus.Text = "Loading message history from the iPhone backup…";
            var fromCloud = false;
            if (demo)
            {
                history = DemoLink.History();
            }
            else
            {
                var backup = HistoryLoader.FindBackup();
                var key = backup != null ? BackupKey.Load(backup) : null;
                // The load runs on the thread pool so the window stays responsive; a null backup
                // or key is passed straight to HistoryLoader.Load.
                history = await Task.Run(() => HistoryLoader.Load(backup, key));

                // Nothing in the local backup: fall back to the history restored from the cloud backup.
                if (history.Conversations.Count == 0 && CloudBackup.RestoredHistory() is { } cloud)
                {
                    history = cloud;
                    fromCloud = true;
                }
            }

            // The contact names, reaction data, live messages and hidden texts are rebuilt onto
            // the new history object, and then the saved unread counts are copied onto it; keys
            // missing from state.Unread get the default.
            Avatars.Clear();
            backupNames = new Dictionary<string, string>(history.Contacts);
            ApplyNames();
            ReactionTextsToReactions();
            MergeLive();
            HiddenTexts.Apply(history);
            ApplyMyReactions();
            foreach (var c in history.Conversations)
                c.Unread = state.Unread.GetValueOrDefault(c.Key);

            ShowHistoryStatus();
            // For cloud history, this text replaces whatever ShowHistoryStatus wrote.
            if (fromCloud)
                historyStatus.Text = $"History: restored from a cloud backup of {history.BackupTime:MMM d, h:mm tt} · " +
                    $"{history.Conversations.Count:N0} conversations (plug in the iPhone and back it up for photos)";

            // If the kept key is gone from the new history, the first listed conversation is
            // selected; if the list is empty, the empty view is shown.
            current = keepKey == null ? null : history.Conversations.FirstOrDefault(c => c.Key == keepKey);
            RefreshList();
            if (current != null)
                ShowConversation(current, null, false);
            else if (shown.Count > 0)
                convList.SelectedIndex = 0;
            else
                ShowConversation(null, null, true);
            UpdateTitle();
        }
        finally
        {
            // Clearing the flag in finally lets a later load run even if this one threw.
            loadingHistory = false;
        }

        // The password prompt runs after the guard is cleared, so a load started while it is open
        // isn't skipped. askedPassword limits it to one prompt, and only while the window is
        // visible.
        if (history.NeedsPassword && !askedPassword && Visible)
        {
            askedPassword = true;
            await AskBackupPasswordAsync();
        }
    }

    /// <summary>Whole days since the backup finished, or null if there's no backup
    /// (or it couldn't be read, which the reminder can't do anything about).</summary>
    private int? BackupAgeDays => history.BackupTime is { } t && history.Problem == null && !history.NeedsPassword
        ? (int)((DateTime.Now + clockShift - t).TotalDays)
        : null;

    /// <summary>
    /// The reminder is enabled when BackupReminderDays is above 0; then the backup counts as
    /// overdue when suggestOnce is set, when there is no backup, or when the last backup isn't from
    /// today by the shifted clock.
    /// </summary>
    private bool BackupOverdue => state.BackupReminderDays > 0
        && (suggestOnce || history.BackupTime is not { } t
            || t.Date != (DateTime.Now + clockShift).Date);

    private string LastBackupText
    {
        get
        {
            if (history.BackupTime is not { } t) return "There's no iPhone backup on this PC yet.";
            // Days are counted between calendar dates, not 24-hour spans; for example, a backup at
            // 11:50 PM checked at 12:10 AM gives 1 and reads "yesterday".
            var days = ((DateTime.Now + clockShift).Date - t.Date).Days;
            return days == 0 ? $"Last backup: today, {t:h:mm tt}."
                : days == 1 ? $"Last backup: yesterday, {t:h:mm tt}."
                : $"Last backup: {days} days ago ({t:MMM d}).";
        }
    }

    /// <summary>
    /// While a backup is running, the tip shows the percentage once it is above 0 ("Backing up:
    /// 40%"), and before that "Backing up…".
    /// </summary>
    private void BackupTip() =>
        toggleTip.SetToolTip(backupButton,
            backingUp != null ? "Backing up" + (backupPercent > 0 ? $": {backupPercent}%" : "…") : "Back up now");
}
