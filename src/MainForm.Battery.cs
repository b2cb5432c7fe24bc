/*
 * Reads the battery (a fixed value in demo mode) and re-shows the phone text only when the reading
 * changes.
 */
namespace Pelravia;

internal sealed partial class MainForm : Form
{
    private async Task RefreshBatteryAsync()
    {
        (int, bool)? now = demo ? (82, false) : await PhoneBackup.BatteryAsync();
        if (now == battery) return;
        battery = now;
        // There is nothing to redraw until some phone text has been shown.
        if (lastPhoneText.Length > 0)
            SetPhone(lastPhoneText);
    }
}
