using Pelravia.Shared;

namespace Pelravia;

/// <summary>The steps the --test-* flags take once the window is up (StartupAsync): the entries of Testing,
/// and the few that only their flag needs.</summary>
internal sealed partial class MainForm
{
    private string TestTitle => current?.Title ?? "";
    private void TestContactStep() => Testing("contact", TestTitle);
    private void TestMicStep() => Testing("mic", TestTitle);
    private void TestTemplateMicStep() => Testing("editor", TestTitle);
    private void TestSpellStep() => Testing("spell", TestTitle);
    private void TestLicenseWindowStep() => Testing("license", TestTitle);
    private void TestCsvWindowStep() => Testing("export", TestTitle);
    private void TestExitStep() => Testing("exit", TestTitle);
    private void TestCloudWindowStep() => Testing("backup", TestTitle);
    private void TestBtCheckStep() => Testing("bluetooth", TestTitle);
    private void TestTemplateWindowStep() => Testing("templates", TestTitle);
    private void TestScheduleDialogStep() => Testing("schedule", TestTitle);
    private void TestQuietDialogStep() => Testing("quiet", TestTitle);
    private void TestScheduleWindowStep() => ShowScheduled();

    /// <summary>A text from the person arrives as new: the auto-reply answers it once, and a second one gets nothing.</summary>
    private async void TestAutoReplyStep(AutoReplySettings settings, Conversation person)
    {
        await AutoReplyAsync(person, "Are you free?");
        await AutoReplyAsync(person, "Hello?");
        Program.Log($"auto-reply test: replied to {settings.Replied.Count} conversation(s); would answer again={settings.ShouldReply(person, "Hello?")}");
    }

    /// <summary>A send once the trial has ended: refused, and the trial-ended window says why.</summary>
    private async void TestSendExpiredStep()
    {
        compose.Text = "Checking that an ended trial can't send";
        await SendAsync();
        Program.Log($"send-expired test: can send={licensing.Status.CanSend}, box kept='{compose.Text}'");
    }

    /// <summary>Reacts to their message the way the message menu does.</summary>
    private async void TestReactStep(Conversation c, ChatMessage theirs)
    {
        await ReactAsync(c, theirs, "❤️");
        Program.Log("react test: my reactions now: " + string.Join(",", theirs.Reactions.Select(r => r.Emoji + " " + r.Who)));
    }

    /// <summary>Opens the queue with its first text chosen and presses Edit.</summary>
    private void TestEditScheduledStep()
    {
        using var w = new ScheduledWindow(s => SendScheduledAsync(s), () => { if (current != null) UpdateHeader(current); });
        w.Shown += (_, _) =>
        {
            var list = w.Controls.OfType<ListView>().First();
            if (list.Items.Count == 0) return;
            list.Items[0].Selected = true;
            var all = w.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c));
            all.OfType<Button>().First(b => b.Text == "Edit…").PerformClick();
        };
        w.ShowDialog(this);
    }
}
