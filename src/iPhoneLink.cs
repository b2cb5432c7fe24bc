using System.Drawing.Drawing2D;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>
/// Name may be null when neither the listing nor the fetched message gives one.
/// </summary>
internal record IncomingText(string Address, string Name, DateTime Time, string Text, bool IsNew);

/// <summary>The phone side of a conversation window.</summary>
internal interface IPhoneLink : IAsyncDisposable
{
    /// <summary>Device name to show in the window.</summary>
    string Name { get; }
    Task<List<IncomingText>> PollAsync();
    Task SendAsync(string to, string text);
    /// <summary>Address-book lookup for outgoing messages (incoming ones carry the name already).</summary>
    Task<PhoneBook> ReadContactsAsync();
}

/// <summary>
/// Map Access Profile as an IPhoneLink: reads the phone's SMS message store
/// over OBEX and reconnects before every poll. iOS generates a fresh MAS
/// instance id every time the account-key service starts up, and a start-up
/// happens when Bluetooth comes back after the PC sleeps, the phone restarts,
/// the Bluetooth stack restarts, or after a quiet few hours. Rediscovery then
/// happens in-session instead of taking a program restart.
/// </summary>
internal sealed class MapLink : IPhoneLink
{
    InboxWatcher inbox;
    /// <summary>
    /// Poll, send and contact reads all wait on this, so the reconnect in PollAsync never disposes
    /// a client another call is still using. SemaphoreSlim is used rather than lock because the
    /// protected code awaits.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    MapClient? map;

    /// <summary>
    /// Name stays "iPhone" until a connect succeeds and takes the device's own name.
    /// </summary>
    public MapLink(InboxWatcher watcher)
    {
        inbox = watcher;
        Name = "iPhone";
    }

    public string Name { get; private set; }

    /// <summary>Will throw if the phone isn't paired and reachable, caller treats that as offline.</summary>
    public static async Task<MapLink> ConnectAsync(InboxWatcher watcher)
    {
        var link = new MapLink(watcher);
        await link.ReconnectAsync();
        return link;
    }

    /// <summary>Drops the old client, then connects a new one.</summary>
    async Task<MapClient> ReconnectAsync()
    {
        if (map is { } old)
        {
            // map is cleared before the old client is disposed and the new one connected. If
            // either step throws, map is left null and the next SendAsync connects afresh.
            map = null;
            await old.DisposeAsync(); // closes the OBEX session first
        }
        map = await MapClient.ConnectAsync();
        Name = map.DeviceName;
        return map;
    }

    /// <summary>
    /// What's new since the last poll, oldest first.
    /// isNew false means the row came from the initial snapshot: on screen, but
    /// not an alert. When the listing gives an empty address or a possibly
    /// truncated subject, the full message is fetched to fill them in.
    /// </summary>
    public async Task<List<IncomingText>> PollAsync()
    {
        await gate.WaitAsync();
        try
        {
            // Every poll gets a fresh session (see the class summary). A failed connect propagates
            // to the caller with map left null.
            var map = await ReconnectAsync();
            return await PollLockedAsync(map);
        }
        finally
        {
            gate.Release();
        }
    }

    async Task<List<IncomingText>> PollLockedAsync(MapClient map)
    {
        var result = new List<IncomingText>();
        foreach (var (m, isNew) in await inbox.PollAsync(map, 50))
        {
            var text = m.Subject;
            var address = m.SenderAddress;
            var name = m.SenderName.Length > 0 ? m.SenderName : null;
            // A subject of 120 characters or more is treated as possibly cut short: 119 characters
            // is used as is, 120 triggers a fetch. An empty subject or address also triggers one.
            if (text.Length == 0 || text.Length >= 120 || address.Length == 0)
            {
                try
                {
                    var full = await map.GetMessageAsync(m.Handle);
                    // An empty body keeps the listing's subject rather than blanking the text.
                    if (full.Body.Length > 0) text = full.Body;
                    // Falls back from phone number to email to empty, so address is never null.
                    if (address.Length == 0) address = full.FromTel ?? full.FromEmail ?? "";
                    // The fetched name is used only when the listing had none.
                    name ??= full.FromName;
                }
                catch (Exception)
                {
                    // keep what the listing gave
                }
            }
            // A listing row with no time is stamped with local now.
            result.Add(new IncomingText(address, name, m.Time ?? DateTime.Now, text, isNew));
        }
        return result;
    }

    /// <summary>Sends through the phone, connecting first if there is no client.</summary>
    public async Task SendAsync(string to, string text)
    {
        await gate.WaitAsync();
        try
        {
            // Unlike PollAsync, send reuses the current client and connects only when there is
            // none.
            var map = this.map ?? await ReconnectAsync();
            await map.SendAsync(to, text);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<PhoneBook> ReadContactsAsync()
    {
        await gate.WaitAsync();
        try
        {
            return await Pbap.ReadContactsAsync(null);
        }
        finally
        {
            gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (map != null) await map.DisposeAsync();
    }
}

/// <summary>Canned conversation for the conversation window's screenshots.</summary>
internal sealed class DemoLink : IPhoneLink
{
    int polls;

    public string Name => "Demo iPhone";

    public Task<List<IncomingText>> PollAsync()
    {
        // Texts arrive only on exactly the 3rd and 6th poll, so each is delivered once. Every
        // other poll returns an empty list.
        polls++;
        // a text shortly after start, and one a bit later, so the toast path is visible
        var items = polls == 3
            ? [new IncomingText("+15550104", null, DateTime.Now, "Are we still on for dinner tonight? I can pick you up around 7.", true)]
            : polls == 6
                ? [new IncomingText("+15550199", null, DateTime.Now, "Hi, it's Taylor from the climbing gym. Your shoes are ready for pickup!", true)]
                : new List<IncomingText>();
        return Task.FromResult(items);
    }

    public Task SendAsync(string to, string text) => Task.Delay(400);

    public Task<PhoneBook> ReadContactsAsync() =>
        // Phone-side names, plus a number map so a reply typed as a name still
        // reaches the phone.
        Task.FromResult(new PhoneBook(new Dictionary<string, string>
        {
            [HistoryData.Norm("+15550199")] = "Taylor Brooks",
            [HistoryData.Norm("+15550188")] = "Maya Chen (work)",
            [HistoryData.Norm("+15550166")] = "Dr. Patel",
        }, new Dictionary<string, string>
        {
            [HistoryData.Norm("+15550199")] = "+1 555-0199",
            [HistoryData.Norm("+15550188")] = "+1 555-0188",
            [HistoryData.Norm("+15550166")] = "+1 555-0166",
        }));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>Demo conversations in the backup shape the window renders.</summary>
    public static HistoryData History()
    {
        var h = new HistoryData { BackupTime = DateTime.Now.AddDays(-1) };
        h.Contacts[HistoryData.Norm("+15550101")] = "Maya Chen";
        h.Contacts[HistoryData.Norm("+15550102")] = "Dad";
        h.Contacts[HistoryData.Norm("+15550103")] = "Jordan Lee";
        h.Contacts[HistoryData.Norm("+15550104")] = "Sam Rivera";
        // a photo for Maya, so her bubble shows an avatar instead of initials
        using (var pic = new Bitmap(120, 120))
        {
            using (var g = Graphics.FromImage(pic))
            using (var sky = new LinearGradientBrush(new Rectangle(0, 0, 120, 120), Color.FromArgb(255, 170, 90), Color.FromArgb(120, 60, 160), 90))
            using (var sea = new SolidBrush(Color.FromArgb(40, 70, 110)))
            using (var ms = new MemoryStream())
            {
                g.FillRectangle(sky, 0, 0, 120, 120);
                g.FillEllipse(Brushes.Gold, 40, 50, 40, 40);
                g.FillRectangle(sea, 0, 78, 120, 42);
                pic.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                h.Photos[HistoryData.Norm("+15550101")] = ms.ToArray();
            }
        }
        var now = DateTime.Now;
        // With copies only time, direction, text and the given read/delivered state. Reactions and
        // attachments are not carried over, so reactions are added after the replacements below.
        ChatMessage With(ChatMessage v, DateTime? read, bool delivered) => new()
        {
            Time = v.Time, FromMe = v.FromMe, Text = v.Text, ReadAt = read,
            Delivered = delivered, Service = "iMessage",
        };
        h.Conversations.Add(Chat("+15550101",
        [
            (1500, false, "Did you see the photos from the weekend?"),
            (1490, true, "Yes! The lake one is amazing"),
            (1480, false, "I'm printing it for the fridge"),
            (120, false, "Menu is at www.lakesidecafe.example, call them at (555) 010-4477 or email hello@lakesidecafe.example"),
            (95, false, "Lunch Thursday at 12:30?"),
            (90, true, "Thursday works. Same place?"),
            (88, false, "Perfect, 12:30"),
        ], h, now));
        h.Conversations.Add(Chat("+15550102",
        [
            (3000, false, "Call me when you get a chance"),
            (2990, true, "Will do after work"),
            (300, false, "The game starts at 4 on Sunday"),
            (295, true, "I'll be there"),
        ], h, now));
        h.Conversations.Add(Chat("+15550104",
        [
            (6000, true, "Thanks for the ride today!"),
            (5990, false, "Anytime"),
        ], h, now));
        h.Conversations.Add(Chat("+15550142",
        [
            (400, false, "Your table for 4 is confirmed for Friday at 7:30. Reply C to cancel."),
        ], h, now));
        h.Conversations.Add(Chat("72975",
        [
            (30, false, "Your Demo Bank verification code is 482913. Don't share it with anyone."),
        ], h, now)); // most recent thread, with a verification code
        h.Conversations.Add(Chat("+15550103",
        [
            (9000, false, "Here's the address: 1200 Main St, Suite 4"),
            (8990, true, "Got it, see you at 10"),
        ], h, now));
        // attachments: one image (showing a real PNG so the bubble has something to render), one video, one HEIC
        var (png, jpg) = DemoPhotos();
        // Maya's thread is at index 0 only because it was added first. This must run before the
        // sort at the end.
        var mayaChat = h.Conversations[0];
        // Indices 1–3 with times 1495, 1494 and 1493 minutes ago slot between the 1500- and
        // 1490-minute messages, keeping the thread in time order.
        mayaChat.Messages.Insert(1, new ChatMessage { Time = now.AddMinutes(-1495), FromMe = false, Text = "",
            Attachments = [new Attachment(png, "image/png", "IMG_0001.PNG", null, 0)] });
        // landscape JPEG as saved by a phone: pixels 400x200, EXIF Orientation 6,
        // so it's a portrait 200x400 once rotated
        mayaChat.Messages.Insert(2, new ChatMessage { Time = now.AddMinutes(-1494), FromMe = false,
            Text = "This one is sideways in the file but should show upright: red on top",
            Attachments = [new Attachment(jpg, "image/jpeg", "IMG_0002.JPG", null, 0)] });
        mayaChat.Messages.Insert(3, new ChatMessage { Time = now.AddMinutes(-1493), FromMe = false, Text = "",
            Attachments =
            [
                new Attachment(null, "image/heic", "IMG_0003.HEIC", null, 0),
                new Attachment(png, "video/quicktime", "IMG_0004.MOV", null, 0), // real image inside: a phone video's preview frame stands in
            ] });
        // A "Read" under your own last message
        var mayaMessages = mayaChat.Messages;
        // The last message is Maya's "Perfect, 12:30", so ^2 is your "Thursday works" reply. It is
        // marked read one minute after it was sent.
        mayaMessages[mayaMessages.Count - 2] = With(mayaMessages[^2], mayaMessages[^2].Time.AddMinutes(1), true);
        // Dad's thread: your last message delivered but not read
        var dad = h.Conversations.First(c => c.Title == "Dad");
        var dadMessages = dad.Messages;
        dadMessages[^1] = With(dadMessages[^1], null, true);
        // tapbacks from both sides
        mayaMessages[^2].Reactions.Add(new Reaction("👍", "Maya Chen"));
        mayaMessages[^3].Reactions.Add(new Reaction("❤️", "You")); // from me, to demo which-side
        // Index 2 is the inserted sideways JPEG.
        mayaChat.Messages[2].Reactions.Add(new Reaction("😂", "You"));
        mayaChat.Messages[2].Reactions.Add(new Reaction("❤️", "Maya Chen"));
        // Group keys use "g:" while one-to-one threads use "1:" plus the normalized address (see
        // Chat).
        var fam = new Conversation { Key = "g:1", Title = "Family", IsGroup = true,
            Members = ["+15550102", "+15550101", "+15550177"] }; // last one isn't in the contacts
        fam.Messages.Add(new ChatMessage { Time = now.AddMinutes(-700), FromMe = false, Sender = "Dad", Text = "Who's bringing dessert?" });
        fam.Messages.Add(new ChatMessage { Time = now.AddMinutes(-690), FromMe = true, Text = "I've got it" });
        fam.Messages.Add(new ChatMessage { Time = now.AddMinutes(-680), FromMe = false, Sender = "Maya Chen", Text = "Pie please 🥧" });
        fam.Messages[^1].Reactions.Add(new Reaction("👍", "Dad"));
        fam.Messages[^1].Reactions.Add(new Reaction("👍", "You"));
        h.Conversations.Add(fam);
        // Newest thread first, which puts the verification-code thread (30 minutes ago) at the
        // top.
        h.Conversations.Sort((a, b) => b.LastTime.CompareTo(a.LastTime));
        return h;
    }

    /// <summary>Two demo images written to the temp folder.</summary>
    static (string Png, string Jpeg) DemoPhotos()
    {
        var dir = Path.Combine(Path.GetTempPath(), "Pelravia", "demo");
        Directory.CreateDirectory(dir);
        // The file paths carry no extension. The image format is given explicitly when saving, and
        // the attachment names supply the extensions.
        var png = Path.Combine(dir, "demo-landscape");
        var jpg = Path.Combine(dir, "demo-rotated");
        using (var pic = new Bitmap(800, 500))
        {
            using (var g = Graphics.FromImage(pic))
            using (var brush = new LinearGradientBrush(new Rectangle(0, 0, 800, 500), Color.SkyBlue, Color.SeaGreen, 35f))
            using (var font = new Font("Segoe UI", 40))
            {
                g.FillRectangle(brush, 0, 0, 800, 500);
                g.DrawString("Lake, Saturday", font, Brushes.White, 40, 380);
            }
            pic.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        }
        // 400x200 left-red/right-blue, plus the Orientation tag a phone camera
        // writes: 6 = display rotated 90° clockwise, which puts red on top
        using (var pic = new Bitmap(400, 200))
        {
            using (var g = Graphics.FromImage(pic))
            {
                g.FillRectangle(Brushes.Red, 0, 0, 200, 200);
                g.FillRectangle(Brushes.RoyalBlue, 200, 0, 200, 200);
            }
            pic.Save(jpg, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
        // libgdiplus can't set a property on a new bitmap, so the Exif segment (one IFD entry,
        // Orientation = 6) goes in right after the JPEG's start marker
        var bytes = File.ReadAllBytes(jpg);
        byte[] exif = [0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8,
            0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0];
        // The first two bytes are the JPEG start marker. The Exif segment goes right after them,
        // followed by the rest of the file unchanged.
        File.WriteAllBytes(jpg, [.. bytes[..2], .. exif, .. bytes[2..]]);
        return (png, jpg);
    }

    static Conversation Chat(string addr, (int Mins, bool FromMe, string Text)[] msgs, HistoryData h, DateTime now)
    {
        // The title falls back to the raw address when there is no contact name, as for the
        // short-code and unknown numbers. Mins counts back from now, so larger values are older
        // and each list runs oldest first.
        var c = new Conversation { Key = "1:" + HistoryData.Norm(addr), Title = h.NameFor(addr) ?? addr, ReplyTo = addr };
        foreach (var (mins, fromMe, text) in msgs) c.Messages.Add(new ChatMessage { Time = now.AddMinutes(-mins), FromMe = fromMe, Text = text });
        return c;
    }
}
