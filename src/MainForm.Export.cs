/*
 * Handles what the main form does when a detected link in a message is activated, plus the jump,
 * new-text, export and print commands. Web and mail links open directly through Launch; other
 * kinds get a short-lived context menu whose items call TextNumber, OpenMaps, AddToCalendar or
 * SaveIcs. Each path that switches conversation empties the search box, sets current, rebuilds the
 * list and then shows the conversation, in that order. Export chooses CSV, print or PDF from one
 * dialog: CSV goes through CsvExport, PDF through Exporter, and printing renders the same PDF to a
 * temporary file and loads it into a PagePrinter. The rest draws conversation-list rows and sizes
 * avatars in device units.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using QRCoder;
using Pelravia.Shared;

namespace Pelravia;

internal sealed partial class MainForm : Form
{
    // Open a link: http(s)/mailto go to the browser, a phone number offers to text it, an address
    // offers to open it in Maps, and a date offers to add it to a calendar. `m` is the message it
    // came from, whose text the link indexes into.
    void OpenLink(LinkItem link, ChatMessage m, Point at)
    {
        // The visible text of the link, cut from the message by Start and Length, which must lie
        // within m.Text; it labels the Text item and is what Copy puts on the date menu, while
        // link.Value drives the actions.
        string shown = m.Text.Substring(link.Start, link.Length);
        // Web and mail links return here, so a menu is only built for the remaining kinds.
        switch (link.Kind)
        {
            case LinkKind.Url:
                Open(link.Value);
                return;
            case LinkKind.Email:
                Open("mailto:" + link.Value);
                return;
        }
        var menu = new ContextMenuStrip();
        switch (link.Kind)
        {
            case LinkKind.Phone:
                menu.Items.Add("Text " + shown, null, (_, _) => TextNumber(link.Value));
                // Copy keeps only the digits of the value, so "(555) 123-4567" goes on the
                // clipboard as "5551234567".
                menu.Items.Add("Copy number", null, (_, _) =>
                    Clipboard.SetText(new string(link.Value.Where(char.IsDigit).ToArray())));
                break;
            case LinkKind.Address:
                menu.Items.Add("Open in Maps", null, (_, _) => OpenMaps(link.Value));
                menu.Items.Add("Copy address", null, (_, _) => Clipboard.SetText(link.Value));
                break;
            case LinkKind.Date:
                // A date link with no parsed When falls back to today at midnight.
                var when = link.When ?? DateTime.Today;
                // A disabled header item shows the date, with the time only when the link carried
                // one.
                menu.Items.Add(new ToolStripMenuItem(link.HasTime ? when.ToString("dddd, MMMM d, h:mm tt") : when.ToString("dddd, MMMM d")) { Enabled = false });
                // The event title is fixed when the menu is built: "With " plus the current
                // conversation's title, or "Event" when there is no current conversation or its
                // title is empty.
                string eventTitle = current?.Title is { Length: > 0 } t ? "With " + t : "Event";
                var add = new ToolStripMenuItem("Add to calendar");
                add.DropDownItems.Add("Google Calendar", null, (_, _) => AddToCalendar(link, eventTitle, "google"));
                add.DropDownItems.Add("Outlook.com", null, (_, _) => AddToCalendar(link, eventTitle, "outlook"));
                add.DropDownItems.Add("Outlook or another calendar app (file)…", null, (_, _) => SaveIcs(link, eventTitle));
                // A previously chosen calendar is mapped to a label; only a recognised choice adds
                // a one-click item, which passes the stored value straight to AddToCalendar.
                string? remembered = state.Calendar switch { "google" => "Google Calendar", "outlook" => "Outlook.com", "file" => "a calendar file", _ => null };
                if (remembered != null)
                    menu.Items.Add("Add to calendar (" + remembered + ")", null, (_, _) => AddToCalendar(link, eventTitle, state.Calendar!));
                menu.Items.Add(add);
                menu.Items.Add("Copy", null, (_, _) => Clipboard.SetText(shown));
                break;
        }
        // Each activation builds a new menu, so it is disposed as soon as it closes.
        menu.Closed += (_, _) => menu.Dispose();
        menu.Show(at);

        void Open(string target)
        {
            // A target that doesn't parse as an absolute URI leaves u null, and nothing is
            // launched.
            Uri.TryCreate(target, UriKind.Absolute, out var u);
            if (u != null) Launch(u);
        }
    }

    // Save the event as an .ics file and offer to show it in its folder.
    void SaveIcs(LinkItem link, string title)
    {
        // The suggested name is the title with invalid file-name characters dropped by splitting
        // on them and rejoining, so "With A/B" becomes "With AB.ics".
        using var save = new SaveFileDialog
        {
            Filter = "Calendar event (*.ics)|*.ics",
            FileName = string.Concat(title.Split(Path.GetInvalidFileNameChars())) + ".ics",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // WriteIcs's result is used as the source path of the copy; overwrite is allowed
            // because the save dialog has already asked before replacing a file.
            File.Copy(Linkify.WriteIcs(link, title), save.FileName, overwrite: true);
            if (MessageBox.Show(this, "Saved. Open it in Outlook (or your calendar app) to add the event, or import it in Google Calendar (Settings > Import).\n\nShow the file?",
                    "Add to calendar", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                ShellCompat.Show(save.FileName);
        }
        catch (Exception ex) { MessageBox.Show(this, "Couldn't save it: " + ex.Message, "Pelravia"); }
    }

    /// <summary>
    /// An unknown number gets a new conversation keyed "1:" plus the normalised number, titled with
    /// the contact name when one is known, otherwise the number itself.
    /// </summary>
    void TextNumber(string number)
    {
        // Start (or open) the conversation with this number, and bring it up.
        var conv = history.Find(number) ?? FindOrCreate("1:" + HistoryData.Norm(number), number, history.NameFor(number) ?? number);
        // The search is emptied before the list is rebuilt so rows draw outside search mode, for
        // example pins show again.
        search.Text = "";
        current = conv;
        RefreshList();
        ShowConversation(conv);
    }

    void ShowShortcuts()
    {
        using var sheet = new ShortcutsWindow();
        sheet.ShowDialog(this);
    }

    void QuickJump()
    {
        using var jump = new QuickJumpWindow(history.Conversations);
        // Cancelling, or confirming with nothing picked, leaves the current conversation as it
        // was.
        if (jump.ShowDialog(this) != DialogResult.OK || jump.Picked is not { } c) return;
        search.Text = "";
        current = c;
        RefreshList();
        ShowConversation(c);
    }

    // Move the selection through the conversation list by `by` rows, staying within the list.
    void StepConversation(int by)
    {
        if (convList.Items.Count == 0) return;
        // With nothing selected the step counts from row 0; with 5 rows and row 4 selected, a step
        // of +1 clamps back to 4.
        var target = Math.Clamp((convList.SelectedIndex < 0 ? 0 : convList.SelectedIndex) + by, 0, convList.Items.Count - 1);
        // Assigning only on a real move avoids a selection change when the clamp holds the row in
        // place.
        if (target != convList.SelectedIndex) convList.SelectedIndex = target;
    }

    // Mono's ContainerControl takes Alt+Up/Down as focus moves (.NET leaves arrows with Alt alone):
    // let them on to the KeyDown handler, which steps the conversations.
    protected override bool ProcessDialogKey(Keys keyData) =>
        keyData is not (Keys.Alt | Keys.Up) and not (Keys.Alt | Keys.Down) && base.ProcessDialogKey(keyData);

    void StartNewText()
    {
        using var dlg = new NewTextDialog(history);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A thread chosen in the dialog wins; otherwise a non-blank address is found or created,
        // and a blank address with no thread gives null and nothing changes.
        var conv = dlg.Thread
                   ?? (string.IsNullOrWhiteSpace(dlg.Address) ? null
                       : history.Find(dlg.Address) ?? FindOrCreate("1:" + HistoryData.Norm(dlg.Address), dlg.Address, dlg.ContactName ?? dlg.Address));
        if (conv == null) return;
        search.Text = "";
        current = conv;
        RefreshList();
        // A new text opens with the compose box focused, unlike the other ways of switching
        // conversation.
        ShowConversation(conv, focusCompose: true);
    }

    async Task ExportAsync(Conversation c, bool csvOnly = false)
    {
        using var dlg = new ExportDialog(c, csvOnly);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // CSV is checked first, then print, and a PDF is made when neither was chosen.
        if (dlg.Csv)
        {
            using var saveCsv = new SaveFileDialog
            {
                Filter = "CSV spreadsheet (*.csv)|*.csv",
                FileName = string.Concat(($"Messages with {c.Title} {DateTime.Now:yyyy-MM-dd}").Split(Path.GetInvalidFileNameChars())) + ".csv",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            if (saveCsv.ShowDialog(this) != DialogResult.OK) return;
            // The single conversation is wrapped in a list, and openAfter opens the file instead
            // of offering its folder.
            await SaveCsvAsync(new List<Conversation> { c }, dlg.From, dlg.To, saveCsv.FileName, openAfter: true);
            return;
        }
        if (dlg.Print) { await PrintAsync(c, dlg.From, dlg.To); return; }
        using var save = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = string.Concat(($"Messages with {c.Title} {DateTime.Now:yyyy-MM-dd}").Split(Path.GetInvalidFileNameChars())) + ".pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        await SavePdfAsync(c, dlg.From, dlg.To, save.FileName, openAfter: true);
    }

    // Print the chosen span of a conversation. It reuses the exporter's PDF, loaded into a page
    // printer, shows our own preview and then the system print dialog.
    async Task PrintAsync(Conversation c, DateTime from, DateTime to, string? testPdf = null, bool previewOnly = false)
    {
        using var doc = new PagePrinter { DocumentName = "Messages with " + c.Title };
        // A private temporary name under the app's export folder, eight hex characters from a
        // fresh GUID, so separate print runs don't share a file; finally deletes it whatever the
        // outcome.
        var pdf = Path.Combine(Path.GetTempPath(), "Pelravia", "export", "print-" + Guid.NewGuid().ToString("N")[..8] + ".pdf");
        try
        {
            historyStatus.Text = "Preparing the pages…";
            // This calls the exporter directly, not this form's SavePdfAsync, so no wait cursor or
            // PDF warning box appears here.
            var problem = await Exporter.SavePdfAsync(c, from, to, pdf);
            if (problem == null) await doc.LoadAsync(pdf);
            // A PDF that loads with no pages is treated as a failure and reported as "nothing to
            // print."
            if (problem != null || doc.PageCount == 0)
            {
                ShowHistoryStatus();
                MessageBox.Show(this, "Couldn't prepare the pages: " + (problem ?? "nothing to print."), "Print", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ShowHistoryStatus();

            if (testPdf == null)
            {
                // Our own preview first; the system print dialog follows for choosing the printer.
                using (var preview = new PrintPreviewWindow(
                    doc, "Messages with " + c.Title + " · " + doc.PageCount + " page" + (doc.PageCount == 1 ? "" : "s")))
                {
                    // In preview-only mode the preview is shown modeless, optionally given a page
                    // range from the command line, left up for 30 seconds, then closed as the
                    // using block exits.
                    if (previewOnly) { var range = ArgAfter("--test-print-range"); if (range != null) preview.TestRange(range); preview.Show(this); await Task.Delay(30000); return; }
                    if (preview.ShowDialog(this) != DialogResult.OK) return;
                }
                // Page ranges are turned off in the system dialog, so it only picks the printer
                // and its settings.
                using var dlg = new PrintDialog { Document = doc, UseEXDialog = true, AllowSomePages = false };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
            }
            else
            {
                // For testing: print to a file through the "Microsoft Print to PDF" queue, with no
                // dialog, exercising the same Print() path a real run takes.
                doc.PrinterSettings.PrinterName = "Microsoft Print to PDF";
                // Printing to a file at testPdf, with a StandardPrintController so no progress
                // window appears.
                doc.PrinterSettings.PrintToFile = true;
                doc.PrinterSettings.PrintFileName = testPdf;
                doc.PrintController = new StandardPrintController();
            }
            historyStatus.Text = $"Printing {doc.PageCount} page{(doc.PageCount == 1 ? "" : "s")}…";
            // Print runs synchronously on the UI thread; status is restored once it returns.
            doc.Print();
            Program.Log($"print: {doc.PageCount} pages");
            ShowHistoryStatus();
        }
        catch (Exception ex)
        {
            ShowHistoryStatus();
            MessageBox.Show(this, "Couldn't print: " + ex.Message, "Print", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { try { File.Delete(pdf); } catch (Exception) { } }
    }

    // Write a CSV of these conversations, which Excel and Google Sheets open as an ordinary
    // spreadsheet, then open it or offer to show it in its folder.
    async Task SaveCsvAsync(List<Conversation> conversations, DateTime from, DateTime to, string file, bool openAfter)
    {
        historyStatus.Text = "Saving the spreadsheet…";
        try
        {
            // Writing runs on the thread pool so the form stays responsive; CsvExport.Write
            // returns the number of rows written.
            var rows = await Task.Run(() => CsvExport.Write(conversations, from, to, file));
            historyStatus.Text = $"Saved {rows:N0} messages to {Path.GetFileName(file)}";
            Program.Log($"csv export: {rows} rows, {conversations.Count} conversations");
            // When opening the file afterwards, the folder prompt is skipped.
            if (openAfter) { ShellCompat.Open(file); return; }
            if (MessageBox.Show(this, $"Saved {rows:N0} messages from {conversations.Count:N0} conversations.\n\nShow the file in its folder?",
                "Export to CSV", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                ShellCompat.Show(file);
        }
        catch (Exception ex)
        {
            // On failure the status line goes back to its normal text before the warning.
            ShowHistoryStatus();
            MessageBox.Show(this, "Couldn't save it: " + ex.Message, "Pelravia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // Returns an error message, or null on success (the caller decides what to say about failure, so
    // export and print can each word it for themselves).
    async Task<string?> SavePdfAsync(Conversation c, DateTime from, DateTime to, string file, bool openAfter)
    {
        historyStatus.Text = "Making the PDF…";
        // The wait cursor and status line are reset in finally, so they recover even if the
        // exporter throws, and the exception then reaches the caller.
        UseWaitCursor = true;
        string? problem;
        try
        {
            problem = await Exporter.SavePdfAsync(c, from, to, file);
        }
        finally { UseWaitCursor = false; ShowHistoryStatus(); }
        // A warning box appears only when openAfter is set; otherwise the message is just
        // returned.
        if (problem != null) { if (openAfter) MessageBox.Show(this, problem, "Pelravia", MessageBoxButtons.OK, MessageBoxIcon.Warning); return problem; }
        if (openAfter) ShellCompat.Open(file);
        return null;
    }

    // Check the quiet-hours logic against a range that crosses midnight (22:00-07:00, Sunday to
    // Thursday nights) and a daytime one, logging each case.
    static void QuietSelfTest()
    {
        // mon is a Monday at midnight, so AddHours gives times on that day and AddDays moves to
        // later days of the same week.
        var mon = new DateTime(2026, 11, 16); // a Monday
        var window = new QuietHours
        {
            Enabled = true,
            Start = new TimeSpan(22, 0, 0),
            End = new TimeSpan(7, 0, 0),
            Days = new() { DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday },
        };
        var day = new QuietHours { Enabled = true, Start = new TimeSpan(13, 0, 0), End = new TimeSpan(14, 0, 0), Days = new() { DayOfWeek.Monday } };
        // The expected values treat time after midnight as the previous evening: Tue 06:59 is
        // quiet because Monday is listed, while Sat 06:00 is not because Friday isn't.
        var cases = new (string What, bool Got, bool Want)[]
        {
            ("Mon 23:00 (weeknight)", window.IsActive(mon.AddHours(23)), true),
            ("Tue 06:59 (Mon night)", window.IsActive(mon.AddDays(1).AddHours(6).AddMinutes(59)), true),
            ("Tue 07:00 (ended)", window.IsActive(mon.AddDays(1).AddHours(7)), false),
            ("Mon 21:59 (not yet)", window.IsActive(mon.AddHours(21).AddMinutes(59)), false),
            ("Fri 23:00 (Fri off)", window.IsActive(mon.AddDays(4).AddHours(23)), false),
            ("Sat 06:00 (Fri night off)", window.IsActive(mon.AddDays(5).AddHours(6)), false),
            ("Mon 06:00 (Sun night on)", window.IsActive(mon.AddHours(6)), true),
            ("Mon 13:30 (daytime range)", day.IsActive(mon.AddHours(13.5)), true),
            ("Tue 13:30 (wrong day)", day.IsActive(mon.AddDays(1).AddHours(13.5)), false),
            ("disabled", new QuietHours { Enabled = false }.IsActive(mon.AddHours(23)), false),
        };
        // Each case is logged as ok or FAIL; nothing throws, so a failure shows only in the log.
        foreach (var (what, got, want) in cases)
            Program.Log($"quiet test {(got == want ? "ok  " : "FAIL")} {what}: {got}");
        // Also logs when quiet hours starting at Mon 23:00 would end, and the window's
        // description.
        Program.Log($"quiet test ends-at Mon 23:00 -> {window.EndsAt(mon.AddHours(23)):ddd HH:mm}; describe: {window.Describe()}");
    }

    // Draw one conversation row in the list. The avatar comes from Avatars.
    void DrawConversation(object? sender, DrawItemEventArgs e)
    {
        // Index -1 (drawing an empty list) or a stale index beyond the items is ignored.
        if (e.Index < 0 || e.Index >= convList.Items.Count) return;
        var entry = (Entry)convList.Items[e.Index]; var conv = entry.Conv;
        bool sel = (e.State & DrawItemState.Selected) != 0;
        var g = e.Graphics;
        using (var back = new SolidBrush(sel ? Theme.SelectedRow : Theme.ChatBack)) g.FillRectangle(back, e.Bounds);
        var r = e.Bounds;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        if (conv.Unread > 0) // unread marker at the row's left edge, following the app's accent
            using (var dot = new SolidBrush(Theme.Mine)) g.FillEllipse(dot, r.X + 5, r.Y + 7 + titleFont.Height / 2 - 4, 8, 8);

        // While searching, the matched message's time is shown; otherwise the last message time,
        // and DateTime.MinValue shows no stamp.
        var at = entry.Match?.Time ?? conv.LastTime;
        // Today shows "h:mm tt", earlier this year "MMM d", older dates "M/d/yy".
        string stamp = at == DateTime.MinValue ? ""
            : at.Date == DateTime.Today ? at.ToString("h:mm tt")
            : at.Year == DateTime.Today.Year ? at.ToString("MMM d")
            : at.ToString("M/d/yy");
        var stampSize = TextRenderer.MeasureText(stamp, bodyFont);
        TextRenderer.DrawText(g, stamp, bodyFont, new Point(r.Right - stampSize.Width - 10, r.Y + 7 + (titleFont.Height - bodyFont.Height) / 2 + 1), Theme.Meta);
        // Pins are only drawn when the search box is empty.
        bool pinned = search.Text.Length == 0 && state.Pinned.Contains(conv.Key);
        bool muted = IsMuted(conv.Key);
        // Space kept clear on the right for the title: a 50-pixel stamp reserves 84, or 108 with a
        // pin at 100% scale; the title rectangle adds 18 back.
        int rightReserve = stampSize.Width + 34 + (pinned ? Scaled(24) : 0) + (muted ? Scaled(20) : 0);
        // A muted bell before the time (and before the pin, if any) for muted conversations.
        if (muted)
        {
            int ms = Scaled(16);
            // The muted icon is drawn once and kept in a field for later rows.
            mutedIcon ??= Icons.Draw("muted", ms, Icons.Style.Line, Theme.SubText, false);
            // The bell sits left of the stamp, and further left by the pin's slot when the row is
            // also pinned.
            int mx = r.Right - stampSize.Width - 14 - (pinned ? Scaled(24) : 0) - ms - 2;
            g.DrawImage(mutedIcon, mx, r.Y + 7 + (titleFont.Height - ms) / 2);
        }
        if (pinned) // a pin just before the time for pinned conversations, hidden while searching
        {
            int ps = Scaled(20);
            // The pin image is rebuilt only when its scaled size or the dark setting changes,
            // disposing the old bitmap first.
            if (listPin == null || listPin.Width != ps || listPinDark != Theme.Dark) { listPin?.Dispose(); listPin = Icons.Draw("pin", ps, Icons.Style.Glossy, Theme.Text, Theme.Dark); listPinDark = Theme.Dark; }
            g.DrawImage(listPin, r.Right - stampSize.Width - 14 - ps, r.Y + 7 + (titleFont.Height - ps) / 2);
        }

        int av = AvatarSize;
        // The avatar is centred vertically in the row.
        g.DrawImage(Avatars.For(conv, history, av), r.X + 16, r.Y + (r.Height - av) / 2);
        int left = r.X + 16 + av + Scaled(10);
        var title = conv.Title + (conv.IsGroup ? "  (group)" : "");
        TextRenderer.DrawText(g, title, titleFont, new Rectangle(left, r.Y + 7, r.Right - left - rightReserve + 18, titleFont.Height + 2), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // A search match's own message stands where the preview would be; otherwise a draft left
        // in another conversation, on one line.
        string? draft = entry.Match == null && conv != current && drafts.TryGetValue(conv.Key, out var d)
            ? d.ReplaceLineEndings(" ").Trim() : null;
        string second = entry.Match != null ? Snippet(entry.Match.Text, search.Text.Trim())
                        : draft != null ? "Draft: " + draft
                        : conv.Preview;
        int preY = r.Y + 7 + titleFont.Height + 3;
        int badgeW = 0;
        if (conv.Unread > 0) // the unread count as a pill at the row's right edge
        {
            // Counts above 99 show as "99+".
            string label = conv.Unread > 99 ? "99+" : conv.Unread.ToString();
            var sz = TextRenderer.MeasureText(label, smallBold);
            // The pill is at least 20 wide; its ends are 18-pixel half-circles from the two arcs.
            badgeW = Math.Max(20, sz.Width + 8);
            var pill = new Rectangle(r.Right - badgeW - 10, preY + (bodyFont.Height - 18) / 2, badgeW, 18);
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(pill.X, pill.Y, 18, 18, 90, 180); path.AddArc(pill.Right - 18, pill.Y, 18, 18, 270, 180); path.CloseFigure();
            using var badge = new SolidBrush(Theme.Mine); g.FillPath(badge, path);
            TextRenderer.DrawText(g, label, smallBold, pill, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Eight extra pixels so the preview text stops short of the pill.
            badgeW += 8;
        }
        TextRenderer.DrawText(g, second, bodyFont, new Rectangle(left, preY, r.Right - left - 12 - badgeW, bodyFont.Height + 2),
            entry.Match != null ? Theme.MatchText : draft != null ? Color.FromArgb(0xD6, 0x40, 0x32) : Theme.SubText, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);

        using var line = new Pen(Theme.RowLine); g.DrawLine(line, left, r.Bottom - 1, r.Right, r.Bottom - 1);
    }

    /// <summary>
    /// The header avatar is at most 36 logical units and leaves 14 of the header's height spare.
    /// </summary>
    int HeaderAvatarSize => Math.Min(Scaled(36), header.Height - Scaled(14));
    /// <summary>
    /// With a 44-pixel row at 100% scale the avatar is min(40, 34) = 34 pixels.
    /// </summary>
    int AvatarSize => Math.Min(Scaled(40), convList.ItemHeight - Scaled(10));
    /// <summary>
    /// Converts logical units to device pixels at the form's DPI, so 20 becomes 30 at 150%.
    /// </summary>
    int Scaled(int logical) => LogicalToDeviceUnits(logical);
}
