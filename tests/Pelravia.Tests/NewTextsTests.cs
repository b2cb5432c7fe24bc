using System.Reflection;
using Microsoft.Win32;
using Pelravia.Shared;

namespace Pelravia.Tests;

/// <summary>
/// Joins the collection defined below, which runs with parallelization off.
/// </summary>
[Collection(nameof(NewTextsTests))]
public class NewTextsTests
{
    static Conversation Chat(string replyTo, bool group = false) =>
        new() { Key = "1:" + replyTo, Title = "Maya Chen", ReplyTo = replyTo, IsGroup = group };

    /// <summary>
    /// Until at MaxValue, so the reply never times out in these tests.
    /// </summary>
    static AutoReplySettings On() => new() { On = true, Until = DateTime.MaxValue };

    [Fact]
    public void Auto_reply_answers_a_person_once_while_on()
    {
        var settings = On();
        var maya = Chat("+1 555 123 4567");
        Assert.True(settings.ShouldReply(maya, "Are you free?"));
        // Replied holds conversation keys; once a key is in it, that person gets no second reply.
        settings.Replied.Add(maya.Key);
        Assert.False(settings.ShouldReply(maya, "Hello?"));
    }

    [Fact]
    public void Auto_reply_never_goes_to_groups_short_codes_or_verification_texts()
    {
        var settings = On();
        Assert.False(settings.ShouldReply(Chat("+15551234567", group: true), "Who's bringing the cake?"));
        // A five-digit sender is a short code.
        Assert.False(settings.ShouldReply(Chat("72975"), "Reply STOP to end"));
        // A text holding a verification code gets no reply, even from a full number.
        Assert.False(settings.ShouldReply(Chat("+15551234567"), "Your verification code is 123456"));
    }

    [Fact]
    public void Auto_reply_stops_when_its_time_is_up()
    {
        // Until a minute past: On alone doesn't keep it replying, and Describe then reads "off".
        var settings = new AutoReplySettings { On = true, Until = DateTime.Now.AddMinutes(-1) };
        Assert.False(settings.ShouldReply(Chat("+15551234567"), "Are you free?"));
        Assert.Equal("off", settings.Describe());
    }

    [Fact]
    public void A_new_text_pops_up_with_a_reply_that_goes_through_the_link_and_mute_keeps_it_away()
    {
        File.Delete(Path.Combine(AppData.Dir, "trial.dat"));   // a trial that can send (LicenseTests leave others)
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Pelravia")) key.DeleteValue("TrialStart", false);
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        using var form = new MainForm(demo: true);
        // The form's link is swapped for a DemoLink before any text arrives.
        typeof(MainForm).GetField("link", Private)!.SetValue(form, new DemoLink());
        // ApplyIncoming is private, so each text goes in through reflection as a one-item list.
        void Arrive(string text) => typeof(MainForm).GetMethod("ApplyIncoming", Private)!.Invoke(form,
            [new List<IncomingText> { new("+15550101", "Maya Chen", DateTime.Now, text, true) }]);

        Arrive("Lunch Thursday?");
        var popup = Application.OpenForms.OfType<ReplyPopup>().Single();
        var controls = popup.Controls.Cast<Control>().ToList();
        controls.OfType<TextBox>().Single().Text = "Yes, 12:30";
        var ui = new UiQueue();
        SynchronizationContext.SetSynchronizationContext(ui);   // the send's awaits come back to this thread, as on the UI thread
        controls.OfType<IconButton>().Last().PerformClick();   // the send arrow
        // Up to 100 rounds of 20 ms, about two seconds, pumping both the form loop and the posted
        // continuations.
        for (var i = 0; i < 100 && !popup.IsDisposed; i++) { Application.DoEvents(); ui.Run(); Thread.Sleep(20); }
        Assert.True(popup.IsDisposed);   // sent: the link took it, and it's kept as sent to that number
        Assert.Contains(LiveStore.Load(), e => e.FromMe && e.Address == "+15550101" && e.Text == "Yes, 12:30");

        ((AppState)typeof(MainForm).GetField("state", Private)!.GetValue(form)).Muted["1:" + HistoryData.Norm("+15550101")] = DateTime.MaxValue;
        Arrive("Still on?");
        // A muted conversation opens no popup.
        Assert.Empty(Application.OpenForms.OfType<ReplyPopup>());
    }
}

/// <summary>NewTextsTests reset the trial, so they run by themselves.</summary>
[CollectionDefinition(nameof(NewTextsTests), DisableParallelization = true)]
public class NewTextsAlone;

/// <summary>Runs what awaits post back on the test's own thread: Mono's WinForms context sends it to the
/// thread that made its first control, which in a test run is another test's.</summary>
sealed class UiQueue : SynchronizationContext
{
    /// <summary>
    /// Concurrent, since Post may be called from other threads while Run drains on this one.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> posted = new();
    public override void Post(SendOrPostCallback d, object? state) => posted.Enqueue((d, state));
    public void Run() { while (posted.TryDequeue(out var p)) p.Item1(p.Item2); }
}
