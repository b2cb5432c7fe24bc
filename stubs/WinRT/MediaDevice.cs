// Stand-in for Windows.Media.Devices.MediaDevice (WinRT): the default microphone is the
// first sound card device that can record, as the kernel's ALSA lists them in /proc/asound/pcm.
namespace Windows.Media.Devices;

public enum AudioDeviceRole { Default, Communications }

public static class MediaDevice
{
    /// <summary>The default capture device's id ("00-00": card, device); empty when there is none.</summary>
    public static string GetDefaultAudioCaptureId(AudioDeviceRole role)
    {
        const string Devices = "/proc/asound/pcm";   // "00-00: ALC257 Analog : ALC257 Analog : playback 1 : capture 1"
        if (!File.Exists(Devices)) return "";
        var line = File.ReadLines(Devices).FirstOrDefault(l => l.Contains(": capture "));
        return line?.Split(':')[0] ?? "";
    }
}
