/*
 * Checks shared pieces that need no window: tapback texts, quiet hours across midnight, CSV
 * export, pin matching, link and one-time-code finding, and the cloud backup round trip. Msg and
 * Conv build messages and conversations whose key and reply address are the same string. Files are
 * written under TestSetup.Dir.
 */
using Pelravia.Shared;

namespace Pelravia.Tests;

public class CoreTests
{
    static ChatMessage Msg(DateTime t, bool mine, string text) => new() { Time = t, FromMe = mine, Text = text };

    static Conversation Conv(string key, string title, params ChatMessage[] messages)
    {
        var c = new Conversation { Key = key, Title = title, ReplyTo = key };
        foreach (var m in messages) c.Add(m);
        return c;
    }

    [Fact]
    public void Tapbacks_read_back_what_they_build_and_tell_removals_apart()
    {
        var target = Msg(DateTime.Now, false, "See you at noon");
        // Build and Parse must agree: the parsed reaction keeps the emoji, quotes the target's
        // text and is not a removal.
        var added = Tapbacks.Parse(Tapbacks.Build("👍", target))!;
        Assert.Equal(("👍", "See you at noon", false), (added.Emoji, added.Quote, added.Removed));
        Assert.True(Tapbacks.Parse(Tapbacks.BuildRemove("❤️", target))!.Removed);
        // A reaction to an image, with no quoted text, still parses.
        Assert.Equal("😮", Tapbacks.Parse("Reacted 😮 to an image")!.Emoji);
        // A longer sentence that only starts like a reaction is not taken as one.
        Assert.Null(Tapbacks.Parse("Reacted to the news with a long sentence to “that”"));
    }

    [Fact]
    public void Quiet_hours_across_midnight_count_the_night_they_started()
    {
        var q = new QuietHours { Enabled = true, Days = [DayOfWeek.Friday] };
        var friday = new DateTime(2026, 12, 4);
        // Friday at 23:00 falls in Friday's quiet night.
        Assert.True(q.IsActive(friday.AddHours(23)));
        Assert.True(q.IsActive(friday.AddDays(1).AddHours(6)));     // Saturday morning, Friday's night
        Assert.False(q.IsActive(friday.AddHours(6)));               // Friday morning is Thursday's night
        Assert.False(q.IsActive(friday.AddHours(12)));
        // The night that starts Friday at 23:00 ends Saturday at 07:00.
        Assert.Equal(friday.AddDays(1).AddHours(7), q.EndsAt(friday.AddHours(23)));
    }

    [Fact]
    public void Csv_keeps_the_span_and_defuses_formulas()
    {
        var day = new DateTime(2026, 3, 1, 9, 0, 0);
        var c = Conv("+15550101", "Maya Chen", Msg(day, false, "=SUM(A1)"), Msg(day.AddDays(10), true, "later, \"quoted\""));
        var path = Path.Combine(TestSetup.Dir, "span.csv");
        // The span runs from an hour before the first message to a day after it. The message ten
        // days later is left out, so the count is 1.
        Assert.Equal(1, CsvExport.Write([c], day.AddHours(-1), day.AddDays(1), path));
        var lines = File.ReadAllLines(path);
        // A header line plus one row.
        Assert.Equal(2, lines.Length);
        // The leading apostrophe stops a spreadsheet from running the text as a formula.
        Assert.Contains(",'=SUM(A1),", lines[1]);
        Assert.Equal(2, CsvExport.Write([c], DateTime.MinValue, DateTime.MaxValue, path));
        // Inner quotes are doubled and the field is quoted, followed by four empty fields.
        Assert.EndsWith("\"later, \"\"quoted\"\"\",,,,", File.ReadAllLines(path)[2]);
    }

    [Fact]
    public void A_pin_still_finds_its_message_once_the_backup_gives_it_a_guid()
    {
        var t = new DateTime(2026, 1, 8, 21, 58, 0);
        var live = Msg(t, false, "Lunch Thursday?");
        // The pin is taken from a live message that has no Guid.
        var pin = new PinnedMessage { Id = PinnedMessages.IdOf(live), Time = t, Text = PinnedMessages.Describe(live) };
        var fromBackup = new ChatMessage { Time = t.AddMinutes(1), FromMe = false, Text = "Lunch Thursday?", Guid = "G-1" };
        // The backup copy, one minute later and carrying a Guid, still matches. Ten minutes later,
        // or from the other side, it does not.
        Assert.True(PinnedMessages.Matches(pin, fromBackup));
        Assert.False(PinnedMessages.Matches(pin, Msg(t.AddMinutes(10), false, "Lunch Thursday?")));
        Assert.False(PinnedMessages.Matches(pin, Msg(t, true, "Lunch Thursday?")));
    }

    [Fact]
    public void Links_read_dates_and_times_as_meant_and_take_no_code_out_of_a_longer_number()
    {
        var sent = new DateTime(2026, 3, 2, 9, 0, 0);
        // "at 8" reads as 20:00 on the day the text was sent.
        Assert.Equal(sent.Date.AddHours(20), Linkify.Find("Dinner tonight at 8?", sent).Single().When);
        // A bare "1030" gives a date with no time.
        Assert.False(Linkify.Find("Lunch tomorrow at 1030", sent).Single().HasTime);   // not 10:00
        // A month with a year, and a plain count, give no link.
        Assert.Empty(Linkify.Find("See you in March 2025, maybe 10 people", sent));
        // A code split by a space comes back joined.
        Assert.Equal("123456", OneTimeCode.Find("Your verification code is 123 456"));
        // Digits inside a longer number, or split unevenly, are not taken as a code.
        Assert.Null(OneTimeCode.Find("Please confirm order 123456789"));
        Assert.Null(OneTimeCode.Find("Please confirm order 123 4567"));
    }

    [Fact]
    public void Cloud_backup_round_trips_and_refuses_a_wrong_password()
    {
        // The salt and key made from the password are saved before backing up, so Decrypt later
        // checks against them.
        var (salt, key) = CloudBackup.NewKey("correct horse");
        CloudBackup.SaveKey(salt, key);
        var h = new HistoryData();
        h.Conversations.Add(Conv("+15550102", "Jordan Lee", Msg(new DateTime(2026, 2, 2), true, "Running late")));
        var folder = Path.Combine(TestSetup.Dir, "cloud");
        // The count of 1 matches the single conversation holding one message.
        var (path, count) = CloudBackup.BackUp(CloudBackup.Collect(h), folder);
        Assert.Equal(1, count);
        var back = CloudBackup.Decrypt(path, "correct horse");
        Assert.Equal("Running late", back.Conversations.Single().Messages.Single().Text);
        Assert.Throws<CloudBackup.WrongPasswordException>(() => CloudBackup.Decrypt(path, "wrong"));
        // After Restore, RestoredHistory resolves the number back to its name.
        CloudBackup.Restore(back);
        Assert.Equal("Jordan Lee", CloudBackup.RestoredHistory()!.NameFor("+15550102"));
    }
}
