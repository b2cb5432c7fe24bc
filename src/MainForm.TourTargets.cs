/*
 * Supplies the walkthrough with the controls it spotlights, and restyles icon buttons. Most tour
 * accessors just return a form field. The pin dialog, backup window and popup accessors return
 * null when the window is absent or disposed. Open and close helpers pair up around shared fields:
 * ShowTourPinDialog/HideTourPinDialog use tourPinned, and OpenTourBackup/CloseTourBackup use
 * tourOpenedBackup, so each close must follow its open.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Windows.Forms;
using Pelravia.Shared;

namespace Pelravia;

internal sealed partial class MainForm : Form
{
    // Restyles an icon button: glossy drawn icon, optional bold label.
    private void RestyleIconButton(Button b, string name, int size, string? text = null, int extra = 0)
    {
        // The previous image is kept until the new one is assigned, then disposed, so the button
        // never holds a disposed image; a null previous image is skipped.
        var old = b.Image;
        b.Image = Icons.Draw(name, Scaled(size), Icons.Style.Glossy, Theme.Text, Theme.Dark);
        old?.Dispose();
        b.Text = text ?? "";
        b.Font = new Font("Segoe UI Semibold", 10);
        b.ImageAlign = text == null ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft;
        b.TextImageRelation = text == null ? TextImageRelation.Overlay : TextImageRelation.ImageBeforeText;
        b.Padding = new Padding(Scaled(3), 0, Scaled(3), 0);
        // With no text, tw is 0; for size 16 and a Scaled that returns its input, the width is 16
        // + 14 + 0 + extra = 30 + extra.
        int tw = text == null ? 0 : TextRenderer.MeasureText(text, b.Font).Width + Scaled(6);
        b.Width = Scaled(size) + Scaled(14) + tw + extra;
    }

    // Tour targets: controls for the walkthrough to spotlight.
    private Control? TourList() => convList;
    private Control? TourThreadList() => convList;
    private Control? TourSearch() => searchPill;
    private Control? TourCompose() => newText;
    private Control? TourHeader() => header;
    private Control? TourPinsButton() => pinsButton;
    private Control? TourChat() => chat;
    /// <summary>
    /// The chat, bubble and message-box targets all resolve to the same chat control, as both list
    /// targets resolve to convList.
    /// </summary>
    private Control? TourBubble() => chat;
    private Control? TourCsvButton() => csvButton;
    private Control? TourExportButton() => exportButton;
    private Control? TourFindButton() => findButton;
    private Control? TourMessageBox() => chat;
    private Control? TourComposeBox() => composeBox;
    private Control? TourMicButton() => micButton;
    private Control? TourTemplatesButton() => templatesButton;
    private Control? TourEmojiButton() => emoji;
    private Control? TourScheduleButton() => scheduleButton;
    private Control? TourSendButton() => send;
    private Control? TourSearchAll() => searchAllButton;
    private Control? TourPinsAll() => pinsAllButton;

    // Tour targets: windows the walkthrough opens and closes, and the top-bar buttons.
    private Control? TourPinDialog()
    {
        // Null tells the walkthrough the dialog is not open, including after the user closes it.
        if (tourPinned is null || tourPinned.IsDisposed) return null;
        return tourPinned;
    }
    private void ShowTourPinDialog()
    {
        tourPinned = AllPinnedWindow();
        tourPinned.StartPosition = FormStartPosition.Manual;
        // Integer division centres the dialog over this form's current screen bounds.
        tourPinned.Location = new Point(Left + (Width - tourPinned.Width) / 2, Top + (Height - tourPinned.Height) / 2);
        tourPinned.Show(this);
    }
    private void HideTourPinDialog()
    {
        tourPinned?.Close();
        // Clearing the field makes TourPinDialog report null at once.
        tourPinned = null;
    }

    private Control? TourTemplatesMenu() => templatesTop;
    private Control? TourScheduled() => scheduledTop;
    private Control? TourAppearance() => appearanceTop;
    private Control? TourAutoReplyMenu() => autoReplyTop;
    private Control? TourCsvMenu() => csvTop;
    private Control? TourBackupButton() => backupButton;

    private Control? TourBackupWindow()
    {
        if (backupWindow is null || backupWindow.IsDisposed) return null;
        return backupWindow;
    }

    private void OpenTourBackup()
    {
        // Only a Tour-opened window closes again: one the user looked at first stays.
        tourOpenedBackup = backupWindow is null || backupWindow.IsDisposed;
        ShowBackupWindow(false);
    }
    private void CloseTourBackup()
    {
        // A running backup keeps its window open; the flag is reset either way, so a later call
        // never closes a window the user opened.
        if (tourOpenedBackup && !BackupRunning) backupWindow?.Close();
        tourOpenedBackup = false;
    }

    private Control? TourToggleTip() => darkToggle;
    private Control? TourMenuButton() => menuButton;
    private Control? TourStatus() => status;
    private Control? TourPopup()
    {
        if (tourPopup is null || tourPopup.IsDisposed) return null;
        return tourPopup;
    }
    private Control? TourPopupMic()
    {
        if (tourPopup is null || tourPopup.IsDisposed) return null;
        // Spotlights the popup's own mic button, not the popup itself.
        return tourPopup.MicButton;
    }

    private void PlayTourNote(string setting)
    {
        // The note becomes the saved sound setting before it plays, so a choice made during the
        // tour persists.
        state.Sound = setting;
        state.Save();
        Sounds.Play(setting);
    }

    private sealed record Entry(Conversation Conv, ChatMessage? Match);

    internal static void CopyText(string s)
    {
        // Any exception from the clipboard is caught and ignored, so a failed copy leaves no
        // message.
        try { Clipboard.SetText(s); } catch (Exception) { }
    }

}
