using Pelravia.Shared;

namespace Pelravia.Tests;

public class NewTextsTests
{
    static Conversation Chat(string replyTo, bool group = false) =>
        new() { Key = "1:" + replyTo, Title = "Maya Chen", ReplyTo = replyTo, IsGroup = group };

    static AutoReplySettings On() => new() { On = true, Until = DateTime.MaxValue };

    [Fact]
    public void Auto_reply_answers_a_person_once_while_on()
    {
        var settings = On();
        var maya = Chat("+1 555 123 4567");
        Assert.True(settings.ShouldReply(maya, "Are you free?"));
        settings.Replied.Add(maya.Key);
        Assert.False(settings.ShouldReply(maya, "Hello?"));
    }

    [Fact]
    public void Auto_reply_never_goes_to_groups_short_codes_or_verification_texts()
    {
        var settings = On();
        Assert.False(settings.ShouldReply(Chat("+15551234567", group: true), "Who's bringing the cake?"));
        Assert.False(settings.ShouldReply(Chat("72975"), "Reply STOP to end"));
        Assert.False(settings.ShouldReply(Chat("+15551234567"), "Your verification code is 123456"));
    }

    [Fact]
    public void Auto_reply_stops_when_its_time_is_up()
    {
        var settings = new AutoReplySettings { On = true, Until = DateTime.Now.AddMinutes(-1) };
        Assert.False(settings.ShouldReply(Chat("+15551234567"), "Are you free?"));
        Assert.Equal("off", settings.Describe());
    }
}
