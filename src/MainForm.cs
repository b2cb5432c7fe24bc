namespace Pelravia;

using Pelravia.Shared;

internal sealed partial class MainForm : Form {
    private PinnedWindow AllPinnedWindow() => new("All pinned messages", () => {
        // ToDictionary throws if two conversations share a Key.
        var byKey = history.Conversations.ToDictionary(c => c.Key);
        return PinnedMessages.Load().OrderByDescending(p => p.Time).Select(p => {
            var conv = byKey.GetValueOrDefault(p.Key);
            // FindLast picks the newest matching message. The name is left empty for groups, where
            // Title isn't one sender.
            return new PinnedWindow.Item(p, conv, conv?.Messages.FindLast(x => PinnedMessages.Matches(p, x)),
                conv is null || conv.IsGroup ? "" : conv.Title);
        }).ToList();
    }, it => { if (it.Conv != null && it.Message != null) OpenAt(it.Conv!, it.Message!); },
        it => Unpin(it), allConversations: true);

    /// <summary>Removes one pin and refreshes what's showing.</summary>
    private void Unpin(PinnedWindow.Item it) {
        var all = PinnedMessages.Load();
        // Pins are matched on Key and Id together, so only this pin goes.
        all.RemoveAll(p => p.Key == it.Pin.Key && p.Id == it.Pin.Id);
        PinnedMessages.Save(all);
        if (current != null) UpdateHeader(current);
    }

    /// <summary>Fills the pinned-messages menu with this conversation's pins.
    /// True if there are any.</summary>
    private bool FillPinsMenu() {
        pinsMenu.Items.Clear();
        if (current == null) return false;
        foreach (var p in PinnedMessages.Load()
                     .Where(p => p.Key == current.Key).OrderByDescending(p => p.Time)) {
            var who = p.FromMe ? "You" : current.IsGroup ? "" : current.Title;
            // Long texts are cut to 70 characters, followed by an ellipsis.
            var preview = p.Text.Length > 70 ? p.Text[..70] + "…" : p.Text;
            var item = new ToolStripMenuItem($"{p.Time:MMM d, yyyy}   {(who.Length > 0 ? who + ": " : "")}{preview}");
            var m = current.Messages.FindLast(x => PinnedMessages.Matches(p, x));
            if (m != null) item.Click += (_, _) => JumpTo(m);
            else { item.Enabled = false; item.Text += "   (not in this history)"; }
            pinsMenu.Items.Add(item);
        }
        // Checked before the separator and hint go in, so a conversation with no pins gets an
        // empty menu and false.
        if (pinsMenu.Items.Count == 0) return false;
        pinsMenu.Items.Add(new ToolStripSeparator());
        pinsMenu.Items.Add(new ToolStripMenuItem("Right-click a message to pin or unpin it") { Enabled = false });
        return true;
    }

    private void JumpTo(ChatMessage m) {
        if (current == null) return;
        if (!chat.Shows(m)) ShowWindowAround(current, m);
        chat.Highlight(m);
    }

    /// <summary>Renders messages[start..start+MaxShown] and remembers the slice.</summary>
    private void ShowWindow(Conversation c, int start) {
        // start must not exceed Count, or n goes negative and GetRange throws. An empty
        // conversation gives n = 0 and an empty view.
        var n = Math.Min(MaxShown, c.Messages.Count - start);
        chat.SetMessages(c.Messages.GetRange(start, n), c.IsGroup);
        shownStart = start; shownEnd = start + n;
    }
    /// <summary>
    /// The window starts LoadMore messages before m, so there is context above it. It is clamped so
    /// it never starts before 0 and never runs short at the end. With 1000 messages, a hit at index
    /// 30 may clamp to 0, and a hit at 990 starts at Count - MaxShown.
    /// </summary>
    private void ShowWindowAround(Conversation c, ChatMessage m) =>
        ShowWindow(c, Math.Clamp(c.Messages.IndexOf(m) - LoadMore, 0,
            Math.Max(0, c.Messages.Count - MaxShown)));
    /// <summary>A new message: appended live while the newest window is shown.</summary>
    private void ShowAdded(Conversation c, ChatMessage m, bool atEnd) {
        // c.Add has already put m in the list, so a window that ended at the old last message has
        // shownEnd == Count - 1. With 500 messages shown up to 500, the add makes 501 and m is
        // appended, moving shownEnd to 501. Any other case reloads the newest window.
        if (atEnd && shownEnd == c.Messages.Count - 1) {        // we're at the newest end
            chat.Append(m);
            shownEnd++;
        } else ShowWindow(c, Math.Max(0, c.Messages.Count - MaxShown));
    }
    private void LoadOlder() {                                  // the hidden one above
        if (current == null || shownStart == 0) return;
        // n is capped at shownStart, so the range never reaches below index 0.
        var n = Math.Min(LoadMore, shownStart);
        shownStart -= n;
        chat.Prepend(current.Messages.GetRange(shownStart, n));
    }
    private void LoadNewer() {                                  // the hidden one below
        if (current == null || shownEnd >= current.Messages.Count) return;
        // n is capped at what is left below, so GetRange stays inside the list.
        var n = Math.Min(LoadMore, current.Messages.Count - shownEnd);
        chat.AppendRange(current.Messages.GetRange(shownEnd, n));
        shownEnd += n;
    }

    /// <summary>Keeps the typed-but-unsent text, per conversation.</summary>
    private void StoreDraft(Conversation c) {
        // Text that is only whitespace counts as no draft and removes the entry.
        if (compose.Text.Trim().Length > 0) drafts[c.Key] = compose.Text;
        else drafts.Remove(c.Key);
        draftsDirty = true;
        SaveDrafts();         // the disk copy's the part that survives a power loss
    }
    private void LoadDraft(Conversation? c) {
        // The flag is true only while the stored text is put into the box.
        loadingDraft = true;
        compose.Text = c != null && drafts.TryGetValue(c.Key, out var d) ? d : "";
        compose.SelectionStart = compose.Text.Length;
        loadingDraft = false;
        draftOwner = c;
    }
    /// <summary>Writes the drafts file if anything changed since the last write.</summary>
    private void SaveDrafts() {
        // The flag is cleared before the write, so the file is written at most once per change.
        if (!draftsDirty) return;
        draftsDirty = false;
        AppData.Write("drafts.json", drafts);
    }

    private void OpenFind() {
        if (current == null) return;
        findBar.Visible = true;
        findBox.Focus(); findBox.SelectAll();
        if (findBox.Text.Length > 0) RunFind();
    }
    private void CloseFind() {
        findBar.Visible = false;
        findMatches = []; findAt = -1;
        chat.ClearHighlight();
    }
    private void RunFind() {
        var q = findBox.Text.Trim();
        findMatches = current == null || q.Length == 0 ? [] :
            current.Messages.Where(m => m.Text.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        findAt = findMatches.Count - 1;         // start at the newest match
        if (findMatches.Count == 0) { chat.ClearHighlight(); findCount.Text = q.Length == 0 ? "" : "No matches"; }
        else JumpToMatch();
    }
    private void FindStep(int by) {
        if (findMatches.Count == 0) return;
        // Adding Count keeps the sum non-negative when stepping back from the first match: with 5
        // matches, findAt 0 and by -1 gives (0 - 1 + 5) % 5 = 4. This holds only while |by| is at
        // most Count.
        findAt = (findAt + by + findMatches.Count) % findMatches.Count;
        JumpToMatch();
    }
    private void JumpToMatch() {
        var m = findMatches[findAt];
        // findAt counts from the oldest match, but the label counts from the newest. With 8
        // matches, findAt 7 reads "1 of 8" and findAt 0 reads "8 of 8".
        findCount.Text = $"{findMatches.Count - findAt} of {findMatches.Count}";
        if (!chat.Shows(m) && current != null) ShowWindowAround(current, m);
        chat.Highlight(m);
    }
    private static string Snippet(string text, string q) {   // the text from just before the hit
        text = text.ReplaceLineEndings(" ");
        var i = text.IndexOf(q, StringComparison.OrdinalIgnoreCase);
        // i above 25 makes i - 20 at least 6, so the slice start is never negative. A hit at 40
        // keeps 20 characters before it. A miss (-1), an empty q (0) or an early hit keeps the
        // whole text.
        return i <= 25 ? text : "…" + text[(i - 20)..];
    }

    private async Task SendAsync() {
        var c = current;
        var text = compose.Text.Trim();
        if (c?.ReplyTo == null || c.IsGroup || text.Length == 0) return;
        compose.Enabled = send.Enabled = false;
        try {
            var error = await SendToAsync(c, text);
            // The draft is cleared only if the box still belongs to c. If another conversation was
            // opened during the await, only c's stored draft is dropped, so the other one's text
            // stays.
            if (error == null && draftOwner == c) compose.Clear();
            else if (error == null) { drafts.Remove(c.Key); draftsDirty = true; convList.Invalidate(); }   // another conversation was opened meanwhile
            else MessageBox.Show(this, "Couldn't send: " + error, "Pelravia",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } finally {
            compose.Enabled = send.Enabled = true;
            compose.Focus();
        }
    }

    /// <summary>Sends <paramref name="text"/> from conversation <paramref name="c"/> by
    /// asking the phone to send it. Returns null on success, or why it couldn't be sent.</summary>
    private async Task<string?> SendToAsync(Conversation c, string text) {
        if (!licensing.Status.CanSend) {            // re-checked: the popup may sit open overnight
            BeginInvoke(() => ShowTrialEnded());
            return "the free trial has ended: sending needs a license";
        }
        if (c.ReplyTo == null || c.IsGroup) return "replying to group chats isn't possible over Bluetooth";
        if (link == null) return "the iPhone isn't connected over Bluetooth right now";
        try {
            await link.SendAsync(c.ReplyTo, text);
        } catch (Exception ex) {
            return ex.Message;
        }
        // Everything from here runs only after the phone accepted the text.
        lastActivity = DateTime.Now;
        var msg = new ChatMessage { Time = DateTime.Now, FromMe = true, Text = text, Live = true };
        LiveStore.Append(new LiveEntry { Key = c.Key, Address = c.ReplyTo,
            Title = c.Title, Time = msg.Time, FromMe = true, Text = text });
        var atEnd = c.Add(msg);
        // c may not be the open conversation, for example a scheduled send to another chat.
        if (ReferenceEquals(c, current)) ShowAdded(c, msg, atEnd);
        c.Unread = 0;
        SaveState();
        RefreshList();
        return null;
    }

    /// <summary>Opens the archive search window, or brings it forward if it's open.</summary>
    private void OpenArchiveSearch() {
        if (archive is { IsDisposed: false }) { archive.Activate(); return; }
        archive = new ArchiveSearchWindow(() => history.Conversations,
            (c, m) => OpenAt(c, m));
        archive.Show(this);
    }

    /// <summary>Opens a conversation and scrolls to one message (from the archive).</summary>
    private void OpenAt(Conversation c, ChatMessage m) {
        ShowFromTray();
        // Cleared so the conversation list isn't filtered and can show c.
        search.Text = "";
        current = c;
        RefreshList();
        ShowConversation(c, m, false);
    }

    /// <summary>Cloud backup, once a day if it's turned on: the archive, encrypted.
    /// Runs off the window's thread so the window stays usable.</summary>
    private async Task DailyCloudBackupAsync() {
        var s = CloudBackup.LoadSettings();
        // cloudBusy stops a second run overlapping this one. LastBackup moves only on success, so
        // a failed backup is tried again on the next call.
        if (cloudBusy || loadingHistory || !s.Daily || s.Folder == null || !CloudBackup.HasKey
            || DateTime.Now - s.LastBackup < TimeSpan.FromHours(24)) return;
        // An empty history, for example one not yet loaded, never replaces an existing backup.
        if (history.Conversations.Count == 0) return;       // never overwrite a backup with nothing
        cloudBusy = true;
        try {
            var contents = CloudBackup.Collect(history);    // on the UI thread: the list isn't locked
            var count = (await Task.Run(() => CloudBackup.BackUp(contents, s.Folder!))).Messages;
            s.LastBackup = DateTime.Now; s.LastProblem = null;
            Program.Log($"cloud backup: {count} messages");
        } catch (Exception ex) {            // offline is the usual cause
            s.LastProblem = ex.Message;
            Program.Log("cloud backup failed: " + ex.Message);
            tray.ShowBalloonTip(6000, "Cloud backup didn't work", ex.Message
                + " Open Menu > Cloud backup to check.", ToolTipIcon.Warning);
        } finally {
            // Saved in the finally so that either the new LastBackup or the LastProblem text is
            // kept.
            CloudBackup.SaveSettings(s);
            cloudBusy = false;
        }
    }

    /// <summary>Verifies the cloud backup's encryption end to end: a backup with a test
    /// password, read it back, compare the counts, and that a wrong one can't open it.</summary>
    private void CloudSelfTest(string folder) {
        // The test replaces the stored key, and the last lines put the user's key back or forget
        // it.
        var kept = CloudBackup.LoadKey();   // the user's own key, put back afterwards
        var (salt, key) = CloudBackup.NewKey("test-only-Passw0rd");
        CloudBackup.SaveKey(salt, key);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var (file, wrote) = CloudBackup.BackUp(CloudBackup.Collect(history), folder);
        var size = new FileInfo(file).Length;
        var back = CloudBackup.Decrypt(file, "test-only-Passw0rd");
        var read = back.Conversations.Sum(c => c.Messages.Count);
        var refused = "accepted (BAD)";
        try { CloudBackup.Decrypt(file, "wrong password"); }
        catch (CloudBackup.WrongPasswordException) { refused = "refused"; }
        // Only counts go to the log: how many message texts can be read in the file's bytes.
        var raw = File.ReadAllText(file, System.Text.Encoding.Latin1);
        var readable = history.Conversations.SelectMany(c => c.Messages)
            .Where(m => m.Text.Length >= 12).Take(200).Count(m => raw.Contains(m.Text));
        Program.Log($"cloud test: wrote {wrote} messages, read back {read}, conversations "
            + $"{back.Conversations.Count}/{history.Conversations.Count}, data files {back.Data.Count}, "
            + $"size {size / 1024} KB, {sw.Elapsed.TotalSeconds:F1}s; wrong password {refused}; "
            + $"readable texts in the file: {readable}");
        if (kept is { } k) CloudBackup.SaveKey(k.Salt, k.Key);
        else CloudBackup.ForgetKey();
    }

    /// <summary>Fills the insert-template menu, with this conversation's name filled
    /// in, and the editor to save the current message as a template.</summary>
    private void FillTemplateMenu(ContextMenuStrip m) {
        m.Items.Clear();
        var saved = Templates.Load();
        foreach (var t in saved)
            m.Items.Add(Templates.Short(Templates.Fill(t, current?.Title)),
                null, (_, _) => InsertTemplate(t));
        if (saved.Count == 0)
            m.Items.Add(new ToolStripMenuItem("No templates yet") { Enabled = false });
        m.Items.Add(new ToolStripSeparator());
        // Read when the menu opens. The save action uses this value, not whatever is in the box
        // later.
        var typed = compose.Text.Trim();
        m.Items.Add(new ToolStripMenuItem("Save typed message as a template",
            null, (_, _) => {
                var list = Templates.Load();
                // An identical template is not added twice.
                if (!list.Contains(typed)) { list.Add(typed); Templates.Save(list); }
                historyStatus.Text = "Saved as a template.";
            }) { Enabled = typed.Length > 0 });
        m.Items.Add("Manage templates…", null,
            (_, _) => { using var w = new TemplatesWindow(); w.ShowDialog(this); });
    }
    /// <summary>Puts a template in the message box, name filled in, at the cursor.</summary>
    private void InsertTemplate(string template) {
        compose.Focus();
        compose.SelectedText = Templates.Fill(template, current?.Title);
    }
    /// <summary>Schedules the typed message to send later, to this conversation.</summary>
    private void ScheduleCurrent() {
        var c = current;
        var text = compose.Text.Trim();
        if (c?.ReplyTo == null || c.IsGroup) return;
        if (text.Length == 0) {
            MessageBox.Show(this, "Type the message first, then click the clock to choose "
                          + "when it goes out.", "Schedule text");
            compose.Focus();
            return;
        }
        using var dlg = new ScheduleDialog(c.Title, text);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var all = ScheduleStore.Load();
        all.Add(new ScheduledText { Key = c.Key, Address = c.ReplyTo, Title = c.Title,
            Text = dlg.Message, When = dlg.When });
        ScheduleStore.Save(all);
        compose.Clear();
        UpdateHeader(c);                            // shows it on the heading
        historyStatus.Text = $"Scheduled for {dlg.When:ddd, MMM d h:mm tt}. "
            + "See Menu > Scheduled Texts to change it.";
    }

    /// <summary>Shows the appearance window; a wallpaper change is applied to the app.</summary>
    private void ShowAppearance() {
        using var w = new AppearanceWindow(
            name => SetTheme(name),
            name => {
                state.Background = name;
                state.Save();
                Theme.SetBackground(name);
                ApplyTheme();
            },
            (font, size) => SetFont(font, size));
        w.ShowDialog(this);
    }

    /// <summary>Writes the chosen conversations to a CSV spreadsheet.</summary>
    private async Task ExportAllCsvAsync() {
        using var w = new CsvWindow(history.Conversations);
        if (w.ShowDialog(this) != DialogResult.OK) return;
        using var save = new SaveFileDialog {
            Filter = "CSV spreadsheet (*.csv)|*.csv",
            FileName = $"All messages {DateTime.Now:yyyy-MM-dd}.csv",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // Conversations go out newest first.
        if (save.ShowDialog(this) == DialogResult.OK)
            await SaveCsvAsync(history.Conversations.OrderByDescending(x => x.LastTime).ToList(),
                w.From, w.To, save.FileName, openAfter: false);
    }

    /// <summary>Scheduled texts: the queue, and editing or deleting what's waiting.</summary>
    private void ShowScheduled() {
        using var w = new ScheduledWindow(
            s => SendScheduledAsync(s),            // "Send now" from the window
            () => { if (current != null) UpdateHeader(current); });     // edits change the heading
        w.ShowDialog(this);
    }

    /// <summary>Sends anything that's due; a text that was due too long ago
    /// (Pelravia wasn't running) is marked as missed instead.</summary>
    private async Task CheckScheduledAsync() {
        var all = ScheduleStore.Load();
        var now = DateTime.Now;
        // ToList takes a snapshot, because Mark and a send both load and save the store while the
        // loop runs. A due text with no link stays Waiting for the next check.
        foreach (var s in all.Where(s => s.Status == "Waiting" && s.When <= now).ToList()) {
            if (now - s.When > ScheduleStore.MaxLate) {
                Mark(s.Id, "Missed", "It was due while Pelravia wasn't running.");
                tray.ShowBalloonTip(8000, "Scheduled text not sent", $"The text to {s.Title} for {s.When:h:mm tt} "
                    + "was missed. Open Menu > Scheduled Texts to send or reschedule it.", ToolTipIcon.Warning);
            } else if (link != null) await SendScheduledAsync(s);
        }
    }

    /// <summary>Sends one scheduled text now, through the same path as a reply.</summary>
    private async Task<string?> SendScheduledAsync(ScheduledText s) {
        // Add returns false if the id is already in flight. The finally always takes it out again,
        // on success and on failure.
        if (!sendingScheduled.Add(s.Id)) return "it's being sent right now";     // a double click, say
        try {
            if (link == null) return "the iPhone isn't connected over Bluetooth right now";
            var conv = FindOrCreate(s.Key, s.Address, s.Title);
            var error = await SendToAsync(conv, s.Text);
            if (error == null) {
            var rest = ScheduleStore.Load();
            rest.RemoveAll(x => x.Id == s.Id);
            ScheduleStore.Save(rest);
            Program.Log("scheduled text sent");
                if (current != null) UpdateHeader(current);
                return null;
            }
            Mark(s.Id, "Failed", error);
            tray.ShowBalloonTip(8000, "Scheduled text not sent",
                "The text to " + s.Title + " couldn't be sent: " + error, ToolTipIcon.Warning);
            return error;
        } finally {
            sendingScheduled.Remove(s.Id);
        }
    }
    private static void Mark(string id, string status, string problem) {
        var all = ScheduleStore.Load();
        var it = all.FirstOrDefault(x => x.Id == id);
        // An id that is no longer in the store, for example one deleted meanwhile, is ignored.
        if (it == null) return;
        it.Status = status;
        it.Problem = problem;
        ScheduleStore.Save(all);
    }

    /// <summary>The sample pop-up of the tour. Only one opens, however fast it's clicked;
    /// leaving the window closes it again.</summary>
    private void ShowTourPopup() {
        // Set before the early return, so a pending hide leaves an already open pop-up alone.
        tourPopupWanted = true;
        if (tourPopup is { IsDisposed: false }) return;
        tourPopup = new ReplyPopup("tour-sample", "Maya Chen",
            "Are we still on for dinner tonight? I can pick you up around 7.",
            true, _ => Task.FromResult<string?>("This is only the tour's sample: nothing was sent."),
            () => { });
        tourPopup.ShowInCorner();
    }

    private void HideTourPopup() {
        tourPopupWanted = false;
        // The flag is checked again after queued work has run. A show that comes in between sets
        // it back to true and keeps the pop-up open.
        BeginInvoke(() => {                       // let a click on the pop-up window finish first
            if (!tourPopupWanted) { tourPopup?.Close(); tourPopup = null; }
        });
    }

    /// <summary>Turns dictation on, or off again if it's already on.</summary>
    private async Task ToggleDictationAsync() {
        if (listening) { StopDictation(pressKeys: true); return; }
        var problem = await Dictation.ProblemAsync();
        if (problem is not null) { Dictation.ShowProblem(this, problem); return; }
        compose.Focus();                    // the keys go where dictated text should land
        // Set only after the problem check, so a failed start leaves the look unchanged.
        listening = true;
        micLastChange = DateTime.Now; micPhase = false;
        SetMicIcon("miclive"); micPulse.Start();
        historyStatus.Text = "Listening… click the mic or press Esc to stop";
        Program.Log("mic: listening");
        BeginInvoke(Dictation.ToggleVoiceTyping);              // after the redraw
    }

    /// <summary>Stops the listening look. When the user pressed Esc, Windows
    /// already stops itself and must not get a second key press or the next
    /// dictation would start instead - so the keys are only sent on a mouse stop.</summary>
    private void StopDictation(bool pressKeys) {
        if (!listening) return;
        listening = false;
        micPulse.Stop();
        SetMicIcon("mic");
        ShowHistoryStatus();
        Program.Log("mic: stopped");
        if (pressKeys) { compose.Focus(); Dictation.ToggleVoiceTyping(); }
    }

    private void SetMicIcon(string name) {
        var old = micButton.Image;
        micButton.Image = Icons.Mic(LogicalToDeviceUnits(IconSize), name != "mic",
            name == "miclive2");
        // The old image is disposed only after the button holds the new one.
        old?.Dispose();
    }

    /// <summary>Opens the emoji panel (Windows ⊞ + .) after a short pause: a
    /// click on the emoji button would otherwise take the panel's focus away
    /// and close it at once.</summary>
    private void OpenEmojiPanel() {
        compose.Focus();
        BeginInvoke(() => {
            const byte WinKey = 0x5B, Dot = 0xBE;
            // keybd_event flag 0 presses a key and 2 releases it: Win down, dot down, dot up, Win
            // up.
            keybd_event(WinKey, 0, 0, 0);
            keybd_event(Dot, 0, 0, 0);
            keybd_event(Dot, 0, 2, 0);
            keybd_event(WinKey, 0, 2, 0);
        });
    }
}
