/*
 * Builds the check rows in a fixed order: the radio, a paired device offering MAP, reaching MAP,
 * and the phone allowing message access. Each failing step appends a Problem row and returns, so a
 * later row appears only when the earlier ones pass, and progress is called before each slow step.
 * The MAP connection is raced against a timer. When the status line says the phone is connected,
 * the last two rows are filled in without connecting again.
 */
using System.Diagnostics;
using Pelravia.Shared;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;

namespace Pelravia;

/// <summary>The Bluetooth check window's checks, each a row with what to do about it: the radio,
/// a paired iPhone offering Messages (MAP), reaching it, and the iPhone allowing it. The same
/// lookups the setup wizard's RealProbe makes.</summary>
internal static class BluetoothCheck
{
    /// <summary>
    /// The Bluetooth MAP Message Access Server service UUID; a paired device offering it is taken
    /// as the phone.
    /// </summary>
    private static readonly Guid MasUuid = new("00001132-0000-1000-8000-00805f9b34fb");
    /// <summary>
    /// The fix target on rows that send you to Windows' Bluetooth page.
    /// </summary>
    private const string BluetoothSettings = "ms-settings:bluetooth";

    /// <summary>Runs the checks in order and stops at the first one the rest depend on.
    /// <paramref name="phoneStatus"/> is the status bar's phone line: while Pelravia is connected
    /// the iPhone isn't asked again (null: not known, as in the setup wizard). <paramref name="seconds"/> bounds the wait for the iPhone.</summary>
    public static async Task<List<CheckLine>> RunAsync(Action<string> progress, string? phoneStatus, int seconds)
    {
        var lines = new List<CheckLine>();

        progress("Looking at this PC's Bluetooth…");
        // Only Bluetooth radios count; with none at all, the checks end on one row.
        var radios = (await Radio.GetRadiosAsync()).Where(r => r.Kind == RadioKind.Bluetooth).ToList();
        if (radios.Count == 0)
        {
            lines.Add(new("radio", CheckLevel.Problem, "No Bluetooth on this PC",
                "Windows has no working Bluetooth adapter. Plug in a USB Bluetooth adapter (for example a TP-Link UB500), or check that the built-in one isn't turned off in Device Manager.",
                "Open Device Manager", "devmgmt"));
            return lines;
        }
        // One radio that is on is enough; only when every one is off does the check stop.
        if (radios.All(r => r.State != RadioState.On))
        {
            lines.Add(new("radio", CheckLevel.Problem, "Bluetooth is off",
                "Switch Bluetooth on in Windows' Bluetooth settings.", "Open Bluetooth settings", BluetoothSettings));
            return lines;
        }
        lines.Add(new("radio", CheckLevel.Ok, "Bluetooth is on", "This PC's Bluetooth adapter is working."));

        progress("Looking for a paired iPhone…");
        string? phone = null;
        // Only paired devices are looked at, in turn, and the first offering MAS wins; Cached mode
        // reads what Windows already knows instead of asking each device over the air.
        var paired = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromPairingState(true));
        foreach (var info in paired)
        {
            using var device = await BluetoothDevice.FromIdAsync(info.Id);
            // A device that can't be opened gives null and is skipped.
            if (device == null) continue;
            var services = await device.GetRfcommServicesForIdAsync(RfcommServiceId.FromUuid(MasUuid), BluetoothCacheMode.Cached);
            if (services.Error == BluetoothError.Success && services.Services.Count > 0)
            {
                phone = device.Name;
                break;
            }
        }
        if (phone is null)
        {
            // The detail tells apart nothing paired at all from paired devices none of which
            // offers MAS.
            lines.Add(new("paired", CheckLevel.Problem, "No iPhone is paired",
                paired.Count == 0
                    ? "Nothing is paired with this PC. Pair the iPhone with Menu > Set up…, or in Windows' Bluetooth settings."
                    : "Something is paired, but nothing paired offers Messages the way an iPhone does. Pair the iPhone with Menu > Set up…, or in Windows' Bluetooth settings.",
                "Open Bluetooth settings", BluetoothSettings));
            return lines;
        }
        lines.Add(new("paired", CheckLevel.Ok, "iPhone paired", $"{phone} is paired with this PC and offers Messages."));

        // Compared by its start, ordinally, so only a status beginning with exactly that text
        // skips the connect; a null status never does.
        if (phoneStatus?.StartsWith("iPhone: connected", StringComparison.Ordinal) is true)
        {
            lines.Add(new("map", CheckLevel.Ok, "Messages reachable", "Pelravia is connected to the iPhone right now."));
            lines.Add(new("messages", CheckLevel.Ok, "Messages allowed", "The iPhone lets Pelravia read and send texts."));
            return lines;
        }

        progress($"Connecting to {phone}'s Messages (up to {seconds} seconds)…");
        // Raced against the timeout; the connect isn't cancelled when time runs out, only left
        // running.
        var connecting = MapClient.ConnectAsync();
        if (await Task.WhenAny(connecting, Task.Delay(TimeSpan.FromSeconds(seconds))) != connecting)
        {
            // A connection that arrives after the timeout is disposed when it completes, so it
            // isn't left open.
            _ = connecting.ContinueWith(t => t.Result.DisposeAsync(), TaskContinuationOptions.OnlyOnRanToCompletion);
            lines.Add(new("map", CheckLevel.Problem, "Messages not reachable",
                $"{phone} didn't answer within {seconds} seconds. Keep the iPhone nearby and unlocked, then check again."));
            return lines;
        }
        try
        {
            await using var map = await connecting;
            // Listing one inbox message is the test of access; its result is unused.
            await map.ListAsync("inbox", 1);
            lines.Add(new("map", CheckLevel.Ok, "Messages reachable", $"Connected to {map.DeviceName}."));
            lines.Add(new("messages", CheckLevel.Ok, "Messages allowed", "The iPhone lets Pelravia read and send texts."));
        }
        catch (InvalidOperationException ex) when (ex.InnerException is ObexException)
        {
            // An OBEX error inside an InvalidOperationException means the phone answered but
            // refused, so reaching passes and allowing is the Problem.
            lines.Add(new("map", CheckLevel.Ok, "Messages reachable", $"{phone} answered."));
            lines.Add(new("messages", CheckLevel.Problem, "Messages not allowed",
                "The iPhone refused access to its messages. On the iPhone: Settings > Bluetooth > (i) next to this PC > turn on Show Notifications, then check again."));
        }
        catch (Exception ex)
        {
            // Any other failure counts as not reachable; the exception's message is put in with
            // its final period trimmed so the sentence reads on.
            lines.Add(new("map", CheckLevel.Problem, "Messages not reachable",
                $"Can't reach the iPhone's messages: {ex.Message.TrimEnd('.')}. Keep the iPhone nearby and unlocked, then check again."));
            // Looked for only after a failed connect; a running process by that name adds a
            // Warning row after the Problem row.
            if (Process.GetProcessesByName("PhoneExperienceHost").Length > 0)
                lines.Add(new("phonelink", CheckLevel.Warning, "Phone Link is running",
                    "Phone Link may be holding the iPhone's connection: close it, or unlink the iPhone in Phone Link."));
        }
        return lines;
    }

    /// <summary>The rows as plain text, one a line, for the clipboard.</summary>
    public static string Summary(List<CheckLine> lines) => string.Join(Environment.NewLine, lines.Select(l =>
        (l.Level switch { CheckLevel.Ok => "OK", CheckLevel.Info => "Note", CheckLevel.Warning => "Warning", _ => "Problem" })
        + $": {l.Title}. {l.Detail}" + (l.FixLabel is null ? "" : $" ({l.FixLabel})")));
}
