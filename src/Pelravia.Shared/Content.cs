namespace Pelravia.Shared;

/// <summary>One attached file.</summary>
public sealed record Attachment(string Path, string Mime, string Name, byte[]? Key = null, long Size = 0)
{
    /// <summary>An image a renderer can show inline, as opposed to something to be downloaded.</summary>
    public bool IsImage => Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    public bool IsVideo => Mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Image is tested before video and audio, and any other type, including an empty one, reads as
    /// "Attachment".
    /// </summary>
    public string Kind => IsImage ? "Photo" : IsVideo ? "Video"
        : Mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ? "Audio message"
        : "Attachment";
}

/// <summary>One message as it is drawn.</summary>
public sealed class ChatMessage
{
    public required DateTime Time { get; init; }
    public required bool FromMe { get; init; }

    /// <summary>The words. Empty when the message is only attachments.</summary>
    public required string Text { get; init; }

    /// <summary>Who sent it, when the conversation has more than one person and the
    /// sender is known.</summary>
    public string? Sender { get; init; }

    /// <summary>Received while the history viewer is open.</summary>
    public bool Live { get; init; }

    /// <summary>Their identifier for it.</summary>
    public string? Guid { get; init; }

    /// <summary>When it got there, when that is known.</summary>
    public DateTime? DeliveredAt { get; init; }

    /// <summary>When it was opened, when that is known.</summary>
    public DateTime? ReadAt { get; init; }

    public bool Delivered { get; init; }

    /// <summary>The transport it came in on — "SMS", "MMS", "iMessage".</summary>
    public string? Service { get; init; }

    public IReadOnlyList<Attachment> Attachments { get; init; } = [];

    /// <summary>Emoji people reacted with, in order.</summary>
    public List<Reaction> Reactions { get; } = [];
}

/// <summary>One reaction — who made it and with what.</summary>
public sealed record Reaction(string Emoji, string Who);

public sealed class Conversation
{
    public required string Key { get; init; }
    public required string Title { get; set; }
    public bool IsGroup { get; init; }

    /// <summary>The address to send to, on its own — the chat's title is the name, when
    /// one is saved, and the name is wrong for a send.</summary>
    public string? ReplyTo { get; init; }

    public int Unread { get; set; }
    public List<string> Members { get; init; } = [];
    public List<ChatMessage> Messages { get; } = [];
    /// <summary>
    /// An empty conversation reports the earliest possible time, so it compares before any
    /// conversation that has messages.
    /// </summary>
    public DateTime LastTime => Messages.Count == 0 ? DateTime.MinValue : Messages[^1].Time;

    public string Preview
    {
        // "Photo" as the preview of a message that is only a picture — a row that reads as
        // empty is how a conversation looks broken.
        get => Messages.Count == 0 ? ""
            : (Messages[^1].FromMe ? "You: " : "")
            + (Messages[^1].Text.Length > 0 ? Messages[^1].Text.ReplaceLineEndings(" ")
                : Messages[^1].Attachments.Count > 0 ? Messages[^1].Attachments[0].Kind : "");
    }

    /// <summary>
    /// Adds a message in time order rather than trusting the source to be sorted — a
    /// placeholder that arrives with no timestamp would otherwise put the newest
    /// message at the top forever after. True when the message went at the end, which
    /// is the only case the open conversation wants to hear about.
    /// </summary>
    public bool Add(ChatMessage m)
    {
        // A message whose time equals the last one's still goes at the end and counts as new.
        if (Messages.Count == 0 || m.Time >= Messages[^1].Time) { Messages.Add(m); return true; }
        // The first strictly later message marks the slot, so a message goes after any others with
        // the same time and arrival order among them is kept.
        int at = Messages.FindIndex(x => x.Time > m.Time);
        Messages.Insert(at < 0 ? Messages.Count : at, m);
        return false;
    }
}

/// <summary>Everything one history source produced.</summary>
public sealed class HistoryData
{
    public string? BackupPath { get; set; }
    public DateTime? BackupTime { get; set; }
    public List<Conversation> Conversations { get; } = [];

    /// <summary>Address → name, keys exactly as they appear in conversation keys.</summary>
    public Dictionary<string, string> Contacts { get; } = new();

    public string? Problem { get; set; }
    public bool NeedsPassword { get; set; }
    public bool Encrypted { get; set; }

    /// <summary>Each person's photo, keyed the way a <see cref="Conversation.Key"/> is.</summary>
    public Dictionary<string, byte[]> Photos { get; } = new();

    // Where message text came from, counted, and how many messages had none.
    public int FromTextColumn, FromAttributedBody, AttachmentOnly, Empty, EmptyWithBlob;

    /// <summary>The blob shapes behind the empty-message counters, each with how often it was seen.</summary>
    public Dictionary<string, int> EmptyBlobShapes { get; } = new();

    // How many attachments and images there are, and how many of them are in the backup.
    public int AttachmentsTotal, AttachmentsInBackup, ImagesTotal, ImagesInBackup;

    /// <summary>Reactions not shown as messages.</summary>
    public int Tapbacks;

    public Dictionary<string, string> Raw { get; } = new();

    public string? NameFor(string? address) =>
        address is not null && Contacts.TryGetValue(Norm(address), out var n) ? n : null;

    public Conversation? Find(string address)
    {
        string k = Norm(address);
        // Only one-to-one conversations, whose keys start with "1:", are searched. An address that
        // normalises to nothing returns null rather than matching a bare "1:" key.
        return k.Length > 0 ? Conversations.FirstOrDefault(c => c.Key == "1:" + k) : null;
    }

    /// <summary>Phone numbers keep their last 10 digits so +44 7700 900123 and
    /// 07700 900123 are the same person; anything with an @ is lower-cased as it is.</summary>
    public static string Norm(string a)
    {
        a = a.Trim();
        // Trimmed first, so surrounding spaces never make the same address look like two.
        if (a.Contains('@')) return a.ToLowerInvariant();
        string d = new(a.Where(char.IsDigit).ToArray());
        // Eleven or more digits keep the last ten: "+44 7700 900123" gives 447700900123 and "07700
        // 900123" gives 07700900123, and both become 7700900123. Ten or fewer digits are kept
        // whole, and an address with no digits at all falls back to its lower-cased text.
        return d.Length <= 10 ? (d.Length > 0 ? d : a.ToLowerInvariant()) : d[^10..];
    }
}
