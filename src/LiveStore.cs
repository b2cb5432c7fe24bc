using System.Text.RegularExpressions;

namespace Pelravia;

/// <summary>One message as it arrived, kept for checking against what the backup later holds.</summary>
sealed class LiveEntry
{
    public string Key { get; set; } = "";
    public string Address { get; set; }
    public string Title { get; set; } = "";
    public DateTime Time { get; set; }
    public bool FromMe { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>
/// The arrivals the program logs as they happen, kept in live.json.
/// </summary>
static class LiveStore
{
    private const string File = "live.json";

    public static List<LiveEntry> Load() => AppData.Read<List<LiveEntry>>(File);
    public static void Save(List<LiveEntry> all) => AppData.Write(File, all);

    public static void Append(LiveEntry e)
    {
        var all = Load();
        all.Add(e);
        Save(all);
    }

    /// <summary>Same way round and same words within a few minutes.</summary>
    public static bool SameText(Shared.ChatMessage m, bool fromMe, string text, DateTime time) =>
        m.FromMe == fromMe && Math.Abs((m.Time - time).TotalMinutes) < 5
        && Plain(m.Text) == Plain(text);

    static string Plain(string s) => Regex.Replace(s, @"\s+", " ").Trim();
}
