namespace Pelravia.Tests;

public class MainWindowTests
{
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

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
        list.SelectedIndex = 3;
        Assert.True(PumpUntil(() => chat.Messages.Count > 0 && !chat.Messages.SequenceEqual(first)));
        ReplyPopup.CloseAll();
    }
}
