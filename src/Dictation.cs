using System.Runtime.InteropServices;
using Windows.Media.Devices;

namespace Pelravia;

/// <summary>Windows voice typing (Win+H) for the mic buttons: what would stop it, and the key
/// press that turns it on and off in the box that has the keyboard.</summary>
static class Dictation
{
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    /// <summary>Self-test: everything but the key press.</summary>
    public static bool DryRun { get; set; }

    /// <summary>Self-test: the problem to report instead of looking for one.</summary>
    public static string? ForcedProblem { get; set; }

    /// <summary>null when voice typing can start; otherwise what stops it, in the person's words.</summary>
    public static async Task<string?> ProblemAsync()
    {
        if (ForcedProblem is not null) return ForcedProblem;
        var mic = await Task.Run(() => MediaDevice.GetDefaultAudioCaptureId(AudioDeviceRole.Communications));
        return string.IsNullOrEmpty(mic)
            ? "Voice typing needs a microphone, and this PC has none. Plug in a headset or a microphone, then click the mic again."
            : null;
    }

    public static void ShowProblem(IWin32Window owner, string problem)
    {
        Program.Log("mic: " + problem);
        MessageBox.Show(owner, problem, "Voice typing", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Presses Win+H: Windows starts voice typing, or stops it when it's listening.</summary>
    public static void ToggleVoiceTyping()
    {
        if (DryRun)
        {
            Program.Log("mic: Win+H (dry run, not pressed)");
            return;
        }
        const byte WinKey = 0x5B, H = 0x48, Up = 2;
        keybd_event(WinKey, 0, 0, 0);
        keybd_event(H, 0, 0, 0);
        keybd_event(H, 0, Up, 0);
        keybd_event(WinKey, 0, Up, 0);
    }
}
