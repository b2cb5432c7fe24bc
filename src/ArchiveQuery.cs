using Pelravia.Shared;

namespace Pelravia;

/// <summary>
/// The search behind Search all messages: every text in every conversation, back to the
/// oldest backup, that holds all of the words typed (in any case, in any order).
/// </summary>
internal static class ArchiveQuery
{
    /// <summary>One matching text and the conversation it's in.</summary>
    public sealed record Hit(Conversation Conv, ChatMessage Msg);

    /// <summary>The matches, newest first. From and to (both included) narrow it to a time;
    /// onlyPinned keeps the texts you've pinned.</summary>
    public static List<Hit> Run(List<Conversation> conversations, string term, DateTime? from, DateTime? to, bool onlyPinned)
    {
        var words = term.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return [];
        var pins = onlyPinned ? PinnedMessages.Load() : null;
        var hits = new List<Hit>();
        foreach (var c in conversations)
            foreach (var m in c.Messages)
            {
                if (from is { } f && m.Time < f || to is { } t && m.Time > t) continue;
                if (!words.All(w => m.Text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                if (pins != null && !pins.Any(p => p.Key == c.Key && PinnedMessages.Matches(p, m))) continue;
                hits.Add(new Hit(c, m));
            }
        return [.. hits.OrderByDescending(h => h.Msg.Time)];
    }
}
