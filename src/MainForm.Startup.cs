/*
 * Runs command-line self-tests once the window has started. Outside demo mode, four flags
 * (--test-archive-real, --test-cloud, --test-dropped, --test-csv) each check the loaded history,
 * write their result to Program.Log or a file, and close the window; a non-demo launch without
 * them returns at once. In demo mode, flags switch on independent steps that can be combined. Some
 * run inline, and many are queued with BeginInvoke so they run after this method hands control
 * back to the message loop. Later steps that read current depend on --test-select, which runs
 * before them.
 */
using System.Diagnostics;
using System.Globalization;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>Main window: conversation list, transcript, and composer.</summary>
sealed partial class MainForm : Form
{
	private async Task StartupAsync()
	{
		if (!demo && ArgAfter("--test-archive-real") is { } terms)
		{
			// Terms are split with StringSplitOptions.None, so empty entries are kept and
			// numbered: "a,,b" gives three searches numbered 1 to 3, the second for an empty term.
			// Each search is timed on its own and logs its match count and the number of distinct
			// years among the matches.
			foreach (var (term, number) in terms.Split(',', StringSplitOptions.None).Select((t, i) => (t, i + 1)))
			{
				var watch = Stopwatch.StartNew();
				var hits = ArchiveQuery.Run(history.Conversations, term, null, null, false);
				Program.Log($"archive test: term #{number}: {hits.Count} matches in {hits.Select(h => h.Msg.Time.Year).Distinct().Count()} years, {watch.Elapsed.TotalMilliseconds:F0} ms");
			}
			// Each non-demo test sets exiting, closes the window and returns, so no other step
			// runs in the same launch.
			exiting = true;
			Close();
			return;
		}
		if (!demo && ArgAfter("--test-cloud") is { } cloudDir)
		{
			CloudSelfTest(cloudDir);
			exiting = true;
			Close();
			return;
		}
		if (!demo && Environment.GetCommandLineArgs().Contains("--test-dropped"))
		{
			// For each dropped live entry, the loop logs several checks: whether a conversation
			// with its key exists, how far the closest message in the same direction is in
			// minutes, how many messages anywhere have the identical text, and whether a message
			// in its conversation shares a prefix with it.
			foreach (var e in AppData.Read<List<LiveEntry>>("live-dropped.json"))
			{
				var conv = history.Conversations.FirstOrDefault(x => x.Key == e.Key);
				// The closest message is ranked by absolute minutes apart. A message at 10:03 for
				// an entry at 10:00 logs "3.0 min". If the conversation is missing, nearest stays
				// null and the log shows "none".
				var nearest = conv?.Messages.Where(m => m.FromMe == e.FromMe)
					.OrderBy(m => Math.Abs((m.Time - e.Time).TotalMinutes)).FirstOrDefault();
				var sameText = history.Conversations.SelectMany(x => x.Messages).Where(m => m.Text == e.Text).ToList();
				// The entry text has a trailing '…' trimmed and is compared both ways. For
				// example, an entry "See you at…" matches a stored "See you at 6", and it also
				// matches a stored "See you". Stored messages with empty text are skipped, because
				// every string starts with "".
				var prefix = conv?.Messages.FirstOrDefault(m => m.Text.Length > 0
					&& (m.Text.StartsWith(e.Text.TrimEnd('…')) || e.Text.StartsWith(m.Text)));
				var convText = conv == null ? "missing" : conv.Messages.Count + " msgs";
				var nearestText = nearest != null
					? $"{(nearest.Time - e.Time).TotalMinutes:F1} min, len {nearest.Text.Length}, equal={nearest.Text == e.Text}, trimEqual={nearest.Text.Trim() == e.Text.Trim()}"
					: "none";
				Program.Log($"dropped test: fromMe={e.FromMe} len={e.Text.Length} conv={convText} "
					+ $"nearest same-direction: {nearestText}; "
					+ $"same text elsewhere: {sameText.Count} (minutes off: {string.Join(",", sameText.Select(m => (m.Time - e.Time).TotalMinutes.ToString("F0")))}); prefix match in conv: {prefix != null}");
			}
			exiting = true;
			Close();
			return;
		}
		if (!demo && ArgAfter("--test-csv") is { } csvResult)
		{
			// Exports every conversation over the full date range. The result file holds the count
			// returned by Write, a space, then the total message count, so the two numbers can be
			// compared.
			int written = CsvExport.Write(history.Conversations, DateTime.MinValue, DateTime.MaxValue, csvResult);
			File.WriteAllText(csvResult + ".result.txt", written + " " + history.Conversations.Sum(c => c.Messages.Count));
			exiting = true;
			Close();
			return;
		}
		// Everything below runs only in demo mode.
		if (!demo) return;

		var args = Environment.GetCommandLineArgs();
		if (args.Contains("--test-contact"))
		{
			// Selects the second list entry before TestContactStep runs later on the message loop.
			convList.SelectedIndex = 1;
			BeginInvoke(TestContactStep);
		}
		var title = ArgAfter("--test-select");
		if (title != null)
		{
			// A title must match exactly; if none does, nothing changes. The same title also
			// chooses the conversation for --test-conv-menu.
			var selected = history.Conversations.FirstOrDefault(c => c.Title == title);
			if (selected != null)
			{
				current = selected;
				RefreshList();
				ShowConversation(selected, null, false);
			}
		}
		if (args.Contains("--test-newtext")) BeginInvoke(StartNewText);
		if (args.Contains("--test-backup")) ShowBackupWindow(true);
		if (args.Contains("--test-backup-window")) ShowBackupWindow(false);
		if (args.Contains("--test-appearance")) BeginInvoke(ShowAppearance);
		if (args.Contains("--test-backup-settings")) BeginInvoke(ShowBackupSettings);
		if (args.Contains("--test-tray-notification")) BeginInvoke(ShowTrayNotification);
		if (args.Contains("--test-print-preview") && current != null)
			_ = PrintAsync(current, DateTime.MinValue, DateTime.MaxValue, null, true);
		var printPath = ArgAfter("--test-print");
		if (printPath != null && current != null)
			_ = PrintAsync(current, DateTime.MinValue, DateTime.MaxValue, printPath, false);
		// Pins the second conversation at the top of the pinned list, but only if it is not
		// already pinned, so running this again adds no duplicate.
		if (args.Contains("--test-pin-conv") && history.Conversations.Count > 1
			&& !state.Pinned.Contains(history.Conversations[1].Key))
		{
			state.Pinned.Insert(0, history.Conversations[1].Key);
			RefreshList();
		}
		if (args.Contains("--test-conv-menu") && history.Conversations.Count > 0)
		{
			var convMenu = new ContextMenuStrip();
			// Builds the context menu for the --test-select conversation, or the first one if
			// there is none. The log lists each item, marking checked items " [x]" and disabled
			// items " (off)".
			FillConversationMenu(convMenu, history.Conversations.FirstOrDefault(c => c.Title == title) ?? history.Conversations[0]);
			convMenu.Show(convList, new Point(60, 40));
			Program.Log("conv menu: " + string.Join(" | ", convMenu.Items.OfType<ToolStripItem>().Select(i =>
				i.Text + (i is ToolStripMenuItem mi && mi.Checked ? " [x]" : "") + (i.Enabled ? "" : " (off)"))));
		}
		if (args.Contains("--test-pin-mine"))
		{
			// Pins the last message the user sent in the current conversation, if there is one,
			// and logs FillPinsMenu's result.
			var mine = current?.Messages.LastOrDefault(x => x.FromMe);
			if (mine != null)
			{
				SetPinned(current!, mine, true);
				Program.Log("pin mine: " + mine.Text + " menu: " + FillPinsMenu());
			}
		}
		if (args.Contains("--test-pinned-window")) BeginInvoke(ShowPinned);
		if (args.Contains("--test-all-pinned")) BeginInvoke(ShowAllPinned);
		// Both settings are assigned on every demo launch, not only when their flags are present.
		Dictation.DryRun = args.Contains("--test-mic-dry");
		Dictation.ForcedProblem = ArgAfter("--test-mic-problem");
		if (args.Contains("--test-mic"))
		{
			// Dictation is toggled without awaiting, and TestMicStep is queued to run after it.
			_ = ToggleDictationAsync();
			BeginInvoke(TestMicStep);
		}
		if (args.Contains("--test-template-mic")) BeginInvoke(TestTemplateMicStep);
		if (args.Contains("--test-popup-code"))
			new ReplyPopup("code", "72975", "Your Demo Bank verification code is 482913. Don't share it with anyone.", true,
				_ => Task.FromResult<string?>(null), () => { }).ShowInCorner();
		// Needs at least three conversations. It mutes the third one for an hour and logs how many
		// entries the muted list holds.
		if (args.Contains("--test-mute") && history.Conversations.Count > 2)
		{
			SetMuted(history.Conversations[2], TimeSpan.FromHours(1));
			Program.Log("mute test: muted=" + state.Muted.Count);
		}
		if (args.Contains("--test-shortcuts")) BeginInvoke(ShowShortcuts);
		if (args.Contains("--test-quickjump")) BeginInvoke(QuickJump);
		if (args.Contains("--test-step"))
		{
			StepConversation(1);
			Program.Log("step test: index=" + convList.SelectedIndex);
		}
		if (args.Contains("--test-spell"))
		{
			// The misspelled sentence gives TestSpellStep something to flag.
			compose.Text = "Thsi is a tset of the spel checker";
			BeginInvoke(TestSpellStep);
		}
		if (args.Contains("--test-autoreply-window")) BeginInvoke(ShowAutoReply);
		if (args.Contains("--test-autoreply"))
		{
			// Turns auto-reply on with no end time and clears Replied, so earlier replies cannot
			// block the checks. It picks the first one-to-one conversation whose ReplyTo is longer
			// than 7 characters, the conversation whose ReplyTo is "72975", and the first group.
			// It logs ShouldReply for each, plus a code-like text to the person. First throws if
			// there is no such person or group.
			var autoReply = state.AutoReply;
			autoReply.On = true;
			autoReply.Until = DateTime.MaxValue;
			autoReply.Replied.Clear();
			UpdateAutoReply();
			var person = history.Conversations.First(x => !x.IsGroup && x.ReplyTo is { Length: > 7 });
			var shortcode = history.Conversations.FirstOrDefault(x => x.ReplyTo == "72975");
			var group = history.Conversations.First(x => x.IsGroup);
			Program.Log($"auto-reply test: person={autoReply.ShouldReply(person, "Are you free?")}, shortcode={shortcode != null && autoReply.ShouldReply(shortcode, "Hi")}, code-text={autoReply.ShouldReply(person, "Your verification code is 123456")}, group={autoReply.ShouldReply(group, "Hi")}");
			BeginInvoke(() => TestAutoReplyStep(autoReply, person));
		}
		if (args.Contains("--test-trial-ended")) BeginInvoke(AnnounceLicense);
		if (args.Contains("--test-license-window")) BeginInvoke(TestLicenseWindowStep);
		if (args.Contains("--test-send-expired") && current != null) BeginInvoke(TestSendExpiredStep);
		if (args.Contains("--test-popup"))
			new ReplyPopup("sample", "Maya Chen", "Are we still on for dinner tonight? I can pick you up around 7.", true,
				_ => Task.FromResult<string?>(null), () => { }).ShowInCorner();
		var tourStep = ArgAfter("--test-tour");
		// The command-line step counts from 1, while GoTo takes an index from 0, so "--test-tour
		// 3" calls GoTo(2). int.Parse throws on a value that is not a number. If StartTour returns
		// null, the jump is skipped.
		if (tourStep != null) StartTour()?.GoTo(int.Parse(tourStep) - 1);
		if (args.Contains("--test-csv-window")) BeginInvoke(TestCsvWindowStep);
		var menuShot = ArgAfter("--test-menu");
		if (menuShot != null)
		{
			// The first delay lets the window settle, and the second lets the menu appear before
			// it is drawn. The menu is drawn into a bitmap of its own size, saved to the given
			// path, and then closed.
			await Task.Delay(1500);
			var shotMenu = new ContextMenuStrip();
			FillMainMenu(shotMenu);
			shotMenu.Show(menuButton, new Point(0, menuButton.Height));
			await Task.Delay(500);
			using (var shot = new Bitmap(shotMenu.Width, shotMenu.Height))
			{
				shotMenu.DrawToBitmap(shot, new Rectangle(Point.Empty, shotMenu.Size));
				shot.Save(menuShot);
				shotMenu.Close();
			}
		}
		if (args.Contains("--test-number"))
		{
			// Invalidate forces a repaint, so the attached TestNumberPaint handler runs.
			header.Paint += TestNumberPaint;
			header.Invalidate();
		}
		if (args.Contains("--test-older") && current != null)
		{
			var conv = current;
			// Needs at least one message. Each new message goes in at index 0 and is 30 minutes
			// earlier than the one before, so the list stays in time order. The oldest new
			// message, i = 2399, is 72,000 minutes before the original oldest and reads "Older
			// text #1". Every third one is marked as sent by the user.
			var oldest = conv.Messages[0].Time;
			for (int i = 0; i < 2400; i++)
				conv.Messages.Insert(0, new ChatMessage { Time = oldest.AddMinutes(-(i + 1) * 30), FromMe = i % 3 == 0, Text = $"Older text #{2400 - i}" });
			ShowConversation(conv, null, false);
			// The report records the shown range after each step: first display, one LoadOlder,
			// four in total, jumping to the oldest message, and one LoadNewer. The view is then
			// reset.
			var report = $"older test: {conv.Messages.Count} texts; shown {shownStart}..{shownEnd}";
			LoadOlder();
			report += $"; after top 1: {shownStart}..{shownEnd}";
			LoadOlder();
			LoadOlder();
			LoadOlder();
			report += $"; after top 4: {shownStart}..{shownEnd}";
			ShowWindowAround(conv, conv.Messages[0]);
			report += $"; jump to oldest: {shownStart}..{shownEnd}";
			LoadNewer();
			report += $"; after bottom 1: {shownStart}..{shownEnd}";
			ShowConversation(conv, null, false);
			Program.Log(report + "; header: " + header.Text);
		}
		if (args.Contains("--test-reminder"))
		{
			// Shifts the clock nine days ahead so BackupOverdue is judged as if that time had
			// passed. The backup offer is queued only when it reports overdue.
			clockShift = TimeSpan.FromDays(9);
			if (BackupOverdue) BeginInvoke(OfferBackup);
		}
		if (args.Contains("--test-tip"))
			toggleTip.Show(toggleTip.GetToolTip(emoji), emoji, 0, emoji.Height + 4, 8000);
		if (args.Contains("--test-hide") && current != null)
		{
			var key = current.Key;
			// hidden.json is emptied before the test so the count before hiding is complete, and
			// emptied again afterward so no hidden text is left behind. The conversation is looked
			// up by key after each reload because LoadHistoryAsync rebuilds the history.
			AppData.Write("hidden.json", new List<HiddenText>());
			await LoadHistoryAsync();
			int before = history.Conversations.First(x => x.Key == key).Messages.Count;
			var hidden = history.Conversations.First(x => x.Key == key).Messages[^1];
			HiddenTexts.Hide(current, hidden);
			await LoadHistoryAsync();
			int after = history.Conversations.First(x => x.Key == key).Messages.Count;
			Program.Log($"hide test: {before} -> {after} after reload (hid live={hidden.Live} guid={hidden.Guid != null})");
			AppData.Write("hidden.json", new List<HiddenText>());
		}
		if (args.Contains("--test-toggle")) darkToggle.PerformClick();
		var brand = ArgAfter("--brand");
		if (brand != null)
		{
			brandName.Text = brand;
			Text = brand;
		}
		if (args.Contains("--test-longtext"))
			compose.Text = string.Join(" ", Enumerable.Repeat("This is a long message to check that the message box grows as the text gets longer, line after line.", 6));
		if (args.Contains("--test-exit")) BeginInvoke(TestExitStep);
		if (args.Contains("--test-layout"))
		{
			// Moves the window 40 by 30 pixels, sizes it to 1300 by 820 with the splitter at 520,
			// and saves that layout.
			Bounds = new Rectangle(Bounds.X + 40, Bounds.Y + 30, 1300, 820);
			split.SplitterDistance = 520;
			SaveWindowLayout();
		}
		var archiveTerm = ArgAfter("--test-archive");
		if (archiveTerm != null)
		{
			OpenArchiveSearch();
			archive.SearchFor(archiveTerm);
			Program.Log($"archive demo: {archive.MatchCount} matches, {archive.YearCount} years, {archive.LastSearchMs:F1} ms");
		}
		var cloudTest = ArgAfter("--test-cloud");
		if (cloudTest != null)
		{
			// After the self-test, the first .pelraviabackup file in the backup folder is
			// decrypted with the fixed test password and restored. The log then gives totals from
			// the restored history. First throws if no backup file exists.
			CloudSelfTest(cloudTest);
			CloudBackup.Restore(CloudBackup.Decrypt(Directory.GetFiles(CloudBackup.BackupDir(cloudTest), "*.pelraviabackup").First(), "test-only-Passw0rd"));
			var restored = CloudBackup.RestoredHistory();
			Program.Log($"cloud restore test: {restored.Conversations.Count} conversations, {restored.Conversations.Sum(c => c.Messages.Count)} messages, reactions {restored.Conversations.SelectMany(c => c.Messages).Sum(m => m.Reactions.Count)}");
		}
		if (args.Contains("--test-cloudwindow")) BeginInvoke(TestCloudWindowStep);
		if (args.Contains("--test-btcheck")) BeginInvoke(TestBtCheckStep);
		if (args.Contains("--test-drafts"))
		{
			// Types a partial draft for Maya, switches to Dad, and logs the box, which shows
			// whether drafts stay with their conversation. It then types for Dad, switches back to
			// Maya, and logs again. Finally it makes Dad current, saves, and logs how many drafts
			// drafts.json holds. First throws if either title is missing.
			var maya = history.Conversations.First(c => c.Title == "Maya Chen");
			var dad = history.Conversations.First(c => c.Title == "Dad");
			ShowConversation(maya, null, false);
			compose.Text = "Can you send me the lake photo again? I want to";
			ShowConversation(dad, null, false);
			Program.Log("draft test: box after switching to Dad = '" + compose.Text + "'");
			compose.Text = "See you Sunday";
			ShowConversation(maya, null, false);
			Program.Log("draft test: back on Maya = '" + compose.Text + "'");
			current = dad;
			RefreshList();
			ShowConversation(dad, null, false);
			SaveDrafts();
			Program.Log("draft test: saved " + AppData.Read<Dictionary<string, string>>("drafts.json").Count + " drafts");
		}
		if (args.Contains("--test-pins") && current != null)
		{
			// Pins the first and the second-to-last message, so the conversation needs at least
			// two messages. It logs the stored pin count and the menu size, then jumps to the
			// first pinned message.
			SetPinned(current, current.Messages[0], true);
			SetPinned(current, current.Messages[^2], true);
			Program.Log("pin test: pinned " + PinnedMessages.Load().Count + "; menu filled: " + FillPinsMenu()
				+ " with " + pinsMenu.Items.Count + " items");
			JumpTo(current.Messages[0]);
		}
		if (args.Contains("--test-react") && current != null)
		{
			var conv = current;
			// Last throws unless there is at least one non-empty message in each direction. The
			// samples test Parse on a full quote, a quote cut short with an ellipsis, a removal,
			// an emoji reaction, an image and plain text.
			var mine = conv.Messages.Last(x => x.FromMe && x.Text.Length > 0);
			var theirs = conv.Messages.Last(x => !x.FromMe && x.Text.Length > 0);
			Program.Log("react test: build -> " + Tapbacks.Build("❤\uFE0F", theirs) + " | remove -> " + Tapbacks.BuildRemove("😂", theirs));
			foreach (var sample in new[]
			{
				"Loved “" + mine.Text + "”",
				"Laughed at “" + mine.Text.Substring(0, Math.Min(5, mine.Text.Length)) + "…”",
				"Removed a heart from “x”",
				"Reacted 🎉 to “" + mine.Text + "”",
				"Loved an image",
				"Love it!"
			})
				Program.Log("react test: parse '" + sample + "' -> " + (Tapbacks.Parse(sample)?.ToString() ?? "not a reaction"));
			// Applies an incoming laugh that quotes the user's message, then logs the reactions
			// that message now carries.
			bool applied = Tapbacks.Apply(conv, "Laughed at “" + mine.Text + "”", conv.Title, DateTime.Now);
			Program.Log("react test: incoming laugh applied to my message: " + applied + "; reactions now: "
				+ string.Join(",", mine.Reactions.Select(r => r.Emoji + " " + r.Who)));
			BeginInvoke(() => TestReactStep(conv, theirs));
		}
		var findText = ArgAfter("--test-find");
		if (findText != null)
		{
			OpenFind();
			findBox.Text = findText;
			// Stopping findTimer and calling RunFind directly runs the search now rather than when
			// the timer fires. FindStep(-1) then steps once in the reverse direction.
			findTimer.Stop();
			RunFind();
			if (args.Contains("--test-find-older")) FindStep(-1);
		}
		if (args.Contains("--test-templates"))
		{
			// Index 5 needs at least six templates. The Fill calls log how {name} is filled for a
			// bare number and for a group title.
			InsertTemplate(Templates.Load()[5]);
			Program.Log("template test: inserted '" + compose.Text + "'");
			Program.Log("template test: bare number -> '" + Templates.Fill("Hi {name}, just checking in.", "+15550142") + "'");
			Program.Log("template test: group -> '" + Templates.Fill("Hi {name}, see you soon", "Dad, Maya Chen") + "'");
		}
		if (args.Contains("--test-templatewindow")) BeginInvoke(TestTemplateWindowStep);
		if (args.Contains("--test-editscheduled")) BeginInvoke(TestEditScheduledStep);
		if (args.Contains("--test-schedule"))
		{
			// Saves three scheduled texts: one due in ten seconds, one already three hours
			// overdue, and one two days ahead at 9 AM. The header is then refreshed.
			ScheduleStore.Save(new List<ScheduledText>(3)
			{
				new ScheduledText { Key = "1:" + HistoryData.Norm("+15550101"), Address = "+15550101", Title = "Maya Chen", Text = "Happy birthday! 🎂", When = DateTime.Now.AddSeconds(10) },
				new ScheduledText { Key = "1:" + HistoryData.Norm("+15550102"), Address = "+15550102", Title = "Dad", Text = "Don't forget the game at 4", When = DateTime.Now.AddHours(-3) },
				new ScheduledText { Key = "1:" + HistoryData.Norm("+15550103"), Address = "+15550103", Title = "Jordan Lee", Text = "Reminder: dentist Thursday 10 AM", When = DateTime.Today.AddDays(2).AddHours(9) },
			});
			if (current != null) UpdateHeader(current);
		}
		if (args.Contains("--test-schedulewindow")) BeginInvoke(TestScheduleWindowStep);
		if (args.Contains("--test-scheduledialog")) BeginInvoke(TestScheduleDialogStep);
		if (args.Contains("--test-quiet")) QuietSelfTest();
		if (args.Contains("--test-quietdialog")) BeginInvoke(TestQuietDialogStep);
		var sound = ArgAfter("--test-sound");
		if (sound != null)
		{
			Program.Log($"sound test: {sound} available={Sounds.Available(sound)} quiet={Sounds.WindowsWantsQuiet()}");
			Sounds.Play(sound);
		}
		var background = ArgAfter("--test-background");
		if (background != null)
		{
			Theme.SetBackground(background);
			ApplyTheme();
		}
		var font = ArgAfter("--test-font");
		if (font != null)
			SetFont(font, double.Parse(ArgAfter("--test-size") ?? "1", CultureInfo.InvariantCulture));
		var csvPath = ArgAfter("--test-csv");
		// Unlike the non-demo --test-csv branch, this writes only the count returned by Write.
		if (csvPath != null)
			File.WriteAllText(csvPath + ".result.txt", CsvExport.Write(history.Conversations, DateTime.MinValue, DateTime.MaxValue, csvPath).ToString());
		var exportPath = ArgAfter("--test-export");
		if (exportPath != null)
		{
			var target = history.Conversations.First(x => x.Title == "Maya Chen");
			// Exports Maya Chen's full history to PDF. A null result is written as "ok"; any other
			// text is written as it is.
			var result = await SavePdfAsync(target, DateTime.MinValue, DateTime.MaxValue, exportPath, false);
			File.WriteAllText(exportPath + ".result.txt", result ?? "ok");
		}
	}
}
