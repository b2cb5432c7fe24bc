/*
 * Wires the main window's menus, tray and header hover, watches for an iPhone USB interface coming
 * online, and builds action menus for links and pins. BuildControls attaches handlers once, and
 * most context menus are refilled in their Opening event from the current conversation and license
 * state, so each showing reflects that moment. WatchForIphone keeps a per-device enabled map
 * shared by its watcher callbacks and passes a plug-in event to the UI thread. ShowPins refills
 * pinnedHere, which the message menu later reads to choose between Pin and Unpin. Testing maps a
 * name to a scripted UI action.
 */
using System.Diagnostics;
using System.Linq;
using Pelravia.Shared;
using Windows.Devices.Enumeration;

namespace Pelravia;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Checks whether at least 200×100 pixels of the window's current bounds overlap some screen's
    /// working area, and switches to centre-screen placement if none does; StartPosition is only
    /// read when the form is first shown.
    /// </summary>
    void CenterIfOffScreen()
    {
        var r = new Rectangle(Location, Size);
        bool visible = Screen.AllScreens.Any(s =>
        {
            var a = Rectangle.Intersect(s.WorkingArea, r);
            // A sliver of overlap, such as 50 pixels wide on one screen, doesn't count as visible.
            return a.Width >= 200 && a.Height >= 100;
        });
        if (!visible)
            StartPosition = FormStartPosition.CenterScreen;
    }

    /// <summary>
    /// Attaches the menu, timer and hover handlers once and returns the form so the call can be
    /// chained; the Handlers argument supplies the tray actions.
    /// </summary>
    private MainForm BuildControls(Handlers on)
    {
        SuspendLayout();

        // The counter is captured by the tick closure, so it persists across ticks.
        int licenseTicks = 0;
        licenseTimer.Tick += async (_, _) =>
        {
            licenseTicks++;
            // The refresh branch is tested first, so ticks 30 through 150 call UpdateLicense while
            // tick 180 calls RefreshAsync instead, and the cycle repeats.
            if (licenseTicks % 180 == 0) await licensing!.RefreshAsync();
            else if (licenseTicks % 30 == 0) UpdateLicense();
        };

        var mainMenu = new ContextMenuStrip();
        mainMenu.Opening += (_, _) => FillMainMenu(mainMenu);
        menuButton.Click += (_, _) => mainMenu.Show(menuButton, new Point(0, menuButton.Height));

        var templateMenu = new ContextMenuStrip();
        templateMenu.Opening += (_, _) => FillTemplateMenu(templateMenu);
        // The bottom templates button opens the menu above and to the right of itself, while the
        // top one drops it below.
        templatesButton.Click += (_, _) => templateMenu.Show(templatesButton, new Point(0, 0), ToolStripDropDownDirection.AboveRight);
        templatesTop.Click += (_, _) => templateMenu.Show(templatesTop, new Point(0, templatesTop.Height));

        var trayMenu = new ContextMenuStrip();
        trayMenu.Opening += (_, _) =>
        {
            // Opening runs on every show, so the items are cleared first; without this, entries
            // would pile up.
            trayMenu.Items.Clear();
            trayMenu.Items.Add("Open Pelravia", null, on.TrayOpen);
            trayMenu.Items.Add("Setup…", null, on.TraySetup);
            trayMenu.Items.Add(StartWithWindowsItem());
            // The license-key entry appears for any license kind other than Licensed.
            if (licensing!.Status.Kind != LicenseKind.Licensed)
                trayMenu.Items.Add("Enter license key…", null, on.TrayEnterLicenseKey);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Exit", null, on.TrayExit);
        };
        tray.ContextMenuStrip = trayMenu;

        var messageMenu = new ContextMenuStrip();
        messageMenu.Opening += (_, e) =>
        {
            messageMenu.Items.Clear();
            ChatMessage? m;
            // The menu is cancelled when no conversation is open or the cursor, converted to chat
            // coordinates, isn't over a message; m is assigned inside the condition, so that
            // lookup only runs when current is set.
            if (current == null || (m = chat.MessageAt(chat.PointToClient(Cursor.Position))) == null) { e.Cancel = true; return; }
            // pinnedHere is the list ShowPins filled for this conversation; the match decides both
            // the label and the direction of the toggle.
            bool pinned = pinnedHere.Any(p => PinnedMessages.Matches(p, m));
            var code = OneTimeCode.Find(m.Text);
            // A copy-code item is added only when OneTimeCode.Find recognises something in the
            // text.
            if (code != null) messageMenu.Items.Add("Copy code " + code, null, (_, _) => OneTimeCode.Copy(code));
            messageMenu.Items.Add(pinned ? "Unpin message" : "📌  Pin message", null, (_, _) => SetPinned(current, m, !pinned));
            if (m.Text.Length > 0) messageMenu.Items.Add("Copy text", null, (_, _) => Clipboard.SetText(m.Text));
            // The conversation is captured now, so the delete acts on the conversation the menu
            // opened for even if current changes before the click.
            var conv = current;
            messageMenu.Items.Add(new ToolStripSeparator());
            messageMenu.Items.Add("Delete in Pelravia…", null, (_, _) => DeleteInPelravia(conv, m));

            // Reactions are offered only in one-to-one conversations that have a reply address,
            // and the submenu and its separator are inserted at positions 0 and 1 so they sit
            // above everything added earlier.
            if (!current.IsGroup && current.ReplyTo != null)
            {
                var sub = new ToolStripMenuItem("React");
                // The user's own reaction is found by the literal "You"; if there is none this is
                // null and no kind is checked.
                var existing = m.Reactions.FirstOrDefault(r => r.Who == "You")?.Emoji;
                var target = current;
                // Each label has " at" removed from the kind's past-tense text.
                foreach (var (emoji, past, _) in Tapbacks.Kinds)
                    sub.DropDownItems.Add(new ToolStripMenuItem(emoji + "   " + past.Replace(" at", ""), null,
                        async (_, _) => await ReactAsync(target, m, emoji)) { Checked = existing == emoji });
                sub.DropDownItems.Add(new ToolStripSeparator());
                // This disabled item only explains how reactions are sent.
                sub.DropDownItems.Add(new ToolStripMenuItem("Sent as a short text (Bluetooth can only send text)") { Enabled = false });
                messageMenu.Items.Insert(0, sub);
                messageMenu.Items.Insert(1, new ToolStripSeparator());
            }
        };
        chat.ContextMenuStrip = messageMenu;

        var convMenu = new ContextMenuStrip();
        // The menu opens only when the selected item is an Entry with a conversation and
        // FillConversationMenu returns true for it; otherwise Opening is cancelled.
        convMenu.Opening += (_, e) => e.Cancel = !(convList.SelectedItem is Entry { Conv: var conv } && FillConversationMenu(convMenu, conv));
        convList.ContextMenuStrip = convMenu;

        // This holds the copyable text under the pointer at the last move, so the tooltip is shown
        // or hidden only when that text changes, not on every move.
        string? overText = null;
        header.MouseMove += (_, e) =>
        {
            var s = CopyableAt(e.Location);
            header.Cursor = s != null ? Cursors.Hand : Cursors.Default;
            if (s != overText)
            {
                // The tooltip sits below and to the right of the pointer for three seconds.
                if (s != null) toggleTip.Show("Copy", header, e.X + 10, e.Y + 18, 3000);
                else toggleTip.Hide(header);
            }
            overText = s;
        };
        // Leaving the header hides any open tooltip and resets overText, so re-entering over the
        // same text shows the tooltip again.
        header.MouseLeave += (_, _) =>
        {
            if (overText != null) toggleTip.Hide(header);
            overText = null;
        };
        ResumeLayout(false);
        return this;
    }

    /// <summary>
    /// Records each matching interface's enabled flag and raises IphonePluggedIn when one goes from
    /// disabled or unknown to enabled. The Added, Updated and Removed callbacks share enabledNow
    /// and lastPlug.
    /// </summary>
    void WatchForIphone(DeviceWatcher watcher)
    {
        var enabledNow = new Dictionary<string, bool>();
        DateTime lastPlug = default;

        void NoteAdapter(string id, object? enabled, string how)
        {
            // Device ids that don't contain this fixed fragment, compared case-insensitively, are
            // ignored.
            if (!id.Contains(@"VID_05AC&PID_12", StringComparison.OrdinalIgnoreCase)) return;
            // A missing or non-boolean property counts as disabled.
            bool on = enabled is bool b && b;
            bool was;
            // The read and the write happen under one lock, so concurrent callbacks see a
            // consistent previous value.
            lock (enabledNow) { was = enabledNow.GetValueOrDefault(id); enabledNow[id] = on; }
            // The new state is stored even when returning here; nothing fires unless usbReady is
            // set, the interface is now on and it wasn't on before.
            if (!usbReady || !on || was) return;
            // A second enable within 10 seconds of the last reported one is dropped; lastPlug
            // starts at default, so the first one always passes.
            if ((DateTime.Now - lastPlug).TotalSeconds < 10) return;        // updates arrived together
            lastPlug = DateTime.Now;
            Program.Log("iPhone plugged in (USB, " + how + ")");
            // Watcher events arrive off the UI thread, so BeginInvoke queues the handler on the
            // form's thread.
            BeginInvoke(IphonePluggedIn);
        }

        watcher.Added += (_, device) =>
            NoteAdapter(device.Id, device.Properties.GetValueOrDefault("System.Devices.InterfaceEnabled"), "added");
        watcher.Updated += (_, update) =>
        {
            // Updates without the enabled property leave the stored state unchanged.
            if (update.Properties.TryGetValue("System.Devices.InterfaceEnabled", out var enabled))
                NoteAdapter(update.Id, enabled, "re-enabled");
        };
        watcher.Removed += (_, update) =>
        {
            // Marking a removed interface false lets a later add or enable count as a new plug-in.
            lock (enabledNow) enabledNow[update.Id] = false;       // unplugged
        };
    }

    /// <summary>
    /// Pins whose message isn't among the chat's loaded messages stay in pinnedHere but get no menu
    /// item.
    /// </summary>
    void ShowPins(Conversation c)
    {
        pinnedHere = PinnedMessages.Load().Where(p => p.Key == c.Key).ToList();
        pinsMenu.Items.Clear();
        foreach (var pin in pinnedHere)
        {
            var m = chat.Messages.FirstOrDefault(x => PinnedMessages.Matches(pin, x));
            if (m == null) continue;
            // Each item captures its own message, so clicking it jumps to that message.
            pinsMenu.Items.Add(m.Text, null, (_, _) => JumpTo(m));
        }
    }

    /// <summary>
    /// Shows a one-off menu at the cursor whose actions depend on the link kind: phone number,
    /// address, or anything else, which gets calendar actions.
    /// </summary>
    void OpenLink(LinkItem link, string shown)
    {
        void Open(string target)
        {
            // Shell execute lets the system pick the handler for the target; a failure is shown in
            // a message box rather than thrown.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception error) { MessageBox.Show(this, "Couldn't open it: " + error.Message, "Pelravia"); }
        }

        var menu = new ContextMenuStrip();
        if (link.Kind == LinkKind.Phone)
        {
            menu.Items.Add("Text this number", null, (_, _) => TextNumber(link.Value));
            menu.Items.Add("Copy", null, (_, _) => CopyText(shown));
        }
        else if (link.Kind == LinkKind.Address)
        {
            menu.Items.Add("Open in Google Maps", null,
                (_, _) => Open("https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(link.Value)));
            menu.Items.Add("Copy", null, (_, _) => CopyText(shown));
        }
        else
        {
            // The event title falls back to the app name when no conversation is open.
            string eventTitle = current?.Title ?? "Pelravia";
            var add = new ToolStripMenuItem("Add to calendar");
            add.DropDownItems.Add("Google Calendar", null, (_, _) =>
            {
                // Picking a calendar also stores the choice, so later clicks on the parent item go
                // straight to it.
                state.Calendar = "google";
                SaveState();
                Open(Linkify.GoogleCalendarUrl(link, eventTitle));
            });
            add.DropDownItems.Add("Outlook", null, (_, _) =>
            {
                state.Calendar = "outlook";
                SaveState();
                Open(Linkify.OutlookUrl(link, eventTitle));
            });
            add.DropDownItems.Add("Save as .ics file", null, (_, _) =>
            {
                state.Calendar = "file";
                SaveState();
                SaveIcs(link, eventTitle);
            });
            add.Click += (_, _) =>
            {
                // Any stored value other than google or outlook, including none, saves an .ics
                // file.
                if (state.Calendar == "google") { Open(Linkify.GoogleCalendarUrl(link, eventTitle)); return; }
                if (state.Calendar == "outlook") { Open(Linkify.OutlookUrl(link, eventTitle)); return; }
                SaveIcs(link, eventTitle);
            };
            menu.Items.Add(add);
            menu.Items.Add("Copy", null, (_, _) => CopyText(shown));
        }
        // Disposal is deferred with BeginInvoke so it doesn't run inside the menu's own Closed
        // event.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(Cursor.Position);
    }

    /// <summary>
    /// Selects a conversation, by exact title or else the first pinned one, then runs the action
    /// named by which; an unknown name only does the selection.
    /// </summary>
    internal void Testing(string which, string title)
    {
        var conv = history.Conversations.FirstOrDefault(c => c.Title == title)
                   ?? history.Conversations.FirstOrDefault(c => state.Pinned.Contains(c.Key));
        if (conv != null) ShowConversation(conv);

        var tests = new Dictionary<string, Action>
        {
            ["contact"] = () => SaveContact(current.ReplyTo, current.Title),
            ["mic"] = () => Program.Log($"mic test: listening={listening}, status='{historyStatus.Text}'"),
            ["editor"] = () =>
            {
                var editor = new TemplateEditor("On my way, see you soon");
                editor.Show(this);
                editor.Mic.TestStartAsync();
            },
            ["spell"] = async () =>
            {
                // Because this lambda is an Action, test() returns at the first await and the
                // counts are logged 900 ms later.
                await Task.Delay(900);
                Program.Log("spell test: underlined words=" + Spelling.ErrorCount(compose) +
                            ", suggestions for one=" + Spelling.SuggestionCount(compose, "tset"));
            },
            ["license"] = () => ShowLicense(null),
            ["export"] = async () => await ExportAllCsvAsync(),
            ["rects"] = () =>
            {
                // Adds the outline painter and forces a repaint so the outlines appear at once.
                header.Paint += TestNumberPaint;
                header.Invalidate();
            },
            ["exit"] = () => Program.Log("exit test: answered " + (ConfirmExit() ? "Exit" : "Keep running")),
            ["backup"] = () =>
            {
                // Each window is disposed by its using declaration once ShowDialog returns.
                using var window = new CloudBackupWindow(() => CloudBackup.Collect(history), () => { });
                window.ShowDialog(this);
            },
            ["bluetooth"] = () =>
            {
                using var window = new BluetoothCheckWindow(() => phoneStatus.Text);
                window.ShowDialog(this);
            },
            ["templates"] = () =>
            {
                using var window = new TemplatesWindow();
                window.ShowDialog(this);
            },
            ["schedule"] = () =>
            {
                using var dialog = new ScheduleDialog("Jordan Lee", "Reminder: dentist Thursday 10 AM", DateTime.Today.AddDays(2).AddHours(9));
                dialog.ShowDialog(this);
            },
            ["schedule-blank"] = () =>
            {
                using var dialog = new ScheduleDialog("Maya Chen", "See you at lunch!", null);
                dialog.ShowDialog(this);
            },
            ["quiet"] = () =>
            {
                QuietHours hours = new() { Enabled = true };
                using var window = new QuietHoursDialog(hours);
                window.ShowDialog(this);
            },
        };
        if (tests.TryGetValue(which, out var test)) test();
    }

    /// <summary>
    /// One pixel comes off the width and height because DrawRectangle also draws the right and
    /// bottom edge, so each outline stays inside its rectangle.
    /// </summary>
    void TestNumberPaint(object? sender, PaintEventArgs e)
    {
        using var pen = new Pen(Color.Red);
        foreach (var r in new[] { NameRect(), NumberRect() })
            e.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
    }
}
