/*
 * Downloads a phone's contacts over PBAP and turns the vCard text into lookup maps keyed by a
 * normalized number or email address. ReadContactsAsync goes through one device id, or every
 * paired device, and connects to the first that offers the phonebook service. It then pulls the
 * phone book in pages of 500 with Obex GET requests and appends every page into one string.
 * ParseVCards reduces that string to a display name and the original spelling for each normalized
 * key. LastRaw keeps the most recent downloaded text.
 */
using System.Net.Sockets;
using System.Text;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Pelravia.Shared;

/// <summary>
/// Both maps share the same normalized keys: Names gives the display name, and Raw gives the number
/// or address exactly as the vCard wrote it.
/// </summary>
public sealed record PhoneBook(Dictionary<string, string> Names, Dictionary<string, string> Raw);

/// <summary>The phonebook over PBAP: vCards turned into a number to name map.</summary>
public static class Pbap
{
    /// <summary>Shown when the phone shares no contacts.</summary>
    public const string SyncOff = "the iPhone isn't sharing contacts. On the iPhone: Settings > Bluetooth > (i) next to this PC > turn on Sync Contacts.";

    public static PhoneBook ParseVCards(string text)
    {
        Dictionary<string, string> names = [], raw = [];
        // Unfold continuation lines onto the line they belong to.
        List<string> folded = [];
        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
        {
            // A line that starts with a space or tab continues the previous line, minus that one
            // leading character, so "TEL:+1 555" followed by " 0100" becomes "TEL:+1 5550100".
            if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && folded.Count > 0) folded[^1] += line[1..];
            else folded.Add(line);
        }
        string? fn = null, sn = null, org = null;
        List<string> nums = [];
        foreach (string line in folded)
        {
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            // Parameters after ';' and any group prefix are dropped, so "item1.TEL;TYPE=CELL:+1
            // 555" is handled as TEL.
            string key = line[..colon].Split(';')[0].ToUpperInvariant();
            int dot = key.IndexOf('.');
            if (dot >= 0) key = key[(dot + 1)..];
            string value = Unescape(line[(colon + 1)..]).Trim();
            switch (key)
            {
                case "BEGIN": fn = sn = org = null; nums.Clear(); break;
                case "FN": fn = value; break;
                case "N":
                    // "N:Doe;Jane;;;" gives the fields Doe and Jane, which are joined as "Jane
                    // Doe". Empty parts are skipped.
                    string[] n = line[(colon + 1)..].Split(';').Select(s => Unescape(s).Trim()).ToArray();
                    sn = string.Join(" ", new[] { n.ElementAtOrDefault(1), n.ElementAtOrDefault(0) }.Where(s => !string.IsNullOrEmpty(s)));
                    break;
                case "ORG": org = value.Split(';')[0]; break;
                case "EMAIL" or "TEL": if (value.Length > 0) nums.Add(value); break;
                case "END":
                    // FN is preferred, then the name built from N, then the first ORG component. A
                    // card with none of these adds nothing.
                    string who = !string.IsNullOrWhiteSpace(fn) ? fn! : !string.IsNullOrWhiteSpace(sn) ? sn! : org!;
                    if (!string.IsNullOrWhiteSpace(who)) foreach (string num in nums)
                    {
                        string norm = HistoryData.Norm(num);
                        if (norm is null || norm.Length == 0) continue;
                        // TryAdd keeps the first card's name when two cards share a number.
                        names.TryAdd(norm, who!.Trim());
                        raw.TryAdd(norm, num);
                    }
                    break;
            }
        }
        return new PhoneBook(names, raw);
    }

    public static string? LastRaw { get; private set; }

    /// <summary>
    /// Counts occurrences of what in s. Each search restarts one character past the last hit.
    /// </summary>
    static int CountOf(string s, string what) { int n = 0; for (int i = s.IndexOf(what, StringComparison.Ordinal); i >= 0; i = s.IndexOf(what, i + 1, StringComparison.Ordinal)) n++; return n; }

    static string Unescape(string s) => s.Replace("\\n", " ").Replace("\\N", " ").Replace("\\,", ",").Replace("\\;", ";").Replace("\\\\", "\\");

    /// <summary>Downloads the phone book (PBAP PullPhoneBook, in pages) from the device with that id, or
    /// from the first paired one offering it. Throws with <see cref="SyncOff"/>'s words when the phone refuses.</summary>
    public static async Task<PhoneBook> ReadContactsAsync(string? deviceId)
    {
        const ushort Page = 500;
        var ids = deviceId is not null ? [deviceId]
            : (await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromPairingState(pairingState: true))).Select(d => d.Id).ToList();
        foreach (string id in ids)
        {
            using var device = await BluetoothDevice.FromIdAsync(id);
            if (device is null) continue;
            var res = await device.GetRfcommServicesForIdAsync(RfcommServiceId.FromUuid(PseUuid), BluetoothCacheMode.Uncached);
            // An uncached lookup queries the device again. A device without the service, or with a
            // failed lookup, is skipped in favour of the next id.
            if (res.Error != BluetoothError.Success || res.Services.Count == 0) continue;
            using var socket = new StreamSocket();
            await socket.ConnectAsync(res.Services[0].ConnectionHostName, res.Services[0].ConnectionServiceName, SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);
            var obex = new Obex(socket);
            var text = new StringBuilder();
            try
            {
                await obex.ConnectPbapAsync();
                for (int offset = 0; ; offset += Page)
                {
                    byte[] app = [0x04, 0x02, Page >> 8, Page & 0xFF,                      // MaxListCount
                        0x05, 0x02, (byte)(offset >> 8), (byte)offset,                      // ListStartOffset
                        0x06, 0x08, 0, 0, 0, 0, 0, 0x01, 0x01, 0x87,                         // Filter: VERSION FN N TEL EMAIL ORG
                        0x07, 0x01, 0x00];                                                  // Format: vCard 2.1
                    string page = Encoding.UTF8.GetString(await obex.GetAsync("telecom/pb.vcf", "x-bt/phonebook", app));
                    text.Append(page);
                    // A page with fewer than 500 cards ends the loop. For example, 1200 contacts
                    // take three GETs: 500, then 500, then 200.
                    if (CountOf(page, "BEGIN:VCARD") < Page) break;
                }
            }
            catch (ObexException e) when (e.Code is 0x43 or 0xC3)
            {
                throw new InvalidOperationException(SyncOff, e);
            }
            // Reached only after a clean download. On any other exception the using statements
            // still dispose the socket and device.
            await obex.DisconnectAsync();
            LastRaw = text.ToString();
            return ParseVCards(LastRaw);
        }
        // Reached when no id yields a reachable phonebook service, including when there are no
        // paired devices.
        throw new InvalidOperationException(SyncOff);
    }

    static readonly Guid PseUuid = new("0000112f-0000-1000-8000-00805f9b34fb");
}
