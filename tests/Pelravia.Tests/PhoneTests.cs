/*
 * Drives MapLink and Pbap against an ObexServer from IPhoneStandIn that each test instance starts
 * on a free loopback port, with a JSON store file of its own. The constructor puts the server's
 * port and the store path into the PELRAVIA_IPHONE and PELRAVIA_IPHONE_STORE environment
 * variables. Dispose clears both variables and cancels the server. Tests set up the phone's state
 * with Change, then connect a MapLink and check what polls, sends and contact reads return.
 */
using IPhoneStandIn;
using Pelravia.Shared;

namespace Pelravia.Tests;

/// <summary>MapLink and Pbap against the iPhone stand-in, served here on a free loopback port.</summary>
public sealed class PhoneTests : IDisposable
{
    /// <summary>
    /// A new file name for each test instance, so stores from different tests never mix; the "N"
    /// format writes the Guid as 32 hex digits without hyphens.
    /// </summary>
    readonly string storePath = Path.Combine(TestSetup.Dir, "iphone-" + Guid.NewGuid().ToString("N") + ".json");
    readonly CancellationTokenSource stop = new();

    public PhoneTests()
    {
        Store.Load(storePath);
        // Port 0 lets the system pick a free port, and server.Port then reports the one actually
        // bound. The callback ignores whatever it is handed.
        var server = new ObexServer(0, storePath, _ => { });
        // Started without awaiting so the test can talk to it; the stop token ends it in Dispose.
        _ = server.RunAsync(stop.Token);
        Environment.SetEnvironmentVariable("PELRAVIA_IPHONE", "localhost:" + server.Port);
        Environment.SetEnvironmentVariable("PELRAVIA_IPHONE_STORE", storePath);
    }

    public void Dispose()
    {
        stop.Cancel();
        // Tests run one after another in a shared process, so a leftover address would point the
        // next test at a server that has already stopped.
        Environment.SetEnvironmentVariable("PELRAVIA_IPHONE", null);
        Environment.SetEnvironmentVariable("PELRAVIA_IPHONE_STORE", null);
    }

    /// <summary>
    /// Reloads the store file before each edit, so anything the server wrote there in between, such
    /// as outbox entries, is kept and not overwritten.
    /// </summary>
    void Change(Action<Store> edit)
    {
        var store = Store.Load(storePath);
        edit(store);
        store.Save(storePath);
    }

    [Fact]
    public async Task A_text_put_into_the_phone_arrives_as_new_after_the_first_poll()
    {
        Change(s => s.AddText("+15550101", "Maya Chen", "Lunch?"));
        await using var link = await MapLink.ConnectAsync(new InboxWatcher());
        // A text already in the store when the first poll runs comes back with IsNew false.
        Assert.False(Assert.Single(await link.PollAsync()).IsNew);

        // This text is added after the first poll, so the second poll returns only this one,
        // flagged new.
        Change(s => s.AddText("+15550102", "Dad", "Call me when you can"));
        var text = Assert.Single(await link.PollAsync());
        Assert.Equal(("+15550102", "Dad", "Call me when you can", true), (text.Address, text.Name, text.Text, text.IsNew));
    }

    [Fact]
    public async Task A_long_reply_lands_in_the_outbox_as_the_exact_bMessage_over_several_packets()
    {
        // 22 characters of words and CRLF plus 3000 'x' give 3022 characters, which the test name
        // expects to need several packets.
        var words = "Sure, see you there.\r\n" + new string('x', 3000);
        await using var link = await MapLink.ConnectAsync(new InboxWatcher());
        await link.SendAsync("+15550101", words);

        var sent = Assert.Single(Store.Load(storePath).Outbox);
        // Compares the stored raw message with BMessage.Build for the same address and text, so
        // any change in framing or splitting fails here.
        Assert.Equal(BMessage.Build("+15550101", words), sent.Raw);
        Assert.Equal("+15550101", sent.To);
    }

    [Fact]
    public async Task Contacts_come_back_as_names()
    {
        Change(s => s.Contacts.Add(new Contact { Name = "Maya Chen", Phones = ["+15550101"] }));
        await using var link = await MapLink.ConnectAsync(new InboxWatcher());   // its MAP session stays open meanwhile
        var book = await link.ReadContactsAsync();
        // Names is keyed by the HistoryData.Norm form of the number, so the lookup has to
        // normalise it the same way.
        Assert.Equal("Maya Chen", book.Names[HistoryData.Norm("+15550101")]);
    }

    [Fact]
    public async Task A_long_text_is_fetched_whole_over_several_packets()
    {
        // "word1" to "word600" joined by spaces: 45 + 540 + 3507 letters plus 599 spaces make 4691
        // characters.
        var essay = string.Join(" ", Enumerable.Range(1, 600).Select(i => "word" + i));
        Change(s => s.AddText("+15550101", "Maya Chen", essay));
        await using var link = await MapLink.ConnectAsync(new InboxWatcher());
        Assert.Equal(essay, Assert.Single(await link.PollAsync()).Text);
    }

    [Fact]
    public async Task A_phone_that_refuses_messages_says_where_to_allow_it()
    {
        Change(s => s.AllowMessages = false);
        // With AllowMessages off, ConnectAsync itself throws, before any poll is made.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => MapLink.ConnectAsync(new InboxWatcher()));
        Assert.StartsWith("the iPhone refused access to Messages.", e.Message);
    }

    [Fact]
    public async Task A_phone_that_shares_no_contacts_says_so()
    {
        Change(s => s.AllowContacts = false);
        // The MapLink is built without ConnectAsync, so the contacts read has to fail by itself
        // with the message Pbap.SyncOff.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => new MapLink(new InboxWatcher()).ReadContactsAsync());
        Assert.Equal(Pbap.SyncOff, e.Message);
    }
}
