using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking.Sockets;

namespace Pelravia.Shared;

// A MAP client over the PC's stock Bluetooth stack: it talks OBEX to the phone's
// message access service atop an RFCOMM socket.

// One item of a message folder listing.
public sealed record MapListing(string Handle, string Subject, DateTime? Time, string SenderName, string SenderAddress, string Type, bool Read);

public sealed class MapClient : IAsyncDisposable
{
    private readonly StreamSocket socket;
    private readonly Obex obex;

    public string DeviceName { get; }
    // Every request takes this gate, so replies can't interleave.
    private readonly SemaphoreSlim gate = new(1, 1);

    private static readonly Guid MasUuid = new("00001132-0000-1000-8000-00805f9b34fb");

    private MapClient(StreamSocket socket, Obex obex, string deviceName) =>
        (this.socket, this.obex, DeviceName) = (socket, obex, deviceName);

    // Finds a paired phone offering MAP and connects to it.
    public static async Task<MapClient> ConnectAsync()
    {
        // Only paired devices are tried, in the order Windows lists them.
        var devices = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromPairingState(pairingState: true));
        string? why = null;
        foreach (var info in devices)
        {
            BluetoothDevice device = await BluetoothDevice.FromIdAsync(info.Id);
            using (device)
            {
                // FromIdAsync can return null. Disposing a null in using is allowed.
                if (device is null) continue;
                // Uncached, so a service that just appeared or disappeared on the phone is seen as
                // it is now.
                var res = await device.GetRfcommServicesForIdAsync(RfcommServiceId.FromUuid(MasUuid), BluetoothCacheMode.Uncached);
                // Only the last such error is kept, for the final message.
                if (res.Error != BluetoothError.Success) { why = $"{device.Name}: {res.Error}"; continue; }
                if (res.Services.Count == 0) continue;
                var svc = res.Services[0];

                var socket = new StreamSocket();
                try
                {
                    await socket.ConnectAsync(svc.ConnectionHostName, svc.ConnectionServiceName, SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);
                    var obex = new Obex(socket);
                    await obex.ConnectMapAsync();
                    // Folder changes are relative, so telecom must come before msg.
                    await obex.SetPathAsync("telecom");
                    await obex.SetPathAsync("msg");
                    return new MapClient(socket, obex, device.Name);
                }
                catch (ObexException e) when (e.Code is 0x43 or 0xC3)
                {
                    // These two response codes get the explanation of the iPhone setting. Any
                    // other failure disposes the socket and ends the search without trying further
                    // devices.
                    socket.Dispose();
                    throw new InvalidOperationException("the iPhone refused access to Messages. On the iPhone: Settings > Bluetooth > (i) next to this PC > turn on Show Notifications.", e);
                }
                catch { socket.Dispose(); throw; }
            }
        }
        throw new InvalidOperationException(devices.Count == 0
            ? "no paired devices. Pair the iPhone in Windows Settings > Bluetooth."
            : "no paired iPhone is offering Messages over Bluetooth (nearby? Bluetooth on?)" + (why is null ? "" : " [" + why + "]"));
    }

    /// <summary>
    /// Released in finally, so a failed request doesn't block every later one.
    /// </summary>
    private async Task<T> Locked<T>(Func<Task<T>> f) { await gate.WaitAsync(); try { return await f(); } finally { gate.Release(); } }

    // The folder listing - subject, time, address and read flag of each message,
    // without downloading a single body.
    public Task<List<MapListing>> ListAsync(string folder, ushort max = 50) => Locked(async () =>
    {
        // Parameters are tag, length, value. The count is big-endian, so 50 becomes 00 32.
        var app = new byte[] { 0x01, 0x02, (byte)(max >> 8), (byte)max, 0x13, 0x01, 0xFF };   // MaxListCount + SubjectLength
        var xml = await obex.GetAsync(folder, "x-bt/MAP-msg-listing", app);
        return ParseListing(Encoding.UTF8.GetString(xml));
    });

    // One whole message, decoded.
    public Task<BMessage> GetMessageAsync(string handle) => Locked(async () =>
    {
        var app = new byte[] { 0x0A, 0x01, 0x00, 0x14, 0x01, 0x01 };
        var data = await obex.GetAsync(handle, "x-bt/message", app);
        return BMessage.Parse(Encoding.UTF8.GetString(data));
    });

    // Texts recipient through the phone's outbox.
    public Task SendAsync(string recipient, string text) => Locked(async () =>
    {
        var bmsg = Encoding.UTF8.GetBytes(BMessage.Build(recipient, text));
        await obex.PutAsync("outbox", "x-bt/message", new byte[] { 0x14, 0x01, 0x01 }, bmsg);   // Charset=UTF-8
        return true;
    });

    // Marks a message deleted on the phone.
    public Task SetDeletedAsync(string handle) => Locked(async () =>
    {
        var flag = Encoding.UTF8.GetBytes("0");
        await obex.PutAsync(handle, "x-bt/messageStatus", new byte[] { 0x17, 0x01, 0x01, 0x18, 0x01, 0x01 }, flag);
        return true;
    });

    // The <msg ...> elements in a listing. Regex, not an XML parser: the phone's
    // listing is machine-generated and small.
    public static List<MapListing> ParseListing(string xml)
    {
        var result = new List<MapListing>();
        // Attributes may use either quote. Names are lowercased and values entity-decoded. A
        // message without a handle is dropped.
        foreach (Match tag in Regex.Matches(xml, @"<msg\s([^>]*?)/?>"))
        {
            var a = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(tag.Groups[1].Value, @"([\w-]+)\s*=\s*(?:""([^""]*)""|'([^']*)')"))
                a[m.Groups[1].Value.ToLowerInvariant()] = WebUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            string Get(string k) => a.TryGetValue(k, out var v) ? v : "";
            if (Get("handle") == "") continue;
            result.Add(new MapListing(Get("handle"), Get("subject"), ParseMapTime(Get("datetime")),
                Get("sender_name"), Get("sender_addressing"), Get("type"), Get("read").Equals("yes", StringComparison.OrdinalIgnoreCase)));
        }
        return result;
    }

    // "20260108T215833" + the device local time (no zone), "...Z" UTC, or "...+-HHMM".
    public static DateTime? ParseMapTime(string s)
    {
        // The first 15 characters must fit the fixed form, or the result is null.
        if (s.Length < 15 || !DateTime.TryParseExact(s[..15], "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return null;
        var zone = s[15..];
        if (zone == "Z") return DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime();
        // "+0530" gives 5 h 30 min and "-0800" gives -8 h, converted to this PC's local time.
        if (zone.Length == 5 && zone[0] is '+' or '-' && int.TryParse(zone[1..3], out int h) && int.TryParse(zone[3..], out int m))
            return new DateTimeOffset(dt, new TimeSpan(h, m, 0) * (zone[0] == '-' ? -1 : 1)).LocalDateTime;
        return dt;   // the phone's own local time
    }

    public async ValueTask DisposeAsync()
    {
        // If the gate isn't free within 3 seconds, DISCONNECT is skipped but the socket still
        // closes.
        if (await gate.WaitAsync(TimeSpan.FromSeconds(3)))   // don't DISCONNECT mid-request, but don't hang either
            try { await obex.DisconnectAsync(); } catch { }
        socket.Dispose();
    }
}

// One message as the MAP "bMessage" object carries it: the sender on the other
// end and the text.
public sealed record BMessage(string? FromTel, string? FromEmail, string? FromName, string Body)
{
    public static BMessage Parse(string s)
    {
        // Lines are normalised so the markers and splitting work whatever the line endings. The
        // body returns to CRLF at the end.
        s = s.Replace("\r\n", "\n");
        string? tel = null, email = null, name = null;
        // The sender's vCard leads the envelope - the first TEL/EMAIL/FN is it.
        int envelope = s.IndexOf("BEGIN:BENV", StringComparison.Ordinal);
        // ??= keeps the first of each field.
        foreach (var l in (envelope < 0 ? s : s[..envelope]).Split('\n'))
        {
            if (l.StartsWith("TEL", StringComparison.Ordinal)) tel ??= Value(l);
            else if (l.StartsWith("EMAIL", StringComparison.Ordinal)) email ??= Value(l);
            else if (l.StartsWith("FN", StringComparison.Ordinal)) name ??= Value(l);
        }
        string body = "";
        int begin = s.IndexOf("BEGIN:MSG\n", StringComparison.Ordinal);
        int end = s.LastIndexOf("\nEND:MSG", StringComparison.Ordinal);
        // 10 is the length of "BEGIN:MSG\n". LastIndexOf keeps any earlier "END:MSG" inside the
        // body, and an empty body yields "".
        if (begin >= 0 && end >= begin + 10) body = s[(begin + 10)..end];
        return new BMessage(tel, email, name, body.Replace("\n", "\r\n"));
    }

    /// <summary>
    /// The value is the text after the first colon, so "TEL;TYPE=CELL:+15551234567" gives the
    /// number. A blank value gives null.
    /// </summary>
    private static string? Value(string line) { int i = line.IndexOf(':'); var v = i < 0 ? "" : line[(i + 1)..].Trim(); return v.Length == 0 ? null : v; }

    // The other direction. Body lines can't start with "BEGIN:"/"END:" - a body
    // containing them would corrupt the object, so they get a leading space.
    public static string Build(string recipient, string text)
    {
        recipient = recipient.Trim();
        // Line breaks, ':' and ';' would break the vCard line the recipient goes in.
        if (recipient.Length == 0 || recipient.Any(c => c is '\n' or '\r' or ':' or ';')) throw new ArgumentException("invalid recipient");
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l =>
            l.StartsWith("BEGIN:", StringComparison.Ordinal) || l.StartsWith("END:", StringComparison.Ordinal) ? " " + l : l).ToArray();
        // LENGTH counts UTF-8 bytes of this whole block including CRLFs. For "hi" that is 11 + 4 +
        // 9 = 24.
        var body = "BEGIN:MSG\r\n" + string.Join("\r\n", lines) + "\r\nEND:MSG\r\n";
        var who = recipient.Contains('@') ? "EMAIL:" + recipient : "TEL:" + recipient;
        return
            "BEGIN:BMSG\r\nVERSION:1.0\r\nSTATUS:READ\r\nTYPE:SMS_GSM\r\nFOLDER:telecom/msg/outbox\r\n" +
            "BEGIN:VCARD\r\nVERSION:2.1\r\nN:\r\nTEL:\r\nEND:VCARD\r\n" +   // the originator, left empty
            "BEGIN:BENV\r\nBEGIN:VCARD\r\nVERSION:2.1\r\nN:;\r\n" + who + "\r\nEND:VCARD\r\n" +
            "BEGIN:BBODY\r\nCHARSET:UTF-8\r\nLENGTH:" + Encoding.UTF8.GetByteCount(body) + "\r\n" + body + "END:BBODY\r\n" +
            "END:BENV\r\nEND:BMSG\r\n";
    }
}

// Reports inbox listings it has never reported before - for anything that
// reacts to arrivals, a new message is just a handle it hasn't seen.
public sealed class InboxWatcher
{
    private readonly HashSet<string> seen = new();
    private bool primed;

    // Yields (listing, isNew) for whatever isn't already known - the first poll's
    // items are marked not new, later polls' items new.
    public async Task<List<(MapListing Listing, bool IsNew)>> PollAsync(MapClient map, ushort max = 50)
    {
        var result = new List<(MapListing, bool)>();
        foreach (var l in await map.ListAsync("inbox", max))
            if (seen.Add(l.Handle)) result.Add((l, primed));
        // Set even when the first poll is empty, so everything from the next poll on counts as
        // new.
        primed = true;
        return result;
    }
}
