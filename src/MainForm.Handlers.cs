namespace Pelravia;

internal sealed partial class MainForm
{
	private sealed partial class eg
	{
		internal void awk(object? sender, System.Windows.Forms.PaintEventArgs e)
		{
			if (aud.current == null)
			{
				return;
			}
			int size = aud.HeaderAvatarSize;
			e.Graphics.DrawImage(Avatars.For(aud.current, aud.history, size), aud.LogicalToDeviceUnits(14), (aud.header.Height - size) / 2);
		}

		internal void awl(object? sender, System.EventArgs e)
		{
			if (aud.current?.ReplyTo != null)
			{
				aud.SaveContact(aud.current.ReplyTo, aud.current.Title);
			}
		}

		internal void awm(object? sender, System.EventArgs e)
		{
			aud.convList.Invalidate();
		}

		internal void awn(object? sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (e.Button == System.Windows.Forms.MouseButtons.Right)
			{
				int index = aud.convList.IndexFromPoint(e.Location);
				if (index >= 0)
				{
					aud.convList.SelectedIndex = index;
				}
			}
		}

		internal void awo(object? sender, System.EventArgs e)
		{
			if (!aud.suppressSelect)
			{
				if (aud.convList.SelectedItem is Entry entry)
				{
					aud.ShowConversation(entry.Conv, entry.Match, true);
				}
			}
		}

		internal void awp(object? sender, System.EventArgs e)
		{
			aud.searchTimer.Stop();
			aud.RefreshList();
		}

		internal void awq(object? sender, System.EventArgs e)
		{
			aud.searchTimer.Stop();
			aud.searchTimer.Start();
		}

		internal void awr(object? sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == System.Windows.Forms.Keys.Escape)
			{
				aud.search.Clear();
				e.SuppressKeyPress = true;
			}
			else if (e.KeyCode == System.Windows.Forms.Keys.Down && aud.convList.Items.Count > 0)
			{
				aud.convList.Focus();
				e.SuppressKeyPress = true;
			}
		}

		internal async void aws(object? sender, System.EventArgs e)
		{
			aud.StopDictation(true);
			await aud.SendAsync();
		}

		internal void awt(object? sender, System.EventArgs e)
		{
			aud.OpenEmojiPanel();
		}

		internal void awu(object? sender, System.EventArgs e)
		{
			aud.StartNewText();
		}

		internal void awv(object? sender, System.EventArgs e)
		{
			aud.FitCompose();
		}

		internal void aww(object? sender, System.EventArgs e)
		{
			if (aud.compose.Width != aud.composeWidth)
			{
				aud.composeWidth = aud.compose.Width;
				aud.FitCompose();
			}
		}

		internal void awx(object? sender, System.EventArgs e)
		{
			if (aud.loadingDraft || aud.draftOwner == null)
			{
				return;
			}
			bool hadDraft = aud.drafts.ContainsKey(aud.draftOwner.Key);
			if (aud.compose.Text.Trim().Length > 0)
			{
				aud.drafts[aud.draftOwner.Key] = aud.compose.Text;
			}
			else
			{
				aud.drafts.Remove(aud.draftOwner.Key);
			}
			aud.draftsDirty = true;
			if (hadDraft != aud.drafts.ContainsKey(aud.draftOwner.Key))
			{
				aud.convList.Invalidate();
			}
		}

		internal void awy(object? sender, System.EventArgs e)
		{
			aud.SaveDrafts();
		}

		internal void awz(object? sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			aud.SaveDrafts();
		}

		internal async void axa(object? sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == System.Windows.Forms.Keys.Enter && !e.Shift)
			{
				e.SuppressKeyPress = true;
				aud.StopDictation(true);
				await aud.SendAsync();
			}
			else if (e.KeyCode == System.Windows.Forms.Keys.Escape && aud.listening)
			{
				e.SuppressKeyPress = true;
				aud.StopDictation(true);
			}
		}

		internal void axb(object? sender, System.EventArgs e)
		{
			aud.ShowFromTray();
		}

		internal async void axc(object? sender, System.EventArgs e)
		{
			await aud.RunSetupAsync(false);
		}

		internal void axd(object? sender, System.EventArgs e)
		{
			aud.ShowFromTray();
			aud.ShowLicense("Paste the license key from your purchase email, then click Activate.");
		}

		internal void axe(object? sender, System.EventArgs e)
		{
			aud.ExitApp();
		}

		internal void axf(object? sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (e.Button == System.Windows.Forms.MouseButtons.Left)
			{
				aud.ShowFromTray();
			}
		}

		internal void axg(object? sender, System.EventArgs e)
		{
			aud.ShowFromTray();
			if (aud.pendingBackupOffer)
			{
				aud.pendingBackupOffer = false;
				aud.OfferBackup();
			}
			if (aud.licenseBalloon)
			{
				aud.licenseBalloon = false;
				aud.ShowLicense(null);
			}
		}

		internal void axh(object? sender, System.EventArgs e)
		{
			aud.pendingBackupOffer = false;
			aud.licenseBalloon = false;
		}

		internal void axi(object? sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			if (!aud.exiting && e.CloseReason == System.Windows.Forms.CloseReason.UserClosing)
			{
				e.Cancel = true;
				aud.Hide();
				if (!aud.toldAboutTray)
				{
					aud.toldAboutTray = true;
					aud.tray.ShowBalloonTip(5000, "Pelravia is still running", "New texts will pop up in the corner. Right-click the icon to exit.", System.Windows.Forms.ToolTipIcon.None);
				}
			}
		}

		internal void axj(object? sender, System.EventArgs e)
		{
			if (aud.current != null && aud.current.Unread > 0)
			{
				aud.current.Unread = 0;
				aud.SaveState();
				aud.convList.Invalidate();
			}
		}

		internal async void axk(object? sender, System.EventArgs e)
		{
			if (startHidden)
			{
				aud.ShowInTaskbar = true;   // before Hide: Mono shows a hidden form again when this recreates its window
				aud.Hide();
				aud.Opacity = 1.0;
			}
			else if (openSetup || !demo && !SetupWizard.Done)
			{
				await aud.RunSetupAsync(true);
			}
			await aud.LoadHistoryAsync();
			aud.UpdateQuietStatus();
			aud.PhoneLoopAsync();
			aud.scheduleTimer.Start();
			if (!demo)
			{
				aud.backupTimer.Tick += axl;
				aud.backupTimer.Start();
				aud.WatchUsb();
			}
			aud.cloudTimer.Tick += axm;
			aud.cloudTimer.Start();
			await aud.StartupAsync();
		}

		internal async void axl(object? sender, System.EventArgs e)
		{
			await aud.CheckScheduledAsync();
		}

		internal async void axm(object? sender, System.EventArgs e)
		{
			if (!aud.exiting)
			{
				await aud.DailyCloudBackupAsync();
				await aud.CheckForNewBackupAsync();
			}
		}

		internal async void axn(object? sender, System.Windows.Forms.FormClosedEventArgs e)
		{
			aud.tray.Visible = false;
			ReplyPopup.CloseAll();
			aud.usbWatcher?.Stop();
			AttachmentFiles.Cleanup();
			if (aud.link != null)
			{
				await aud.link.DisposeAsync();
			}
		}
	}
}
