using System.Media;
using System.Runtime.InteropServices;

namespace Pelravia;

/// The app's own notification sound, picked from Windows' sounds.
/// "Off" is a real choice: a busy desk wants the badge, not the chime.
static class Sounds
{
    /// Setting values: "off", a file name in Windows' Media folder, or an
    /// absolute path to a sound file.
    public const string Off = "off";
    /// <summary>
    /// Also the first built-in ("Message"). As a bare file name it resolves under the Media folder.
    /// </summary>
    public const string Default = "Windows Notify Messaging.wav";

    /// The well-known Windows notification sounds - one idea, many moods. Names
    /// are Windows' own (Media\Windows Notify Messaging.wav and friends), so
    /// nothing is bundled: the ones Windows has answer; missing ones don't list.
    public static readonly (string Label, string File)[] BuiltIn =
    {
        ("Message", Default),
        ("Nudge", "Windows Message Nudge.wav"),
        ("Email", "Windows Notify Email.wav"),
        ("Calendar", "Windows Notify Calendar.wav"),
        ("Notify", "Windows Notify System Generic.wav"),
        ("Pop", "Windows Proximity Notification.wav"),
        ("Ding", "Windows Ding.wav"),
        ("Chimes", "chimes.wav"),
        ("Chord", "chord.wav"),
        ("Tada", "tada.wav"),
    };
    /// <summary>
    /// Recomputed on each use from the Windows folder, so no install path is baked in.
    /// </summary>
    static string MediaDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media");

    /// <summary>
    /// Held in a field so the next Play can dispose the previous player before replacing it.
    /// </summary>
    static SoundPlayer? player;

    /// Windows' own "do not disturb": presentation mode, quiet hours, full
    /// screen. When it's up, the sound is skipped.
    [DllImport("shell32.dll")]
    static extern int SHQueryUserNotificationState(out int state);

    /// <summary>
    /// True only when the query succeeds (returns 0) and reports one of the listed states. Any
    /// other result means "play".
    /// </summary>
    public static bool WindowsWantsQuiet()
    {
        try
        {
            // Values that say "don't interrupt": BUSY, RUNNING_D3D_FULL_SCREEN,
            // PRESENTATION_MODE, QUIET_TIME - not ACCEPTS_NOTIFICATIONS.
            return SHQueryUserNotificationState(out int state) == 0
                && state is 2 or 3 or 4 or 6;
        }
        catch (Exception) { return false; }      // old Windows: sound normally
    }

    /// A setting's file on disk; null if it's off.
    public static string? PathOf(string setting) => setting == Off ? null
        : Path.IsPathRooted(setting) ? setting : Path.Combine(MediaDir, setting);

    /// <summary>
    /// False for "off" and for a missing file. A relative setting is looked up under the Media
    /// folder.
    /// </summary>
    public static bool Available(string setting) => PathOf(setting) is { } p && File.Exists(p);

    /// A setting's display name - built-ins by their friendly names, anything
    /// else by its file name.
    public static string LabelOf(string setting) => setting == Off ? "Off"
        : BuiltIn.FirstOrDefault(b => b.File == setting).Label ?? Path.GetFileNameWithoutExtension(setting);

    /// <summary>
    /// Never throws: a missing file returns quietly, and other failures are logged.
    /// </summary>
    public static void Play(string setting)
    {
        try
        {
            var p = PathOf(setting);
            if (p is null || !File.Exists(p)) return;   // off, or missing - silence beats an error
            player?.Dispose();
            player = new SoundPlayer(p);                // one at a time; the newest wins
            player.Play();                              // async - never stalls the UI
            Program.Log($"played sound: {LabelOf(setting)}");
        }
        catch (Exception ex) { Program.Log($"sound failed: {ex.Message}"); }
    }
}
