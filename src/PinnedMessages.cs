using System.Security.Cryptography;
using System.Text;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>One message pinned from a conversation: enough to show it again and match it to the thread later.</summary>
internal sealed class PinnedMessage
{
    /// <summary>
    /// Id is compared exactly in Matches, while Text, FromMe and Time feed the loose test that
    /// applies when the ids differ.
    /// </summary>
    public string Key { get; set; } = "";
    /// <summary>The message's Guid where it has one, else a content hash.</summary>
    public string Id { get; set; } = "";
    public DateTime Time { get; set; }
    public bool FromMe { get; set; }
    /// <summary>
    /// Matches compares this against Describe(m), so it must hold Describe's one-line form, not the
    /// raw body.
    /// </summary>
    public string Text { get; set; } = "";
}

/// <summary>
/// The current set of pinned messages, kept in its own file.
/// </summary>
internal static class PinnedMessages
{
    const string File = "pinned-messages.json";

    public static List<PinnedMessage> Load() => AppData.Read<List<PinnedMessage>>(File);

    public static void Save(List<PinnedMessage> all) => AppData.Write(File, all);

    /// <summary>
    /// A message's identity within its conversation: Guid where the backup has
    /// one, otherwise a hash of its time, direction and text.
    /// </summary>
    public static string IdOf(ChatMessage m) => m.Guid
        ?? $"{m.Time:yyyyMMddHHmmss}:{(m.FromMe ? 1 : 0)}:{Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(m.Text))).Substring(0, 12)}";

    /// <summary>
    /// The same message seen again: ids are exact, and the loose test (same
    /// direction, same shown text, within three minutes) keeps a pin made on a
    /// record without a Guid working once the newer one has one.
    /// </summary>
    public static bool Matches(PinnedMessage p, ChatMessage m) =>
        p.Id == IdOf(m) || (p.FromMe == m.FromMe && p.Text == Describe(m) && Math.Abs((p.Time - m.Time).TotalMinutes) <= 3);

    /// <summary>
    /// What a pin shows in the pinned strip: the body on one line, or the
    /// attachment kind when there is no body to show.
    /// </summary>
    public static string Describe(ChatMessage m)
    {
        // Line breaks become spaces so the stored Text compares equal in Matches however the
        // body's line endings were written.
        if (m.Text.Length > 0) return m.Text.ReplaceLineEndings(" ");
        // Only the first attachment's kind is used, so a message with several attachments is
        // described by the first one.
        if (m.Attachments.Count > 0) return m.Attachments[0].Kind;
        // Describe never returns an empty string, and any two such messages in the same direction
        // within three minutes match loosely.
        return "Message";
    }
}
