/*
 * Builds two small conversations and runs ArchiveQuery.Run over them to check word search, date
 * bounds and the pinned-only switch. It then drives ArchiveSearchWindow to check that opening a
 * match hands back its conversation and message. Each test fills the same two fields through Add.
 * xUnit makes a fresh class instance for every test, so each one starts from empty conversations.
 */
using Pelravia.Shared;

namespace Pelravia.Tests;

public class ArchiveTests
{
    readonly Conversation maya = new() { Key = "1:5551234567", Title = "Maya Chen", ReplyTo = "+15551234567" };
    readonly Conversation family = new() { Key = "g:family", Title = "Family", IsGroup = true };

    /// <summary>
    /// Parses the time from text so a test reads like a transcript. Every message is incoming, and
    /// the message is returned so hits can be compared by reference.
    /// </summary>
    ChatMessage Add(Conversation c, string when, string text)
    {
        var m = new ChatMessage { Time = DateTime.Parse(when), FromMe = false, Text = text };
        c.Add(m);
        return m;
    }

    [Fact]
    public void Search_finds_every_word_in_any_case_across_conversations_newest_first()
    {
        var luigi = Add(maya, "2021-03-04 19:15", "Dinner at Luigi's on Friday?");
        var christmas = Add(family, "2022-12-24 10:00", "Christmas DINNER is at 5");
        var tonight = Add(maya, "2024-11-20 12:30", "Are we still on for dinner tonight?");
        Add(maya, "2024-11-20 12:31", "See you then");
        List<Conversation> all = [maya, family];

        // Three messages hold "dinner" in different cases across both conversations, and "See you
        // then" has none. Hits come newest first, so the family message lands at index 1.
        var hits = ArchiveQuery.Run(all, "dinner", null, null, false);
        Assert.Equal([tonight, christmas, luigi], hits.Select(h => h.Msg));
        Assert.Same(family, hits[1].Conv);
        // Every word must appear, and only the Luigi message has "friday" as well as "dinner".
        Assert.Equal([luigi], ArchiveQuery.Run(all, "friday DINNER", null, null, false).Select(h => h.Msg));
        Assert.Empty(ArchiveQuery.Run(all, "tiramisu", null, null, false));
    }

    [Fact]
    public void Search_keeps_to_the_dates_given()
    {
        Add(maya, "2021-03-04 19:15", "Dinner at Luigi's on Friday?");
        var christmas = Add(family, "2022-12-24 10:00", "Christmas dinner is at 5");
        Add(maya, "2024-11-20 12:30", "Are we still on for dinner tonight?");
        // Bounds covering 2022 keep only the Christmas message, since the 2021 and 2024 ones fall
        // outside.
        var hits = ArchiveQuery.Run([maya, family], "dinner", new DateTime(2022, 1, 1), new DateTime(2022, 12, 31), false);
        Assert.Equal([christmas], hits.Select(h => h.Msg));
    }

    [Fact]
    public void Search_can_keep_to_pinned_texts()
    {
        var luigi = Add(maya, "2021-03-04 19:15", "Dinner at Luigi's on Friday?");
        Add(maya, "2024-11-20 12:30", "Are we still on for dinner tonight?");
        // The pin is saved through PinnedMessages, not on the conversation. It is cleared right
        // after the query and before any assertion, so a failing assertion cannot leave it behind
        // for other tests.
        PinnedMessages.Save([new PinnedMessage { Key = maya.Key, Id = PinnedMessages.IdOf(luigi), Time = luigi.Time, Text = luigi.Text }]);
        var hits = ArchiveQuery.Run([maya, family], "dinner", null, null, true);
        PinnedMessages.Save([]);
        Assert.Equal([luigi], hits.Select(h => h.Msg));
    }

    [Fact]
    public void Opening_a_match_in_the_window_opens_that_message_in_its_conversation()
    {
        Add(maya, "2024-11-20 12:30", "Are we still on for dinner tonight?");
        // This match is added after a newer message, so finding it does not depend on insertion
        // order.
        var luigi = Add(maya, "2021-03-04 19:15", "Dinner at Luigi's on Friday?");
        (Conversation, ChatMessage)? opened = null;
        using var window = new ArchiveSearchWindow(() => [maya, family], (c, m) => opened = (c, m));
        window.Show();
        window.SearchFor("luigi");
        Assert.Equal(1, window.MatchCount);
        // Clicking Open calls the callback given to the window with the matched conversation and
        // message.
        window.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
        Assert.Equal((maya, luigi), opened);
    }
}
