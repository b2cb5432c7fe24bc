/*
 * Opens MainForm in demo mode and checks that the list and chat view fill and follow the
 * selection. Through reflection on private members, it also checks that saving state keeps pins
 * while history waits for a password. All yields every control nested under c, and PumpUntil runs
 * the message loop until a condition holds.
 */
using System.Reflection;
using Pelravia.Shared;

namespace Pelravia.Tests;

public class MainWindowTests
{
    /// <summary>
    /// Each child comes before its own descendants.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// DoEvents every 20 ms lets queued form work run. The condition is checked once more at the
    /// end, so a success at the deadline still counts.
    /// </summary>
    static bool PumpUntil(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < until)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return done();
    }

    [Fact]
    public void Demo_start_lists_the_conversations_and_shows_one()
    {
        using var form = new MainForm(demo: true);
        form.Show();
        var list = All(form).OfType<ListBox>().Single();
        var chat = All(form).OfType<ChatView>().Single();
        Assert.True(PumpUntil(() => list.Items.Count > 0 && chat.Messages.Count > 0));
        Assert.Equal(0, list.SelectedIndex);
        var first = chat.Messages.ToList();
        // Picking the fourth conversation must replace the messages shown.
        list.SelectedIndex = 3;
        Assert.True(PumpUntil(() => chat.Messages.Count > 0 && !chat.Messages.SequenceEqual(first)));
        // Closes any reply popups the demo left open, so they don't carry into other tests.
        ReplyPopup.CloseAll();
    }

    [Fact]
    public void Pinned_conversations_stay_pinned_while_the_backup_waits_for_its_password()
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        using var form = new MainForm(demo: true);
        var locked = new HistoryData { NeedsPassword = true, Problem = "Your iPhone backup is encrypted: enter its password to see your history." };
        locked.Conversations.Add(new Conversation { Key = "1:15550101", Title = "Maya Chen", ReplyTo = "+15550101" });   // from a live text
        // The history field becomes a locked backup holding only Maya's conversation, while the
        // pins also name a second key absent from it.
        typeof(MainForm).GetField("history", Private)!.SetValue(form, locked);
        var state = (AppState)typeof(MainForm).GetField("state", Private)!.GetValue(form)!;
        state.Pinned = ["1:15550101", "1:15550102"];
        typeof(MainForm).GetMethod("SaveState", Private)!.Invoke(form, null);
        // SaveState keeps both pins, including the one the locked history doesn't contain.
        Assert.Equal(["1:15550101", "1:15550102"], state.Pinned);
    }
}
