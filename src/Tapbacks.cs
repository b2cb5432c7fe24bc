using System.Text.RegularExpressions;
using Pelravia.Shared;

namespace Pelravia;

// The six tapbacks. iMessage sends each as a message whose text is an English summary;
// this turns that summary back into a reaction and re-synthesises the text when building one,
// so a platform it hasn't been added to never has to know they exist.
internal static class Tapbacks
{
    // Each tapback's emoji, its past-tense verb and the noun used when it is removed.
    public static readonly (string Emoji, string Past, string Removed)[] Kinds =
    [
        ("❤️", "Loved", "a heart"),
        ("👍", "Liked", "a like"),
        ("👎", "Disliked", "a dislike"),
        ("😂", "Laughed at", "a laugh"),
        ("‼️", "Emphasized", "an exclamation"),
        ("❓", "Questioned", "a question mark"),
    ];
    private static readonly Regex Add = new("^(Loved|Liked|Disliked|Laughed at|Emphasized|Questioned) (?:“(.*)”|(an image|a video|an attachment|a message))$", RegexOptions.Singleline);
    private static readonly Regex Remove = new("^Removed (a heart|a like|a dislike|a laugh|an exclamation|a question mark) from (?:“(.*)”|(an image|a video|an attachment|a message))$", RegexOptions.Singleline);

    // And an emoji from anyone who's not in iMessage, who has no tapback at all.
    private static readonly Regex Emoji = new("^Reacted (.+?) to (?:“(.*)”|(an image|a video|an attachment|a message))$", RegexOptions.Singleline);

    private const int MaxQuote = 100;

    public static string Quoted(ChatMessage m)
    {
        if (m.Text.Length == 0)
        {
            var a = m.Attachments.FirstOrDefault();
            return a == null ? "a message" : a.IsImage ? "an image" : a.IsVideo ? "a video" : "an attachment";
        }
        var t = m.Text.ReplaceLineEndings(" ");
        return "“" + (t.Length > MaxQuote ? t[..MaxQuote] + "…" : t) + "”";
    }

    public static string Build(string emoji, ChatMessage target)
        => $"{Kinds.First(k => k.Emoji == emoji).Past} {Quoted(target)}";

    public static string BuildRemove(string emoji, ChatMessage target)
        => $"Removed {Kinds.First(k => k.Emoji == emoji).Removed} from {Quoted(target)}";

    // null for anything that isn't a tapback. Removed says which of the two it is.
    public sealed record Parsed(string Emoji, string? Quote, bool Removed);

    public static Parsed? Parse(string text)
    {
        text = text.Trim();
        var m = Add.Match(text);
        if (m.Success) return new(Kinds.First(k => k.Past == m.Groups[1].Value).Emoji, m.Groups[2].Success ? m.Groups[2].Value : null, false);
        m = Remove.Match(text);
        if (m.Success) return new(Kinds.First(k => k.Removed == m.Groups[1].Value).Emoji, m.Groups[2].Success ? m.Groups[2].Value : null, true);
        m = Emoji.Match(text);
        // An emoji with an emoji ZWJ sequence is a few code points; a sentence isn't an emoji.
        return m.Success && m.Groups[1].Value.Length <= 8 ? new(m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null, false) : null;
    }

    // The message it quotes is the latest, up to a minute after it, that the quote
    // belongs to. Outgoing messages are looked at first, then any message.
    public static ChatMessage? Target(Conversation c, Parsed p, DateTime before)
    {
        var near = c.Messages.Where(m => m.Time <= before.AddMinutes(1)).Reverse();
        if (p.Quote == null)
            // No quoted text: the latest message that is only attachments.
            return near.FirstOrDefault(m => m.Attachments.Count > 0 && m.Text.Length == 0);
        var q = p.Quote.EndsWith('…') ? p.Quote[..^1] : p.Quote;
        // A message that is itself a tapback is never the one quoted.
        return near.FirstOrDefault(m => m.FromMe && m.Text.Length > 0 && m.Text.ReplaceLineEndings(" ").StartsWith(q, StringComparison.Ordinal) && Parse(m.Text) == null)
            ?? near.FirstOrDefault(m => m.Text.Length > 0 && m.Text.ReplaceLineEndings(" ").StartsWith(q, StringComparison.Ordinal) && Parse(m.Text) == null);
    }

    // Iff it really is one, apply it to whichever message it quotes. The same person
    // reacting again by either route says only the latest thing about themselves, so take
    // away whatever of theirs is already there before anything else is added.
    public static bool Apply(Conversation c, string text, string who, DateTime time)
    {
        if (Parse(text) is not { } p || Target(c, p, time) is not { } m) return false;
        m.Reactions.RemoveAll(x => x.Who == who);
        if (!p.Removed) m.Reactions.Add(new(p.Emoji, who));
        return true;
    }
}
