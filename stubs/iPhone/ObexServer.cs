// Stand-in for the iPhone's Bluetooth Message Access (MAP MAS) and Phone Book Access (PBAP PSE) servers:
// OBEX over one loopback TCP listener; each connection's CONNECT Target says which service it is.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;

namespace IPhoneStandIn;

internal sealed class ObexServer
{
    /// The largest packet this phone takes, and the most it sends in one (less if the PC takes less).
    public const int MaxPacket = 1024;

    private static readonly byte[] MasTarget = Uuid("bb582b40-420c-11db-b0de-0800200c9a66");
    private static readonly byte[] PbapTarget = Uuid("796135f0-f0c5-11d8-0966-0800200c9a66");

    private readonly TcpListener listener;
    private readonly string storePath;
    private readonly Action<string> log;
    private uint sessions;

    public ObexServer(int port, string storePath, Action<string> log)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        this.storePath = storePath;
        this.log = log;
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// Serves one connection after another until stopped.
    public async Task RunAsync(CancellationToken stop)
    {
        using (stop.Register(listener.Stop))
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) when (stop.IsCancellationRequested) { return; }
                _ = ServeAsync(client, ++sessions);
            }
    }

    /// One session. MAP and PBAP sessions may be open at once, as on a phone; their requests take turns.
    private async Task ServeAsync(TcpClient client, uint connectionId)
    {
        using (client)
            try { await new Session(this, client.GetStream(), connectionId).RunAsync(); }
            catch (IOException) { }   // the PC dropped the connection
    }

    private static byte[] Uuid(string s) => [.. Enumerable.Range(0, 16).Select(i => Convert.ToByte(s.Replace("-", "").Substring(i * 2, 2), 16))];

    private sealed class Session(ObexServer server, Stream net, uint connectionId)
    {
        private bool? messages;                                     // true = MAP, false = PBAP, null = not connected
        private int clientMax = 255;
        private string path = "";                                   // the current folder, e.g. "telecom/msg"
        private readonly Dictionary<byte, byte[]> request = [];     // headers gathered over a request's packets
        private readonly List<byte> body = [];                      // a PUT's body so far
        private byte[]? reply;                                      // a GET's object being sent
        private int replied;

        public async Task RunAsync()
        {
            while (true)
            {
                var head = await ReadAsync(3);
                if (head is null) return;
                var data = await ReadAsync(((head[1] << 8) | head[2]) - 3);
                if (data is null) return;
                byte[] answer;
                try { lock (server) answer = Handle(head[0], data); }
                catch (Exception e)
                {
                    server.log("error: " + e.Message);
                    answer = Packet(0xD0);                          // Internal Server Error
                }
                await net.WriteAsync(answer, 0, answer.Length);
                if (head[0] == 0x81) return;
            }
        }

        private async Task<byte[]?> ReadAsync(int n)
        {
            var buffer = new byte[Math.Max(n, 0)];
            for (int got = 0; got < buffer.Length;)
            {
                int read = await net.ReadAsync(buffer, got, buffer.Length - got);
                if (read == 0) return null;
                got += read;
            }
            return buffer;
        }

        private byte[] Handle(byte op, byte[] data)
        {
            using var held = Store.Hold(server.storePath);
            var store = Store.Load(server.storePath);
            if (op == 0x80) return Connect(store, data);
            if (op == 0x81)
            {
                server.log("DISCONNECT");
                return Packet(0xA0);
            }
            if (messages is null) return Packet(0xC0);                                              // Bad Request: no CONNECT
            if (!(messages.Value ? store.AllowMessages : store.AllowContacts)) return Packet(0xC3);  // Forbidden
            switch (op)
            {
                case 0x85:
                    return SetPath(data[0], Headers(data, 2));
                case 0x03 or 0x83:
                    return Get(store, op == 0x83, Headers(data, 0));
                case 0x02 or 0x82:
                    return Put(store, op == 0x82, Headers(data, 0));
                case 0xFF:
                    request.Clear();
                    body.Clear();
                    reply = null;
                    return Packet(0xA0);
                default:
                    return Packet(0xD1);                                                                // Not Implemented
            }
        }

        private byte[] Connect(Store store, byte[] data)
        {
            clientMax = Math.Max(255, (data[2] << 8) | data[3]);
            var target = Headers(data, 4).TryGetValue(0x46, out var t) ? t : [];
            bool? service = target.SequenceEqual(MasTarget) ? true : target.SequenceEqual(PbapTarget) ? false : null;
            byte code = service is null ? (byte)0xD3                                                   // Service Unavailable
                : !(service.Value ? store.AllowMessages : store.AllowContacts) ? (byte)0xC3 : (byte)0xA0;
            server.log($"CONNECT {(service is null ? "unknown target" : service.Value ? "MAP" : "PBAP")}: 0x{code:X2}");
            if (code != 0xA0) return Packet(code, [0x10, 0x00, MaxPacket >> 8, MaxPacket & 0xFF]);
            messages = service;
            path = "";
            return Packet(0xA0, [0x10, 0x00, MaxPacket >> 8, MaxPacket & 0xFF,
                0xCB, (byte)(connectionId >> 24), (byte)(connectionId >> 16), (byte)(connectionId >> 8), (byte)connectionId,
                .. Header(0x4A, target)]);                                                             // Who
        }

        private byte[] SetPath(byte flags, Dictionary<byte, byte[]> headers)
        {
            string name = headers.TryGetValue(0x01, out var n) ? Unicode(n) : "";
            string to = (flags & 1) != 0 ? (path.Contains('/') ? path[..path.LastIndexOf('/')] : "")
                : name.Length == 0 ? "" : path.Length == 0 ? name : path + "/" + name;
            // Only these folders exist here; other PBAP folders, such as SIM1 or the call-history
            // folders under telecom, answer Not Found.
            bool exists = to is "" or "telecom"
                || (messages == true ? to == "telecom/msg" || Folder(to) is not null : to == "telecom/pb");
            server.log($"SETPATH {to}: {(exists ? "ok" : "not found")}");
            if (!exists) return Packet(0xC4);                                                          // Not Found
            path = to;
            return Packet(0xA0);
        }

        /// The MAP folder a path names: inbox, outbox, sent, deleted or draft under telecom/msg.
        private static string? Folder(string full) =>
            full.StartsWith("telecom/msg/", StringComparison.Ordinal) && full[12..] is "inbox" or "outbox" or "sent" or "deleted" or "draft" ? full[12..] : null;

        private byte[] Get(Store store, bool final, Dictionary<byte, byte[]> headers)
        {
            if (reply is not null && !headers.ContainsKey(0x42) && !headers.ContainsKey(0x01)) return NextChunk();
            reply = null;
            foreach (var h in headers) request[h.Key] = h.Value;
            if (!final) return Packet(0x90);                                                           // the request goes on
            string type = request.TryGetValue(0x42, out var t) ? Encoding.ASCII.GetString(t).TrimEnd('\0') : "";
            string name = request.TryGetValue(0x01, out var n) ? Unicode(n) : "";
            var app = AppParams(request.TryGetValue(0x4C, out var a) ? a : []);
            request.Clear();
            // Only the main phone book telecom/pb.vcf is served; the call histories PBAP defines
            // (ich, och, mch, cch) answer Not Found.
            string? text = (messages, type) switch
            {
                (true, "x-bt/MAP-msg-listing") => Listing(store, name, app),
                (true, "x-bt/message") => Message(store, name),
                (false, "x-bt/phonebook") => name == "telecom/pb.vcf" ? PhoneBook(store, app) : null,
                _ => null,
            };
            server.log($"GET {type} {name}: {(text is null ? "not found" : Encoding.UTF8.GetByteCount(text) + " bytes")}");
            if (text is null) return Packet(0xC4);
            reply = Encoding.UTF8.GetBytes(text);
            replied = 0;
            return NextChunk();
        }

        /// The next Body (0x90, more to come) or the End-of-Body (0xA0), as much as a packet holds.
        private byte[] NextChunk()
        {
            int room = Math.Min(clientMax, MaxPacket) - 3 - 3;
            int take = Math.Min(room, reply!.Length - replied);
            bool last = replied + take == reply.Length;
            var chunk = Header(last ? (byte)0x49 : (byte)0x48, reply[replied..(replied + take)]);
            replied += take;
            if (last) reply = null;
            return Packet(last ? (byte)0xA0 : (byte)0x90, chunk);
        }

        private byte[] Put(Store store, bool final, Dictionary<byte, byte[]> headers)
        {
            foreach (var h in headers)
                if (h.Key is 0x48 or 0x49) body.AddRange(h.Value);
                else request[h.Key] = h.Value;
            if (!final) return Packet(0x90);
            string type = request.TryGetValue(0x42, out var t) ? Encoding.ASCII.GetString(t).TrimEnd('\0') : "";
            string name = request.TryGetValue(0x01, out var n) ? Unicode(n) : "";
            string bmsg = Encoding.UTF8.GetString([.. body]);
            request.Clear();
            body.Clear();
            bool outbox = messages == true && type == "x-bt/message" && Folder(name.Length == 0 ? path : path + "/" + name) == "outbox";
            server.log($"PUT {type} {name}: {(outbox ? "sent" : "not found")}");
            if (!outbox) return Packet(0xC4);
            var (to, text) = ParseBMessage(bmsg);
            store.Outbox.Add(new SentText { To = to, Text = text, Time = Store.Now(), Raw = bmsg });
            store.Save(server.storePath);
            // The success reply carries no Name header, although MAP has the server return the
            // pushed message's new handle in one.
            return Packet(0xA0);
        }

        /// The recipient (the first TEL or EMAIL in the envelope) and the text of a bMessage.
        private static (string To, string Text) ParseBMessage(string bmsg)
        {
            var s = bmsg.Replace("\r\n", "\n");
            int envelope = s.IndexOf("BEGIN:BENV", StringComparison.Ordinal);
            var to = envelope < 0 ? null : s[envelope..].Split('\n').FirstOrDefault(l => l.StartsWith("TEL", StringComparison.Ordinal) || l.StartsWith("EMAIL", StringComparison.Ordinal));
            int begin = s.IndexOf("BEGIN:MSG\n", StringComparison.Ordinal), end = s.LastIndexOf("\nEND:MSG", StringComparison.Ordinal);
            return (to is null ? "" : to[(to.IndexOf(':') + 1)..].Trim(), begin >= 0 && end >= begin + 10 ? s[(begin + 10)..end] : "");
        }

        /// A folder's message listing, newest first: only the inbox holds texts.
        private string? Listing(Store store, string name, Dictionary<byte, byte[]> app)
        {
            var folder = Folder(name.Length == 0 ? path : path + "/" + name);
            if (folder is null) return null;
            // MAP reserves MaxListCount 0 for a body-less reply that carries ListingSize and
            // NewMessage. Here, 0 gives an empty listing and no application parameters, and no
            // listing reply carries them.
            int max = app.TryGetValue(0x01, out var m) ? (m[0] << 8) | m[1] : 1024;
            int offset = app.TryGetValue(0x02, out var o) ? (o[0] << 8) | o[1] : 0;
            int subjectLength = app.TryGetValue(0x13, out var sl) ? sl[0] : 256;
            var xml = new StringBuilder("<MAP-msg-listing version=\"1.0\">");
            // Of MAP's listing parameters only MaxListCount, ListStartOffset and SubjectLength are
            // read; filters such as FilterMessageType, FilterReadStatus and FilterPeriodBegin are
            // ignored, so every inbox text in range is listed.
            foreach (var t in (folder == "inbox" ? store.Inbox : []).OrderByDescending(t => MapTime(t.Time)).ThenByDescending(t => t.Handle).Skip(offset).Take(max))
                xml.Append($"<msg handle=\"{t.Handle}\" subject=\"{SecurityElement.Escape(t.Text.Length > subjectLength ? t.Text[..subjectLength] : t.Text)}\" " +
                    $"datetime=\"{MapTime(t.Time)}\" sender_name=\"{SecurityElement.Escape(t.Name)}\" sender_addressing=\"{SecurityElement.Escape(t.From)}\" " +
                    $"type=\"SMS_GSM\" read=\"{(t.Read ? "yes" : "no")}\" size=\"{Encoding.UTF8.GetByteCount(t.Text)}\"/>");
            return xml.Append("</MAP-msg-listing>").ToString();
        }

        /// A store time as MAP writes it: yyyyMMddTHHmmss, "Z" when it is UTC, no zone when local.
        private static string MapTime(string time) =>
            DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
                ? t.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture) + (t.Kind == DateTimeKind.Utc ? "Z" : "")
                : "";

        /// An inbox text as a bMessage: the sender's vCard, then this phone's in the envelope, then the body.
        private static string? Message(Store store, string handle)
        {
            // MAP's Charset parameter is never read, so the text always comes as UTF-8, even when
            // the PC asks for the native format.
            var t = store.Inbox.FirstOrDefault(x => x.Handle.Equals(handle, StringComparison.OrdinalIgnoreCase));
            if (t is null) return null;
            var msg = "BEGIN:MSG\r\n" + t.Text.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\nEND:MSG\r\n";
            return "BEGIN:BMSG\r\nVERSION:1.0\r\nSTATUS:" + (t.Read ? "READ" : "UNREAD") + "\r\nTYPE:SMS_GSM\r\nFOLDER:telecom/msg/inbox\r\n" +
                "BEGIN:VCARD\r\nVERSION:2.1\r\n" + (t.Name.Length > 0 ? "N:" + t.Name + "\r\nFN:" + t.Name + "\r\n" : "N:\r\n") +
                (t.From.Contains('@') ? "EMAIL:" : "TEL:") + t.From + "\r\nEND:VCARD\r\n" +
                "BEGIN:BENV\r\nBEGIN:VCARD\r\nVERSION:2.1\r\nN:\r\nTEL:\r\nEND:VCARD\r\n" +
                "BEGIN:BBODY\r\nCHARSET:UTF-8\r\nLENGTH:" + Encoding.UTF8.GetByteCount(msg) + "\r\n" + msg + "END:BBODY\r\nEND:BENV\r\nEND:BMSG\r\n";
        }

        /// The contacts as vCards (PullPhoneBook): MaxListCount, ListStartOffset, Filter and Format obeyed.
        private static string PhoneBook(Store store, Dictionary<byte, byte[]> app)
        {
            int max = app.TryGetValue(0x04, out var m) ? (m[0] << 8) | m[1] : 65535;
            int offset = app.TryGetValue(0x05, out var o) ? (o[0] << 8) | o[1] : 0;
            ulong filter = app.TryGetValue(0x06, out var f) ? f.Aggregate(0UL, (v, b) => v << 8 | b) : 0;
            bool three = app.TryGetValue(0x07, out var fm) && fm[0] == 1;
            bool Wants(int bit) => filter == 0 || (filter >> bit & 1) == 1;
            static string Esc(string s) => s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\n", "\\n");
            var cards = new StringBuilder();
            // PBAP puts the phone owner's own card at index 0 of pb.vcf, but the listing here
            // starts with the first stored contact. It also reserves MaxListCount 0 for a reply
            // giving PhonebookSize, whereas 0 here gives an empty body.
            foreach (var c in store.Contacts.Skip(offset).Take(max))
            {
                var words = c.Name.Split([' '], StringSplitOptions.RemoveEmptyEntries);
                cards.Append("BEGIN:VCARD\r\nVERSION:").Append(three ? "3.0" : "2.1").Append("\r\n");
                cards.Append("N:").Append(Esc(words.Length > 1 ? words[^1] : c.Name)).Append(';').Append(Esc(words.Length > 1 ? string.Join(" ", words[..^1]) : "")).Append(";;;\r\n");
                if (Wants(1) || three) cards.Append("FN:").Append(Esc(c.Name)).Append("\r\n");
                if (Wants(7)) foreach (var p in c.Phones) cards.Append("TEL;TYPE=CELL:").Append(p).Append("\r\n");
                if (Wants(8)) foreach (var e in c.Emails) cards.Append("EMAIL;TYPE=INTERNET:").Append(e).Append("\r\n");
                cards.Append("END:VCARD\r\n");
            }
            return cards.ToString();
        }

        private static Dictionary<byte, byte[]> AppParams(byte[] data)
        {
            var tags = new Dictionary<byte, byte[]>();
            for (int i = 0; i + 2 <= data.Length && i + 2 + data[i + 1] <= data.Length; i += 2 + data[i + 1])
                tags[data[i]] = data[(i + 2)..(i + 2 + data[i + 1])];
            return tags;
        }

        private static Dictionary<byte, byte[]> Headers(byte[] data, int start)
        {
            var headers = new Dictionary<byte, byte[]>();
            for (int i = start; i < data.Length;)
            {
                byte id = data[i];
                int len = (id >> 6) switch { 0 or 1 => (data[i + 1] << 8) | data[i + 2], 2 => 2, _ => 5 };
                int skip = id >> 6 is 0 or 1 ? 3 : 1;
                headers[id] = data[(i + skip)..(i + len)];
                i += len;
            }
            return headers;
        }

        private static string Unicode(byte[] value) => Encoding.BigEndianUnicode.GetString(value).TrimEnd('\0');

        private static byte[] Header(byte id, byte[] value) => [id, (byte)((value.Length + 3) >> 8), (byte)(value.Length + 3), .. value];

        private static byte[] Packet(byte code, byte[]? rest = null)
        {
            rest ??= [];
            return [code, (byte)((rest.Length + 3) >> 8), (byte)(rest.Length + 3), .. rest];
        }
    }
}
