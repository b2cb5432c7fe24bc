/*
 * Covers the reader side: hidden texts that stay hidden across history reloads and live polls,
 * encrypted attachments decrypted to temporary copies, and the link ChatView keeps between
 * messages and points on screen. Load builds a one-conversation HistoryData from scratch on every
 * call. Msg creates messages at minute offsets from T, so two Loads with the same arguments give
 * equal but separate objects. Hiding tests start from an empty hidden.json, and the first test
 * reaches MainForm's private members through reflection.
 */
using System.Reflection;
using System.Security.Cryptography;
using Pelravia;
using Pelravia.Shared;

namespace Pelravia.Tests;

public class ReaderTests
{
    /// <summary>
    /// Fixed base time, so every message time is repeatable.
    /// </summary>
    private static readonly DateTime T = new(2025, 3, 3, 9, 0, 0);

    /// <summary>A history as a backup load makes it: new objects every time.</summary>
    private static HistoryData Load(params ChatMessage[] messages)
    {
        var h = new HistoryData();
        var c = new Conversation { Key = "1:5551234567", Title = "Maya", ReplyTo = "+15551234567" };
        c.Messages.AddRange(messages);
        h.Conversations.Add(c);
        return h;
    }

    private static ChatMessage Msg(int minute, string text, bool mine = false, string? guid = null) =>
        new() { Time = T.AddMinutes(minute), FromMe = mine, Text = text, Guid = guid };

    [Fact]
    public void HiddenTextStaysHiddenAfterTheHistoryReloads()
    {
        // Empties the hidden list, so texts hidden by earlier tests can't affect this one.
        AppData.Write("hidden.json", new List<HiddenText>());
        var first = Load(Msg(0, "hi", guid: "A"), Msg(1, "secret", guid: "B"), Msg(2, "bye", guid: "C"));
        // Hides the middle message of the first load by passing the object itself.
        HiddenTexts.Hide(first.Conversations[0], first.Conversations[0].Messages[1]);

        var again = Load(Msg(0, "hi", guid: "A"), Msg(1, "secret", guid: "B"), Msg(2, "bye", guid: "C"));
        // Apply must find the hidden text among the new objects of a second load, where only the
        // Guids A, B and C and the content match.
        HiddenTexts.Apply(again);

        Assert.Equal(["hi", "bye"], again.Conversations[0].Messages.Select(m => m.Text));

        // The phone still lists it: the first poll after a start must not bring it back as a live text.
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        using var form = new MainForm(demo: true);
        typeof(MainForm).GetField("history", Private)!.SetValue(form, again);
        // Replaces the form's private history with the reloaded one and then calls the private
        // ApplyIncoming as if a poll had returned the hidden words. The incoming text is stamped
        // at minute 2, while the hidden one was at minute 1.
        typeof(MainForm).GetMethod("ApplyIncoming", Private)!.Invoke(form,
            [new List<IncomingText> { new("+15551234567", "Maya", T.AddMinutes(2), "secret", false) }]);
        Assert.Equal(["hi", "bye"], again.Conversations[0].Messages.Select(m => m.Text));
        // Besides the history, the live store must not have recorded the text either.
        Assert.DoesNotContain(LiveStore.Load(), e => e.Text == "secret");
    }

    [Fact]
    public void LiveTextHiddenBeforeItHadAGuidStaysHiddenWhenTheBackupBringsIt()
    {
        AppData.Write("hidden.json", new List<HiddenText>());
        // Msg gives a live text no Guid, so the hide record has only the other fields to go by.
        var live = Load(Msg(5, "on my way"));
        HiddenTexts.Hide(live.Conversations[0], live.Conversations[0].Messages[0]);

        // The backup's copy has a Guid and its own time stamp; my identical words stay.
        var backup = Load(Msg(6, "on my way", guid: "X"), Msg(7, "on my way", mine: true, guid: "Y"));
        // X is a minute later than the hidden live text and is still removed, so matching allows
        // that gap.
        HiddenTexts.Apply(backup);

        Assert.Equal("Y", Assert.Single(backup.Conversations[0].Messages).Guid);
    }

    [Fact]
    public void EncryptedAttachmentIsDecryptedToATemporaryCopy()
    {
        var plain = new byte[1000];
        new Random(4).NextBytes(plain);
        var key = new byte[32];
        // Fixed seeds give the same 1000 bytes and the same 32-byte key (AES-256) on every run.
        new Random(5).NextBytes(key);
        var file = Path.Combine(Path.GetTempPath(), "reader-test-" + Guid.NewGuid().ToString("N"));
        using (var aes = Aes.Create())
        {
            aes.Key = key;
            // Zero IV with the Aes defaults of CBC and PKCS7, so the 1000 bytes are written as
            // 1008 (63 blocks of 16).
            aes.IV = new byte[16];
            File.WriteAllBytes(file, aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
        }
        try
        {
            // Plain receives the key and the unpadded length of 1000 and returns the path of a
            // decrypted copy.
            var copy = AttachmentFiles.Plain(new Attachment(file, "image/jpeg", "IMG_1.JPG", key, plain.Length));

            Assert.Equal(plain, File.ReadAllBytes(copy));
            // Cleanup removes the temporary copies, as the next check shows.
            AttachmentFiles.Cleanup();
            Assert.False(File.Exists(copy));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ReaderFindsTheMessagesItShows()
    {
        // 40 messages, one minute apart, with odd indexes mine, so the newest (index 39) is on my
        // side.
        var list = Enumerable.Range(0, 40).Select(i => Msg(i, "Text number " + i, mine: i % 2 == 1)).ToList();
        using var chat = new ChatView(new ThumbCache()) { Size = new Size(600, 400) };

        chat.SetMessages(list, false);

        Assert.True(chat.Shows(list[0]));
        // A new message with the same time and text is not "shown": Shows goes by the object, not
        // its content.
        Assert.False(chat.Shows(Msg(0, "Text number 0")));
        Assert.Same(list[^1], chat.MessageAt(new Point(560, 380)));    // opens at the newest, mine on the right
        // Highlight scrolls the oldest message back into view, as the next line checks near the
        // top left.
        chat.Highlight(list[0]);
        Assert.Same(list[0], chat.MessageAt(new Point(40, 50)));       // brought into view, theirs on the left
    }
}
