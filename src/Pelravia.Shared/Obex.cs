using System.Net.Sockets;
using Windows.Storage.Streams;

namespace Pelravia.Shared;

/// <summary>One OBEX session over an already-open RFCOMM stream. Only the packet shapes MAP and PBAP
/// need: CONNECT (carrying Target), SETPATH, GET, PUT, DISCONNECT — single packets plus the
/// standard continue-until-final-byte loops. Headers we never read are skipped by their length, so an
/// unexpected response can't desync the parse.</summary>
public sealed class Obex
{
    /// <summary>
    /// Binds both directions of one socket. Requests and responses strictly alternate, so one
    /// instance must not be used by two callers at once.
    /// </summary>
    public Obex(Windows.Networking.Sockets.StreamSocket socket)
    {
        writer = new DataWriter(socket.OutputStream);
        // Partial lets LoadAsync return as soon as some bytes arrive instead of waiting for the
        // full count. ReadExactAsync loops until it has them all.
        reader = new DataReader(socket.InputStream) { InputStreamOptions = InputStreamOptions.Partial };
        // This is the request size limit until CONNECT reports the peer's own maximum. CONNECT
        // itself is exempt from the check in RequestAsync.
        maxPacket = 1024;
    }

    private readonly DataWriter writer;
    private readonly DataReader reader;
    private uint connectionId;
    private int maxPacket;

    /// <summary>CONNECT to the MAP or PBAP service by its Target (a 16-byte big-endian UUID).</summary>
    public Task ConnectMapAsync() => ConnectAsync(MasTarget);
    public Task ConnectPbapAsync() => ConnectAsync(PbapTarget);

    private async Task ConnectAsync(byte[] target)
    {
        List<byte> body = [0x10, 0x00, 0xFF, 0xFE];                 // version 1.0, flags, max 65534
        body.AddRange(Header(0x46, target));                        // Target
        var (code, resp, headers) = await RequestAsync(0x80, body.ToArray(), connectResponse: true);
        if (code != 0xA0) throw new ObexException($"OBEX CONNECT refused: 0x{code:X2}", code);
        // resp holds the connect response's version, flags and two-byte maximum, big-endian. Bytes
        // 0x03,0xFF give 1023; a reported 16 is raised to 255.
        maxPacket = Math.Max(255, (resp[2] << 8) | resp[3]);
        // The connection id is a four-byte header read big-endian. If it is absent, connectionId
        // stays 0 and ConnId() adds nothing to later requests.
        if (headers.TryGetValue(0xCB, out var cid) && cid.Length >= 4) connectionId = (uint)(cid[0] << 24 | cid[1] << 16 | cid[2] << 8 | cid[3]);
    }

    /// <summary>SETPATH to a child folder by name (flags 0x02 = don't create, constants 0x00).</summary>
    public async Task SetPathAsync(string name)
    {
        // SETPATH's flags and constants bytes must come before any headers.
        List<byte> body = [0x02, 0x00];
        body.AddRange(ConnId());
        body.AddRange(UnicodeHeader(0x01, name));
        var (code, _, _) = await RequestAsync(0x85, body.ToArray());
        if (code != 0xA0) throw new ObexException($"SETPATH {name} failed: 0x{code:X2}", code);
    }

    /// <summary>GET with a Type and (optionally) a Name and AppParameters; concatenates Body and
    /// End-of-Body across continue responses.</summary>
    public async Task<byte[]> GetAsync(string? name, string type, byte[] appParams)
    {
        List<byte> first = [];
        first.AddRange(ConnId());
        if (name is not null) first.AddRange(UnicodeHeader(0x01, name));
        first.AddRange(Header(0x42, System.Text.Encoding.ASCII.GetBytes(type + "\0")));
        if (appParams.Length > 0) first.AddRange(Header(0x4C, appParams));

        List<byte> body = [];
        var next = first.ToArray();
        // Only the first GET carries Name, Type and AppParameters. Body and End-of-Body are taken
        // before the code is checked, so data in the final 0xA0 packet is kept.
        while (true)
        {
            var (code, _, headers) = await RequestAsync(0x83, next);
            if (headers.TryGetValue(0x48, out var b)) body.AddRange(b);
            if (headers.TryGetValue(0x49, out var eb)) body.AddRange(eb);
            if (code == 0xA0) break;
            if (code != 0x90) throw new ObexException($"GET {type} failed: 0x{code:X2}", code);
            // Follow-up GETs only ask for the next part, so they repeat just the connection id.
            next = ConnId();
        }
        return body.ToArray();
    }

    /// <summary>PUT a whole file, split into packets that fit the negotiated size.</summary>
    public async Task PutAsync(string name, string type, byte[] appParams, byte[] data)
    {
        List<byte> first = [];
        first.AddRange(ConnId());
        first.AddRange(UnicodeHeader(0x01, name));
        first.AddRange(Header(0x42, System.Text.Encoding.ASCII.GetBytes(type + "\0")));
        if (appParams.Length > 0) first.AddRange(Header(0x4C, appParams));

        byte[] next = first.ToArray();
        int offset = 0;
        while (true)
        {
            // With a 1024-byte maximum and 40 bytes of first-packet headers, room is 1024 - 3 - 40
            // - 3 = 978 bytes of file data.
            int room = maxPacket - 3 - next.Length - 3;                 // packet header, then this chunk's header
            if (room <= 0) throw new ObexException("OBEX headers too large", 0);
            int take = Math.Min(room, data.Length - offset);
            // Empty data gives take 0 and last true at once, so a single final PUT with an empty
            // End-of-Body is sent.
            bool last = offset + take == data.Length;
            List<byte> body = [.. next, .. Header(last ? (byte)0x49 : (byte)0x48, data[offset..(offset + take)])];
            offset += take;
            // Only the last packet has the final bit set (0x82). Every earlier one must be
            // answered with continue (0x90).
            var (code, _, _) = await RequestAsync(last ? (byte)0x82 : (byte)0x02, body.ToArray());
            if (last) { if (code != 0xA0) throw new ObexException($"PUT {type} refused: 0x{code:X2}", code); return; }
            if (code != 0x90) throw new ObexException($"PUT {type} refused: 0x{code:X2}", code);
            // Name, Type, AppParameters and the connection id go in the first packet only; later
            // packets hold just the next chunk.
            next = [];
        }
    }

    public async Task DisconnectAsync()
    {
        // Failures while disconnecting are swallowed, so closing a session never throws, even when
        // the link is already gone.
        try { await RequestAsync(0x81, ConnId()); } catch { }
    }

    /// <summary>
    /// Zero means the peer sent no connection id, and then the header is left out.
    /// </summary>
    private byte[] ConnId() => connectionId == 0
        ? []
        : [0xCB, (byte)(connectionId >> 24), (byte)(connectionId >> 16), (byte)(connectionId >> 8), (byte)connectionId];

    private static byte[] Header(byte id, byte[] value)
    {
        // The two-byte length counts the three bytes of id and length too, so a 16-byte Target
        // gives 19.
        int len = value.Length + 3;
        List<byte> block = [id, (byte)(len >> 8), (byte)len];
        block.AddRange(value);
        return block.ToArray();
    }

    private static byte[] UnicodeHeader(byte id, string s)
    {
        // Name values are UTF-16 big-endian with a terminating null. "ab" becomes 6 bytes and a
        // 9-byte header.
        byte[] value = System.Text.Encoding.BigEndianUnicode.GetBytes(s + "\0");
        return Header(id, value);
    }

    /// <summary>Sends one request and reads the response. <paramref name="connectResponse"/> means the
    /// response is a 7-byte packet (adds version/flags/max-size) rather than 3.</summary>
    private async Task<(byte Code, byte[] Response, Dictionary<byte, byte[]> Headers)> RequestAsync(byte opcode, byte[] payload, bool connectResponse = false)
    {
        int total = payload.Length + 3;
        // CONNECT is exempt because it is the packet that negotiates the size.
        if (total > maxPacket && opcode != 0x80) throw new ObexException($"packet {total} > {maxPacket}", 0);
        writer.WriteBytes([opcode, (byte)(total >> 8), (byte)total, .. payload]);
        await writer.StoreAsync();

        // A silent phone (it looks connected but nothing answers) must become an error the screens can
        // show, rather than a request that never returns.
        var head = await ReadExactAsync(3);
        // The response length includes these three bytes, so a bare response is exactly 3.
        int length = (head[1] << 8) | head[2];
        if (length < 3 || (connectResponse && length < 7)) throw new ObexException($"malformed OBEX response length {length}", 0);
        var resp = await ReadExactAsync(length - 3);
        // A connect response has four extra bytes (version, flags, two-byte maximum) before its
        // headers. They are returned separately for ConnectAsync.
        int hdrStart = connectResponse ? 4 : 0;
        return (head[0], resp[..Math.Min(hdrStart, resp.Length)], ParseHeaders(resp[Math.Min(hdrStart, resp.Length)..]));
    }

    /// <summary>How long a read waits for the phone: past <see cref="ReadTimeout"/> the connection
    /// is reported as stopped rather than hung on.</summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(20);

    private async Task<byte[]> ReadExactAsync(int n)
    {
        var buffer = new byte[n];
        int got = 0;
        while (got < n)
        {
            // A fresh timeout guards each LoadAsync, so 20 seconds applies to each wait for data,
            // not to the whole read.
            using var guard = new CancellationTokenSource(ReadTimeout);
            uint available;
            try { available = await reader.LoadAsync((uint)(n - got)).AsTask(guard.Token); }
            catch (OperationCanceledException) { throw new ObexException("the iPhone stopped answering", 0); }
            // Zero bytes from LoadAsync means the stream ended; looping again would spin forever.
            if (available == 0) { throw new ObexException("the iPhone closed the connection", 0); }
            var chunk = new byte[available];
            reader.ReadBytes(chunk);
            chunk.CopyTo(buffer, got);
            got += (int)available;
        }
        return buffer;
    }

    /// <summary>
    /// Target must be sent big-endian, but Guid.ToByteArray stores the first three fields
    /// little-endian, hence ToBigEndianGuid.
    /// </summary>
    private static readonly byte[] PbapTarget = ToBigEndianGuid(Guid.Parse("796135f0-f0c5-11d8-0966-0800200c9a66").ToByteArray());
    private static readonly byte[] MasTarget = ToBigEndianGuid(Guid.Parse("bb582b40-420c-11db-b0de-0800200c9a66").ToByteArray());

    private static Dictionary<byte, byte[]> ParseHeaders(byte[] data)
    {
        Dictionary<byte, byte[]> headers = [];
        int i = 0;
        while (i < data.Length)
        {
            byte id = data[i];
            // The top two bits of a header id fix its shape. 0 and 1 carry a two-byte length, 2 is
            // one byte, and 3 is four bytes.
            switch (id >> 6)
            {
                case 0 or 1:                                            // unicode / byte-sequence: length-prefixed
                    if (i + 3 > data.Length) throw new ObexException("malformed OBEX header", 0);
                    int len = (data[i + 1] << 8) | data[i + 2];
                    // A length under 3 would never advance i, and one past the end would overrun,
                    // so both throw.
                    if (len < 3 || len > data.Length - i) throw new ObexException("malformed OBEX header", 0);
                    // A repeated header id keeps only its last value.
                    headers[id] = data[(i + 3)..(i + len)];
                    i += len;
                    break;
                case 2:                                                 // 1-byte
                    if (i + 2 > data.Length) throw new ObexException("malformed OBEX header", 0);
                    headers[id] = [data[i + 1]];
                    i += 2;
                    break;
                default:                                                // 4-byte
                    if (i + 5 > data.Length) throw new ObexException("malformed OBEX header", 0);
                    headers[id] = data[(i + 1)..(i + 5)];
                    i += 5;
                    break;
            }
        }
        return headers;
    }

    /// <summary>
    /// Reverses the first four, next two and next two bytes; the last eight are already in order.
    /// </summary>
    private static byte[] ToBigEndianGuid(byte[] g) => [g[3], g[2], g[1], g[0], g[5], g[4], g[7], g[6], .. g[8..]];
}
