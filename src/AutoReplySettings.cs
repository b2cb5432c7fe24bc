using System.Text.Json.Serialization;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>
/// Auto-reply while you're away, kept in state.json: everyone who texts gets the message once
/// while it's on. Never to group chats, short codes or verification texts: a reply to a bank's
/// code or to a shop's number answers no one, and can cost money.
/// </summary>
internal sealed class AutoReplySettings
{
    public bool On { get; set; }

    /// <summary>When it turns itself off; DateTime.MaxValue means until you turn it off.</summary>
    public DateTime Until { get; set; } = DateTime.MaxValue;

    /// <summary>What goes out; {name} stands in for the person's first name.</summary>
    public string Message { get; set; } = "I'm away from my phone right now. I'll get back to you soon.";

    /// <summary>The conversations already answered since it was turned on.</summary>
    public HashSet<string> Replied { get; set; } = [];

    [JsonIgnore]
    public bool Active => On && DateTime.Now < Until;

    public bool ShouldReply(Conversation c, string text) =>
        Active && !c.IsGroup && c.ReplyTo is { } to && !IsShortCode(to)
        && OneTimeCode.Find(text) is null && !Replied.Contains(c.Key);

    /// <summary>A sender that isn't a person: a short code (a few digits) or a name like "AMAZON".</summary>
    private static bool IsShortCode(string address) =>
        !address.Contains('@') && address.Count(char.IsDigit) <= 6;

    public string Describe()
    {
        if (!Active) return "off";
        var until = Until == DateTime.MaxValue ? "until you turn it off"
            : "until " + Until.ToString(Until.Date == DateTime.Today ? "h:mm tt" : "ddd h:mm tt");
        return $"on {until}: “{Templates.Short(Message)}”";
    }
}
