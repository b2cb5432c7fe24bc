/*
 * Runs the iPhone side of the main window: cable or Wi-Fi backups, USB plug-in detection, the
 * Bluetooth polling loop, contact names, and merging texts caught live over Bluetooth with the
 * backup history. The CancellationTokenSource in backingUp is the one "backup running" flag;
 * BackUpNowAsync sets it before its first await and clears it in its finally, and the plug-in,
 * offer and new-backup checks all step aside while it is set. The paused flag likewise makes
 * PhoneLoopAsync idle while setup runs. After a backup or a password is accepted, LoadHistoryAsync
 * reloads the history.
 */
using System.Drawing.Drawing2D;
using Pelravia.Shared;
using Windows.Devices.Enumeration;

namespace Pelravia;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Listeners such as the backup window get progress percentages, stage texts, and one final
    /// success flag with a message for each backup attempt that reports back.
    /// </summary>
    public event Action<int>? BackupProgress;
    public event Action<string>? BackupStage;
    public event Action<bool, string>? BackupDone;
    /// <summary>
    /// Running is defined by backingUp being non-null, so the property turns false in
    /// BackUpNowAsync's finally, before BackupDone is raised.
    /// </summary>
    public bool BackupRunning => backingUp is not null;
    public int BackupPercent => backupPercent;
    public DateTime BackupStarted { get; private set; }
    /// <summary>
    /// Cancelling the token ends the phone search, the demo loop or BackUpAsync, and the finally
    /// then reports "Backup stopped" instead of the tool's message.
    /// </summary>
    public void StopBackup() => backingUp?.Cancel();
    /// <summary>
    /// A disposed or never-made window is replaced, otherwise the existing one is brought forward;
    /// start is ignored while a backup runs, so a second request never begins a second backup.
    /// </summary>
    void ShowBackupWindow(bool start = false)
    {
        if (backupWindow is null || backupWindow.IsDisposed)
        {
            backupWindow = new BackupWindow(this, LastBackupText);
            backupWindow.Show(this);
        }
        else backupWindow.Activate();
        if (start && !BackupRunning) backupWindow.Start();
    }
    void OfferBackup()
    {
        if (backingUp is not null) return;
        suggestOnce = false;
        Program.Log("backup offer: last backup " + (BackupAgeDays?.ToString() ?? "none") + " days ago");
        var dlg = new TaskDialogPage
        {
            Caption = "Pelravia",
            Heading = "Back up your iPhone now?",
            Text = "Your iPhone is plugged in with a cable: the fastest and most reliable way to back it up for Pelravia " +
                   "(usually a few minutes).\n\nA backup brings in the texts you sent from the iPhone and your photos, " +
                   "and removes texts you deleted there. " + LastBackupText + "\n\n" +
                   "The iPhone asks for its passcode. Keep it plugged in until it's done.",
            Footnote = new TaskDialogFootnote("Turn this off: Menu > Suggest a backup when the iPhone is plugged in."),
            Icon = TaskDialogIcon.None,
            Buttons = { new TaskDialogButton("Back up", true) { Tag = 1 }, new TaskDialogButton("Not now", true) },
        };
        var b = TaskDialog.ShowDialog(this, dlg);
        // Only the button tagged 1 starts a backup; "Not now" or closing the dialog gives no int
        // Tag.
        if (b is { Tag: int n } && n == 1) ShowBackupWindow(true);
    }
    void ShowHistoryStatus()
    {
        // A Problem message replaces the summary entirely; otherwise the count uses N0, so 1234
        // conversations reads "1,234".
        historyStatus.Text = history.Problem
            ?? $"History: iPhone backup from {history.BackupTime:MMM d, h:mm tt}" +
               (history.Encrypted ? " (encrypted)" : "") + $" · {history.Conversations.Count:N0} conversations";
        historyStatus.ToolTipText = "Deleted something on your iPhone? It disappears from Pelravia after the next backup:\n" +
            "plug the iPhone in and click Back up now (top bar). Pelravia also picks up backups made in Apple Devices.";
    }
    /// <summary>
    /// Called with 0 on start and in the finally; the status line changes only above 0 while
    /// running, so the reset in the finally doesn't overwrite the restored text.
    /// </summary>
    void SetBackupButton(int percent)
    {
        backupPercent = percent;
        BackupTip();
        if (backingUp is not null && percent > 0)
            historyStatus.Text = $"Backing up the iPhone: {percent}%. Enter your passcode on the iPhone if it asks, and keep it plugged in.";
    }
    /// <summary>
    /// Keeps the status bar and the BackupStage listeners showing the same text.
    /// </summary>
    void Stage(string text)
    {
        historyStatus.Text = text;
        BackupStage?.Invoke(text);
    }
    public async Task BackUpNowAsync()
    {
        // Guards against a second concurrent backup; demo mode skips the check for the backup
        // tool.
        if (backingUp is not null) return;
        if (!demo && !PhoneBackup.Available)
        {
            BackupDone?.Invoke(false, "The backup tool is missing from this copy of Pelravia.");
            return;
        }
        // Set before the first await, so a reentrant call during the search already returns at the
        // guard above.
        backingUp = new CancellationTokenSource();
        BackupStarted = DateTime.Now;
        SetBackupButton(0);
        // Saved so a failed or stopped backup can put the status line back as it was.
        var before = historyStatus.Text;
        string? failed = null;
        try
        {
            Stage("Looking for the iPhone…");
            var phone = demo ? new PhoneBackup.Phone("demo", false) : null;
            // Up to six searches, with a one-second pause before each retry, so about five seconds
            // of waiting plus search time; a stop request ends it early.
            for (int tries = 0; phone is null && tries < 6 && !backingUp.IsCancellationRequested; tries++)
            {
                if (tries > 0) await Task.Delay(1000);
                phone = await PhoneBackup.FindPhoneAsync();
            }
            if (phone is null)
            {
                failed = "No iPhone found. Plug it into this PC with a USB cable and unlock it, then click Back up now again.";
                // The return still runs the finally, which restores the status and raises
                // BackupDone with this message.
                return;
            }
            Stage(phone.WiFi
                ? "Backing up over Wi-Fi. Enter your passcode on the iPhone when it asks."
                : "Backing up over the USB cable. Enter your passcode on the iPhone when it asks.");
            // Reports that arrive after the finally has cleared backingUp are dropped, so a late
            // percentage can't overwrite the finished state.
            var progress = new Progress<int>(p => { if (backingUp is not null) { SetBackupButton(p); BackupProgress?.Invoke(p); } });
            PhoneBackup.Result result;
            if (demo)
            {
                // Demo mode steps 0, 2, …, 100: 51 reports 300 ms apart, about 15 seconds,
                // stopping early on cancel.
                for (int p = 0; p <= 100 && !backingUp.IsCancellationRequested; p += 2)
                {
                    ((IProgress<int>)progress).Report(p);
                    await Task.Delay(300);
                }
                result = new PhoneBackup.Result(!backingUp.IsCancellationRequested, "Backup stopped.");
            }
            else result = await PhoneBackup.BackUpAsync(phone, progress, backingUp.Token);
            Program.Log($"back up now ({(phone.WiFi ? "Wi-Fi" : "USB")}): " + (result.Ok ? "ok" : result.Message));
            if (!result.Ok)
                failed = backingUp.IsCancellationRequested ? "Backup stopped. The last finished backup is unchanged." : result.Message;
        }
        finally
        {
            // Cleared first, so BackupRunning is false by the time BackupDone handlers run and the
            // next backup can start.
            backingUp?.Dispose();
            backingUp = null;
            SetBackupButton(0);
            if (failed is not null)
            {
                historyStatus.Text = before;
                BackupDone?.Invoke(false, failed);
            }
        }
        // The success path runs after the finally, so the running flag and the button are already
        // reset.
        if (failed is not null) return;
        Stage("Backup finished. Loading your messages…");
        await LoadHistoryAsync();
        // The prefix goes onto whatever status text the reload left.
        historyStatus.Text = "Backup finished · " + historyStatus.Text;
        BackupDone?.Invoke(true, "Backup finished. Your messages are up to date.");
        // Announce the finish on the tray only when the window is hidden;
        // the progress window already says it otherwise.
        if (!Visible)
            tray.ShowBalloonTip(4000, "Pelravia", "iPhone backed up: message history updated.",
                ToolTipIcon.None);
    }
    /// <summary>
    /// HiddenTexts records the text so later backups don't bring it back; the message is then taken
    /// out of the in-memory conversation and the list and view are redrawn.
    /// </summary>
    void DeleteInPelravia(Conversation c, ChatMessage m)
    {
        var dlg = new TaskDialogPage
        {
            Caption = "Pelravia",
            Heading = "Delete this text in Pelravia?",
            Text = "It's removed from Pelravia on this PC, and stays removed after new backups.\n\n" +
                   "It stays on your iPhone: the iPhone doesn't let other devices delete texts. " +
                   "To delete it there too, delete it in Messages on the iPhone.",
            Icon = TaskDialogIcon.None,
            Buttons = { new TaskDialogButton("Delete", true) { Tag = 1 }, TaskDialogButton.Cancel },
        };
        var b = TaskDialog.ShowDialog(this, dlg);
        // Cancel or closing the dialog gives no int Tag, so nothing is deleted.
        if (b is not { Tag: int n } || n != 1) return;
        HiddenTexts.Hide(c, m);
        c.Messages.Remove(m);
        RefreshList();
        ShowConversation(c);
    }
    /// <summary>
    /// Rebuilds the name map by overwriting in priority order: backup names, then iPhone contacts,
    /// then the user's own names. Raw entries use TryAdd, so an existing key keeps its value.
    /// </summary>
    void ApplyNames()
    {
        history.Contacts.Clear();
        foreach (var (address, name) in backupNames) history.Contacts[address] = name;
        foreach (var (address, name) in phoneContacts.Names) history.Contacts[address] = name;
        foreach (var (k, v) in phoneContacts.Raw) history.Raw.TryAdd(k, v);
        // The user's own names win over everything else.
        foreach (var (address, name) in LocalNames.Load()) history.Contacts[address] = name;
        // A 1:1 chat is named for the person; group names stay as they are.
        foreach (var c in history.Conversations.Where(c => !c.IsGroup && c.ReplyTo is not null))
            c.Title = history.NameFor(c.ReplyTo) ?? c.ReplyTo!;
    }
    /// <summary>
    /// Folds the stored live texts into the loaded history, dropping those the backup proves were
    /// deleted on the iPhone and rewriting the store when anything leaves it.
    /// </summary>
    void MergeLive()
    {
        var entries = LiveStore.Load();
        var keep = new List<LiveEntry>();
        var dropped = new List<LiveEntry>();
        // A live text older than the backup (and older than its newest text) was
        // on the phone when the backup was taken; if the backup doesn't have it,
        // it was deleted on the iPhone.
        var backupUsable = !demo && history.BackupTime is not null && history.Problem is null
            && !history.NeedsPassword && history.Conversations.Count > 0;
        // The newest non-live message time, or DateTime.MinValue when the backup has no texts.
        var lastTouched = history.Conversations.SelectMany(c => c.Messages)
            .Where(m => !m.Live).Select(m => m.Time).DefaultIfEmpty(DateTime.MinValue).Max();
        // The fence is the earlier of backup time minus five minutes and the newest backup text.
        // Example: backup at 10:00 with newest text at 9:40 gives 9:40, so a missing live text
        // from 9:30 is dropped and one from 9:50 is kept.
        var fence = new[] { history.BackupTime?.AddMinutes(-5) ?? DateTime.MinValue, lastTouched }.Min();
        foreach (var e in entries)
        {
            // May add a new, empty conversation to the history; the drop branch below removes it
            // again.
            var c = FindOrCreate(e.Key, e.Address, e.Title);
            // The backup may already hold this exact text.
            if (c.Messages.Any(m => !m.Live && LiveStore.SameText(m, e.FromMe, e.Text, e.Time))) continue;
            if (backupUsable && e.Time < fence)
            {
                dropped.Add(e);
                if (c.Messages.Count == 0) history.Conversations.Remove(c);   // FindOrCreate made it for this text alone
                continue;
            }
            // A tapback is applied to the message it reacts to instead of being added as a text,
            // but its entry stays in the store.
            if (Tapbacks.Apply(c, e.Text, e.FromMe ? "You" : c.Title, e.Time)) { keep.Add(e); continue; }
            c.Add(new ChatMessage { Time = e.Time, FromMe = e.FromMe, Text = e.Text, Live = true,
                Sender = e.FromMe ? null : c.Title });
            keep.Add(e);
        }
        if (dropped.Count > 0)
        {
            // Dropped texts are appended to the ones already saved in live-dropped.json, not
            // written over them.
            var saved = AppData.Read<List<LiveEntry>>("live-dropped.json");
            saved.AddRange(dropped);
            AppData.Write("live-dropped.json", saved);
        }
        // The store is rewritten only when some entry left it as dropped or now in the backup.
        if (keep.Count != entries.Count) LiveStore.Save(keep);
        Program.Log($"kept texts: {keep.Count} kept, {dropped.Count} dropped (deleted on the iPhone " +
            $"before the {history.BackupTime:MMM d HH:mm} backup), {entries.Count - keep.Count - dropped.Count} now in the backup");
    }
    Conversation FindOrCreate(string key, string? address, string? title)
    {
        var c = history.Conversations.FirstOrDefault(x => x.Key == key);
        if (c is not null) return c;
        // The title prefers a contact name, then the given title, then the raw address, then
        // "Unknown".
        c = new Conversation { Key = key, Title = history.NameFor(address) ?? title ?? address ?? "Unknown", ReplyTo = address };
        history.Conversations.Add(c);
        return c;
    }
    async Task CheckForNewBackupAsync()
    {
        // Skipped while history is loading, setup has paused things, or a backup of our own is
        // writing.
        if (loadingHistory || paused || backingUp is not null) return;
        var path = await Task.Run(HistoryLoader.FindBackup);
        if (path is null) return;
        var date = HistoryLoader.BackupDate(path);
        // The same path with the same backup time means nothing new to load.
        if (path == history.BackupPath && date == history.BackupTime) return;
        // A folder written to within the last 90 seconds is treated as still being written; a
        // later check picks it up.
        if ((DateTime.Now - Directory.GetLastWriteTime(path)).TotalSeconds < 90)
        {
            historyStatus.Text = "A new iPhone backup is being written…";
            return;
        }
        await LoadHistoryAsync();
        if (!Visible)
            tray.ShowBalloonTip(4000, "Pelravia", "Message history updated from the new iPhone backup.", ToolTipIcon.None);
    }
    void WatchUsb()
    {
        try
        {
            // Watches the device interfaces in this class and reports each one's InterfaceEnabled
            // property.
            var watcher = DeviceInformation.CreateWatcher(
                "System.Devices.InterfaceClassGuid:=\"{A5DCBF10-6530-11D2-901F-00C04FB951ED}\"",
                new[] { "System.Devices.InterfaceEnabled" });
            var enabledNow = new Dictionary<string, bool>();
            var lastPlug = DateTime.MinValue;
            // Records the state each interface starts in; a missing property counts as disabled.
            watcher.Added += (_, d) => enabledNow[d.Id] = (bool?)d.Properties["System.Devices.InterfaceEnabled"] ?? false;
            watcher.Updated += (_, d) =>
            {
                // Updates for interfaces never seen in Added are ignored.
                if (!enabledNow.TryGetValue(d.Id, out var was)) return;
                // One plug-in fires several updates: act on the first.
                if (d.Properties.TryGetValue("System.Devices.InterfaceEnabled", out var now)
                    && now is true && was == false && usbReady
                    && DateTime.Now - lastPlug > TimeSpan.FromSeconds(10))
                    { lastPlug = DateTime.Now; BeginInvoke(IphonePluggedIn); }
                // The stored state changes only when the update actually carries a bool.
                if (now is true || now is false) enabledNow[d.Id] = now is true;
            };
            watcher.Removed += (_, d) => enabledNow.Remove(d.Id);
            // Devices already present at startup come in through Added, so plug-ins count only
            // once this first pass is done.
            watcher.EnumerationCompleted += (_, _) => usbReady = true;
            watcher.Start();
            usbWatcher = watcher;
        }
        catch (Exception e) { usbWatcher = null; Program.Log("USB watcher failed: " + e.Message); }
    }
    void IphonePluggedIn()
    {
        // Refresh the battery reading whenever the phone is plugged in.
        _ = RefreshBatteryAsync();
        if (backingUp is not null) return;
        // An offer needs an overdue backup and no active Quiet period; otherwise, or within ten
        // minutes of the last offer, it falls through to the plain hint below.
        if (BackupOverdue && !state.Quiet.IsActive(DateTime.Now))
        {
            // Don't offer again within ten minutes.
            if (DateTime.Now - lastBackupOffer > TimeSpan.FromMinutes(10))
            {
                lastBackupOffer = DateTime.Now;
                // A visible, unminimized window gets the dialog; otherwise a tray balloon is shown
                // and pendingBackupOffer remembers the offer.
                if (Visible && WindowState != FormWindowState.Minimized) OfferBackup();
                else
                {
                    pendingBackupOffer = true;
                    tray.ShowBalloonTip(10000, "iPhone plugged in",
                        "The cable is the best way to back it up for Pelravia. Click here to back up now.", ToolTipIcon.None);
                }
                return;
            }
        }
        historyStatus.Text = "iPhone plugged in: click Back up now (top bar) to update your history and remove texts you deleted on the iPhone.";
        // The balloon is shown only when the user might not see the status line.
        if (!Visible || Form.ActiveForm != this)
            tray.ShowBalloonTip(6000, "iPhone plugged in",
                "To update your message history, click Back up now in Pelravia.", ToolTipIcon.None);
    }
    /// <summary>
    /// Asks again after each wrong password; a cancelled dialog or any other error ends the loop.
    /// </summary>
    async Task AskBackupPasswordAsync()
    {
        var backup = history.BackupPath;
        if (backup is null || demo) return;
        while (true)
        {
            string password;
            using (var dlg = new PasswordDialog())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                password = dlg.Password;
            }
            historyStatus.Text = "Checking the backup password…";
            byte[] key;
            try
            {
                key = await Task.Run(() => EncryptedBackup.DeriveKey(backup, password));
                // The key is saved for this backup before reloading, so the reload can open it.
                BackupKey.Save(backup, key);
                await LoadHistoryAsync();
                return;
            }
            catch (WrongPasswordException)
            {
                ShowHistoryStatus();
                MessageBox.Show(this, "That isn't the backup password. It's the one chosen in Apple Devices (or iTunes) for " +
                    "Encrypt local backup, not the iPhone's passcode.", "Pelravia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception e)
            {
                ShowHistoryStatus();
                MessageBox.Show(this, "Couldn't open the backup: " + e.Message, "Pelravia");
                return;
            }
        }
    }
    void SaveContact(string address, string? name)
    {
        using var dlg = new ContactDialog(address, name);
        // A cancelled dialog or an empty name leaves everything unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.FullName.Length == 0) return;
        LocalNames.Save(address, dlg.FullName);
        // ApplyNames puts the new local name above backup and iPhone names.
        ApplyNames();
        RefreshList();
        if (current is not null) ShowConversation(current);
    }
    async Task RefreshContactsAsync(bool force = false)
    {
        // Without force, reads wait for nextContactsTry: 6 hours after a success, 10 minutes after
        // a failure.
        if (link is null || !force && DateTime.Now < nextContactsTry) return;
        try
        {
            var book = await link.ReadContactsAsync();
            var map = book.Names;
            phoneContacts = new PhoneContacts { Fetched = DateTime.Now, Names = map, Raw = book.Raw };
            // In demo mode an empty read isn't saved over the cache.
            if (!demo || map.Count > 0) phoneContacts.Save();
            // Counts distinct names, since several addresses can map to the same person.
            contactsNote = $"Contacts from iPhone: {map.Values.Distinct().Count():N0} (updated {DateTime.Now:h:mm tt})";
            nextContactsTry = DateTime.Now.AddHours(6);
            ApplyNames();
            RefreshList();
            if (current is not null) UpdateHeader(current);
        }
        catch (Exception e)
        {
            // Failure text that mentions Sync Contacts becomes a hint about that setting; the
            // older cached names stay in use and are mentioned.
            contactsNote = e.Message.Contains("Sync Contacts")
                ? "Contacts: turn on Sync Contacts for this PC on the iPhone"
                : "Contacts from iPhone: couldn't read (" + e.Message + ")";
            if (phoneContacts.Names.Count > 0)
                contactsNote += $"; using {phoneContacts.Names.Values.Distinct().Count():N0} from {phoneContacts.Fetched:MMM d}";
            nextContactsTry = DateTime.Now.AddMinutes(10);
            if (force)
                MessageBox.Show(this, char.ToUpper(e.Message[0]) + e.Message[1..], "Pelravia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
    void ShowFromTray()
    {
        Show();
        // Restores a minimized window before activating it, so it actually comes to the front.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }
    async Task RunSetupAsync(bool firstRun = false)
    {
        if (paused) return;
        paused = true;
        // Setting paused first keeps PhoneLoopAsync from reconnecting; with link null, the loop
        // reconnects once paused is cleared.
        if (link is not null) { try { await link.DisposeAsync(); } catch { } link = null; }
        SetPhone("iPhone: paused for setup");
        var before = history.BackupTime;
        using var wizard = new SetupWizard(demo ? new DemoProbe() : new RealProbe());
        if (Visible) wizard.ShowDialog(this);
        else wizard.ShowDialog();
        paused = false;
        // The wizard may have made a new backup: load it if so.
        if (!firstRun && !demo && HistoryLoader.CheckBackup().Time != before)
            await LoadHistoryAsync();
    }
    async Task PhoneLoopAsync()
    {
        // Each pass connects if needed, polls once, applies the texts, maybe refreshes contacts,
        // then waits; any exception drops the link so the next pass reconnects.
        while (!IsDisposed)
        {
            if (paused) { await Task.Delay(500); continue; }
            try
            {
                if (link is null)
                {
                    SetPhone("iPhone: connecting over Bluetooth…");
                    link = demo ? new DemoLink() : await MapLink.ConnectAsync(watcher);
                    SetPhone("iPhone: connected to " + link.Name + " (Bluetooth)");
                    // A contacts cache under 6 hours old is fresh enough: wait
                    // until it ages out before reading the phone's contacts again.
                    if (nextContactsTry == DateTime.MinValue && phoneContacts.Fetched.AddHours(6) > DateTime.Now)
                        nextContactsTry = phoneContacts.Fetched.AddHours(6);
                }
                var clock = System.Diagnostics.Stopwatch.StartNew();
                var batch = await link.PollAsync();
                NotePoll(clock.Elapsed.TotalMilliseconds);
                failsInRow = 0;
                // Incoming texts count as activity, which keeps the checks
                // quick for a while (see NextCheckDelay).
                if (batch.Count > 0) lastActivity = DateTime.Now;
                ApplyIncoming(batch);
                await RefreshContactsAsync();
                await Task.Delay(NextCheckDelay());
            }
            catch (Exception e)
            {
                pollErrors++;
                failsInRow++;
                SetPhone("iPhone: not connected, retrying (" + e.Message + ")");
                if (link is not null) { try { await link.DisposeAsync(); } catch { } link = null; }
                // Waits 2 seconds after the first failure in a row and 15 seconds after later
                // ones.
                await Task.Delay(failsInRow == 1 ? 2000 : 15000);   // retry once quickly, then back off
            }
        }
    }
    /// <summary>
    /// Tiers in order: battery saver 10 s, activity within two minutes 1.5 s, focused window 2 s,
    /// visible window 3 s, hidden or minimized 4 s.
    /// </summary>
    int NextCheckDelay()
    {
        // Battery saver checks least often.
        if (state.BatterySaver) return 10_000;
        if (DateTime.Now - lastActivity < TimeSpan.FromMinutes(2)) return 1500;   // an exchange is happening: stay quick
        if (Visible && Form.ActiveForm == this) return 2000;
        if (Visible && WindowState != FormWindowState.Minimized) return 3000;
        return 4000;
    }
    void NotePoll(double ms)
    {
        polls++;
        pollTotalMs += ms;
        pollMaxMs = Math.Max(pollMaxMs, ms);
        // Logs the running totals on every 100th poll.
        if (polls % 100 == 0)
            Program.Log($"checks: {polls}, average {pollTotalMs / polls:F0} ms, slowest {pollMaxMs:F0} ms, connection errors {pollErrors}");
    }
    void SetPhone(string text)
    {
        if (IsDisposed) return;
        lastPhoneText = text;
        // The battery reading, when known, is appended to the text, while the light color comes
        // from the text alone.
        var show = text + (battery is { } b ? $"  ·  iPhone battery {b.percent}%{(b.charging ? ", charging" : "")}" : "");
        // Capped at 130 characters plus an ellipsis.
        phoneStatus.Text = show.Length > 130 ? show[..130] + "…" : show;
        var light = StatusLights.For(text);
        // The menu dot shows for a red light, or for an orange one after a failed poll while not
        // paused.
        var dot = light == StatusLights.Light.Red
            || (light == StatusLights.Light.Orange && failsInRow > 0 && !paused);
        if (dot != menuDot)
        {
            menuDot = dot;
            // Icons are redrawn only once the window handle exists.
            if (IsHandleCreated) ApplyIcons();
            toggleTip.SetToolTip(menuButton, dot
                ? "Menu: the iPhone isn't connected over Bluetooth"
                : "Menu");
        }
        // The orb image is rebuilt only when the color changes, and the old image is disposed
        // after the swap.
        if (light == shownLight) return;
        shownLight = light;
        var old = phoneStatus.Image;
        phoneStatus.Image = StatusLights.Orb(light, LogicalToDeviceUnits(14));
        old?.Dispose();
    }

}
