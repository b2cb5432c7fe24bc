/*
 * Handles the main window's UI, tray, timer and lifecycle events, mostly by forwarding to the
 * owning form through its form reference. Typing in search restarts a timer whose tick refreshes
 * the list once. Compose edits update a per-conversation draft map, which a timer tick and form
 * closing both save. A user close hides the window to the tray. FormShown starts history loading,
 * timers and background loops in order, and FormClosed tears them down.
 */
namespace Pelravia;

internal sealed partial class MainForm
{
	private sealed partial class Handlers
	{
		internal void PaintHeaderAvatar(object? sender, PaintEventArgs e)
		{
			if (form.current == null)
			{
				return;
			}
			int size = form.HeaderAvatarSize;
			// The avatar sits 14 logical units in, scaled for DPI, and is centred vertically: a
			// 60-pixel header with a 40-pixel avatar gives y = 10.
			e.Graphics.DrawImage(Avatars.For(form.current, form.history, size), form.LogicalToDeviceUnits(14), (form.header.Height - size) / 2);
		}

		internal void SaveContactClicked(object? sender, EventArgs e)
		{
			if (form.current?.ReplyTo != null)
			{
				form.SaveContact(form.current.ReplyTo, form.current.Title);
			}
		}

		internal void ConversationListResized(object? sender, EventArgs e)
		{
			form.convList.Invalidate();
		}

		internal void ConversationListMouseDown(object? sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				// A right-click first selects the row under the pointer, so the list acts on that
				// row; IndexFromPoint gives -1 over empty space, which leaves the selection alone.
				int index = form.convList.IndexFromPoint(e.Location);
				if (index >= 0)
				{
					form.convList.SelectedIndex = index;
				}
			}
		}

		internal void ConversationSelected(object? sender, EventArgs e)
		{
			// While suppressSelect is set, selection changes don't open a conversation.
			if (!form.suppressSelect)
			{
				if (form.convList.SelectedItem is Entry entry)
				{
					form.ShowConversation(entry.Conv, entry.Match, true);
				}
			}
		}

		internal void SearchTimerTick(object? sender, EventArgs e)
		{
			// Each keystroke stops and restarts the timer, so the list refreshes once, after
			// typing pauses for the timer's interval.
			form.searchTimer.Stop();
			form.RefreshList();
		}

		internal void SearchTextChanged(object? sender, EventArgs e)
		{
			form.searchTimer.Stop();
			form.searchTimer.Start();
		}

		internal void SearchKeyDown(object? sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape)
			{
				form.search.Clear();
				// Suppressing the key press keeps Escape and Down from also reaching the search
				// box.
				e.SuppressKeyPress = true;
			}
			else if (e.KeyCode == Keys.Down && form.convList.Items.Count > 0)
			{
				form.convList.Focus();
				e.SuppressKeyPress = true;
			}
		}

		internal async void SendClicked(object? sender, EventArgs e)
		{
			form.StopDictation(true);
			await form.SendAsync();
		}

		internal void EmojiClicked(object? sender, EventArgs e)
		{
			form.OpenEmojiPanel();
		}

		internal void NewTextClicked(object? sender, EventArgs e)
		{
			form.StartNewText();
		}

		internal void ComposeTextChanged(object? sender, EventArgs e)
		{
			form.FitCompose();
		}

		internal void ComposeResized(object? sender, EventArgs e)
		{
			// The cached composeWidth means a resize that leaves the width unchanged doesn't
			// refit.
			if (form.compose.Width != form.composeWidth)
			{
				form.composeWidth = form.compose.Width;
				form.FitCompose();
			}
		}

		internal void KeepDraft(object? sender, EventArgs e)
		{
			// Draft bookkeeping is skipped while a draft is being loaded into the box or when no
			// conversation owns the draft.
			if (form.loadingDraft || form.draftOwner == null)
			{
				return;
			}
			bool hadDraft = form.drafts.ContainsKey(form.draftOwner.Key);
			// Text that is only whitespace counts as empty, so "  " removes the draft.
			if (form.compose.Text.Trim().Length > 0)
			{
				form.drafts[form.draftOwner.Key] = form.compose.Text;
			}
			else
			{
				form.drafts.Remove(form.draftOwner.Key);
			}
			form.draftsDirty = true;
			// The list repaints only when draft presence flips, as on the first typed character or
			// the last one cleared.
			if (hadDraft != form.drafts.ContainsKey(form.draftOwner.Key))
			{
				form.convList.Invalidate();
			}
		}

		internal void DraftTimerTick(object? sender, EventArgs e)
		{
			form.SaveDrafts();
		}

		internal void SaveDraftsOnClosing(object? sender, FormClosingEventArgs e)
		{
			form.SaveDrafts();
		}

		internal async void ComposeKeyDown(object? sender, KeyEventArgs e)
		{
			// Shift+Enter is let through, so it inserts a line break instead of sending.
			if (e.KeyCode == Keys.Enter && !e.Shift)
			{
				e.SuppressKeyPress = true;
				form.StopDictation(true);
				await form.SendAsync();
			}
			else if (e.KeyCode == Keys.Escape && form.listening)
			{
				e.SuppressKeyPress = true;
				form.StopDictation(true);
			}
		}

		internal void TrayOpen(object? sender, EventArgs e)
		{
			form.ShowFromTray();
		}

		internal async void TraySetup(object? sender, EventArgs e)
		{
			await form.RunSetupAsync(false);
		}

		internal void TrayEnterLicenseKey(object? sender, EventArgs e)
		{
			form.ShowFromTray();
			form.ShowLicense("Paste the license key from your purchase email, then click Activate.");
		}

		internal void TrayExit(object? sender, EventArgs e)
		{
			form.ExitApp();
		}

		internal void TrayMouseClick(object? sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				form.ShowFromTray();
			}
		}

		internal void BalloonClicked(object? sender, EventArgs e)
		{
			form.ShowFromTray();
			// Each flag records what the balloon was about, and each is cleared before it is acted
			// on.
			if (form.pendingBackupOffer)
			{
				form.pendingBackupOffer = false;
				form.OfferBackup();
			}
			if (form.licenseBalloon)
			{
				form.licenseBalloon = false;
				form.ShowLicense(null);
			}
		}

		internal void BalloonClosed(object? sender, EventArgs e)
		{
			// Dismissing the balloon clears both flags, so a later click doesn't act on an old
			// offer.
			form.pendingBackupOffer = false;
			form.licenseBalloon = false;
		}

		internal void HideToTrayOnClosing(object? sender, FormClosingEventArgs e)
		{
			// Only a user close while not exiting is cancelled; other close reasons let the form
			// close.
			if (!form.exiting && e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				form.Hide();
				// The tray hint is shown only while toldAboutTray is unset, and the flag is set
				// the first time it shows.
				if (!form.toldAboutTray)
				{
					form.toldAboutTray = true;
					form.tray.ShowBalloonTip(5000, "Pelravia is still running", "New texts will pop up in the corner. Right-click the icon to exit.", ToolTipIcon.None);
				}
			}
		}

		internal void FormActivated(object? sender, EventArgs e)
		{
			// Activating the window marks the open conversation read, then persists and repaints.
			if (form.current != null && form.current.Unread > 0)
			{
				form.current.Unread = 0;
				form.SaveState();
				form.convList.Invalidate();
			}
		}

		internal async void FormShown(object? sender, EventArgs e)
		{
			if (startHidden)
			{
				form.ShowInTaskbar = true;   // before Hide: Mono shows a hidden form again when this recreates its window
				form.Hide();
				form.Opacity = 1.0;
			}
			else if (openSetup || !demo && !SetupWizard.Done)
			{
				await form.RunSetupAsync(true);
			}
			await form.LoadHistoryAsync();
			form.UpdateQuietStatus();
			// The phone loop is not awaited and runs alongside the rest of startup.
			form.PhoneLoopAsync();
			form.scheduleTimer.Start();
			if (!demo)
			{
				// Scheduled backup checks and USB watching run only outside demo mode; the cloud
				// timer starts in both modes.
				form.backupTimer.Tick += CheckScheduledTick;
				form.backupTimer.Start();
				form.WatchUsb();
			}
			form.cloudTimer.Tick += CloudTimerTick;
			form.cloudTimer.Start();
			await form.StartupAsync();
		}

		internal async void CheckScheduledTick(object? sender, EventArgs e)
		{
			await form.CheckScheduledAsync();
		}

		internal async void CloudTimerTick(object? sender, EventArgs e)
		{
			// Ticks that arrive once exiting has started are ignored.
			if (!form.exiting)
			{
				await form.DailyCloudBackupAsync();
				await form.CheckForNewBackupAsync();
			}
		}

		internal async void CleanUpOnClosed(object? sender, FormClosedEventArgs e)
		{
			form.tray.Visible = false;
			ReplyPopup.CloseAll();
			form.usbWatcher?.Stop();
			AttachmentFiles.Cleanup();
			if (form.link != null)
			{
				await form.link.DisposeAsync();
			}
		}
	}
}
