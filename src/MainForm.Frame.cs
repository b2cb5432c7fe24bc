/*
 * Holds the form's shared state and draws its own window frame. PlaceCaptionButtons lines up the
 * caption buttons against the right edge of the brand panel and pads the panel so that nothing
 * else covers them. WndProc hands non-client sizing and hit testing to CustomFrame. Button bounds
 * come from the current brand width, so the layout is only correct for the width present when
 * PlaceCaptionButtons last ran.
 */
using System.Drawing.Drawing2D;
using System.Media;
using Pelravia.Shared;

namespace Pelravia;

internal sealed partial class MainForm : Form
{
    private const int MaxShown = 1000;

    private readonly bool demo;
    private readonly bool openSetup;
    private readonly bool startHidden;
    private readonly AppState state;
    private PhoneContacts phoneContacts;
    private Conversation? current;
    private IPhoneLink? link;
    private bool suppressSelect;
    private bool paused;
    private bool exiting;
    private bool toldAboutTray;
    private bool loadingHistory;
    private bool askedPassword;
    private Windows.Devices.Enumeration.DeviceWatcher? usbWatcher;
    private bool usbReady;

    private Licensing licensing;
    private CancellationTokenSource? backingUp;
    private bool listening, micPhase;
    private DateTime micLastChange;

    private bool loadingDraft;
    private bool draftsDirty;
    private Conversation? draftOwner;

    private readonly Panel top, bottom, left, right, brand;
    private readonly SearchPill searchPill;
    private readonly RoundBox findFrame, composeBox;
    private readonly PictureBox brandIcon;
    private readonly Label brandName;
    private readonly SplitContainer split;
    private readonly StatusStrip status;
    private FormWindowState lastWindowState;
    private bool layoutRestored;
    private int preferredList;
    private bool fitting;
    private const int IconSize = 38;
    private int composeWidth;
    private TrialEndedWindow? trialEnded;
    private bool licenseBalloon;
    private TimeSpan clockShift;
    private bool pendingBackupOffer;
    private int backupPercent;
    private BackupWindow? backupWindow;
    private int polls, pollErrors, failsInRow;
    private double pollTotalMs, pollMaxMs;
    private StatusLights.Light? shownLight;
    private (int percent, bool charging)? battery;
    private bool menuDot;
    private PinnedWindow? tourPinned;
    private bool tourOpenedBackup;
    private ReplyPopup? tourPopup;
    private Bitmap? listPin, mutedIcon;
    private bool listPinDark;
    private (Conversation convo, string text) searchJumped;
    private const string NumberGap = "      ";
    private int shownStart, shownEnd;
    private const int LoadMore = 500;
    private ArchiveSearchWindow? archive;
    private bool cloudBusy;
    private bool tourPopupWanted;

    /// <summary>
    /// Win32 import that sends synthetic keyboard events through user32.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    private void PlaceCaptionButtons()
    {
        // Sizes are given in logical units and scaled to the current DPI, so buttons keep their
        // visual size on high-DPI screens.
        var w = LogicalToDeviceUnits(46);
        var h = LogicalToDeviceUnits(32);
        for (var i = 0; i < captionButtons.Length; i++)
            captionButtons[i].Bounds = new Rectangle(brand.Width - (captionButtons.Length - i) * w, 0, w, h);
        // Only the right padding changes: the buttons' total width plus a 10-unit gap. Left, top
        // and bottom padding are kept as they were.
        brand.Padding = new Padding(brand.Padding.Left, brand.Padding.Top,
            captionButtons.Length * w + LogicalToDeviceUnits(10), brand.Padding.Bottom);
    }

    protected override void WndProc(ref Message m)
    {
        // WM_NCCALCSIZE with a nonzero wParam is delegated to CustomFrame along with the base
        // handler. The early return stops base.WndProc from running a second time.
        if (m.Msg == 0x83 && m.WParam != nint.Zero)
        {
            CustomFrame.CalcSize(ref m, base.WndProc);
            return;
        }
        base.WndProc(ref m);
        // WM_NCHITTEST runs the default handling first. CustomFrame overrides the result only when
        // Windows reports the client area (HTCLIENT), so the default border and resize hits stay
        // intact.
        if (m.Msg == 0x84 && m.Result == 1) m.Result = CustomFrame.HitTest(this, brand, m.LParam);
    }
}
