using Pelravia.Shared;

namespace Pelravia;

/// <summary>A text deleted in Pelravia: enough to know it again in the next history load.</summary>
internal sealed class HiddenText
{
    public string Key { get; set; } = "";
    /// <summary>The message's Guid where it has one, else a content hash (PinnedMessages.IdOf).</summary>
    public string Id { get; set; } = "";
    public DateTime Time { get; set; }
    public bool FromMe { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>
/// Texts deleted in Pelravia. The iPhone keeps them, so every new backup brings them back:
/// they're kept in hidden.json and taken out of each history as it loads.
/// </summary>
internal static class HiddenTexts
{
    private const string File = "hidden.json";

    public static void Hide(Conversation c, ChatMessage m)
    {
        var all = AppData.Read<List<HiddenText>>(File);
        all.Add(new HiddenText { Key = c.Key, Id = PinnedMessages.IdOf(m), Time = m.Time, FromMe = m.FromMe, Text = m.Text });
        AppData.Write(File, all);
    }

    /// <summary>Takes the hidden texts out of a freshly loaded history.</summary>
    public static void Apply(HistoryData history)
    {
        var all = AppData.Read<List<HiddenText>>(File);
        if (all.Count == 0) return;
        foreach (var c in history.Conversations)
        {
            var here = all.Where(h => h.Key == c.Key).ToList();
            if (here.Count > 0) c.Messages.RemoveAll(m => here.Any(h => Matches(h, m)));
        }
    }

    /// <summary>Whether a text the phone still lists was deleted here.</summary>
    public static bool Holds(string key, ChatMessage m) =>
        AppData.Read<List<HiddenText>>(File).Any(h => h.Key == key && Matches(h, m));

    /// <summary>
    /// The same text seen again: by id, or, as a text that came in live has no Guid until
    /// a backup brings it, by direction, words and a time within three minutes.
    /// </summary>
    private static bool Matches(HiddenText h, ChatMessage m) =>
        h.Id == PinnedMessages.IdOf(m) || (h.Text.Length > 0 && h.FromMe == m.FromMe && h.Text == m.Text && Math.Abs((h.Time - m.Time).TotalMinutes) <= 3);
}
