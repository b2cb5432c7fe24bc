using System.Text;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>One row per message, with the date and time, for a spreadsheet. This is the data out of the backup, so Excel,
/// Numbers or anything else can sort and total it without having to read the iPhone database itself.</summary>
static class CsvExport
{
    /// <summary>
    /// Keep in the same order as the fields written for each row.
    /// </summary>
    static readonly string[] Columns = { "Date", "Time", "Conversation", "Direction", "From", "To", "Message",
        "Attachments", "Reactions", "Read", "Via" };

    /// <summary>
    /// Quotes by CSV rules: a value holding a quote, comma or line break is wrapped in quotes with
    /// inner quotes doubled, so say "hi" becomes "say ""hi""".
    /// </summary>
    static string Q(string? s)
    {
        s ??= "";
        if (s.Length > 0 && "=+-@".Contains(s[0])) s = "'" + s;       // a cell that opens in Excel can't become a formula
        return s.IndexOfAny(new[] { '"', ',', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>Every message in the range, across the chats offered. Returns the row
    /// count; attachments are only named, the files themselves are in the backup.</summary>
    public static int Write(IEnumerable<Conversation> conversations, DateTime from, DateTime to, string path)
    {
        var n = 0;
        using var w = new StreamWriter(path, false, new UTF8Encoding(true)) { NewLine = "\r\n" };     // UTF-8 with a mark, so Excel reads the accents as they are
        w.WriteLine(string.Join(",", Columns));
        // Both ends of the range are inclusive.
        foreach (var c in conversations)
            foreach (var m in c.Messages.Where(m => m.Time >= from && m.Time <= to))
            {
                // In a one-to-one chat the other person is the chat itself, so its title names
                // them.
                var who = c.IsGroup ? m.Sender ?? "" : c.Title;
                var files = string.Join("; ", m.Attachments.Select(a => $"{a.Kind}: {a.Name}"));
                var reactions = string.Join("; ", m.Reactions.Select(r => $"{r.Emoji} {r.Who}"));
                // One column only: the time it was read when known, else whether it was delivered.
                var read = m.ReadAt is { } ra ? ra.ToString("yyyy-MM-dd HH:mm") : m.Delivered || m.DeliveredAt != null ? "Delivered" : "";
                w.WriteLine(string.Join(",", Q(m.Time.ToString("yyyy-MM-dd")), Q(m.Time.ToString("HH:mm:ss")), Q(c.Title + (c.IsGroup ? " (group)" : "")),
                    m.FromMe ? "Sent" : "Received", Q(m.FromMe ? "Me" : who), Q(m.FromMe ? c.Title : "Me"), Q(m.Text),
                    Q(files), Q(reactions), Q(read), Q(m.Live ? "Pelravia (Bluetooth)" : m.Service ?? "")));
                // The header line is not counted.
                n++;
            }
        return n;
    }
}
