/*
 * Tests settings-side features in one process: the start-with-Windows Run entry, spell checking
 * and its context menu, the setup wizard when its backup lookup answers late, and BluetoothCheck's
 * result lines. Several tests call private members of forms through reflection and pump the
 * message loop by hand. The BluetoothCheck tests go through CheckWithIphoneAt, which sets
 * PELRAVIA_IPHONE for a single run and then restores it. The address decides how far the check
 * gets: no address, a loopback port nobody listens on, or a live ObexServer that refuses Messages.
 * In each of these cases the list of lines ends at the first problem.
 */
using System.Net;
using System.Reflection;
using IPhoneStandIn;
using System.Net.Sockets;
using Microsoft.Win32;
using Pelravia.Shared;

namespace Pelravia.Tests;

public class SettingsTests
{
    [Fact]
    public void Start_with_Windows_writes_the_hidden_run_entry_and_removes_it()
    {
        // Fails at once unless the Personal folder lies inside the temp folder. The added "/" lets
        // the match hold even when Personal is the temp folder itself without its trailing
        // separator.
        Assert.StartsWith(Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/");
        // Reads the current user's Run value named Pelravia, or null when the key or the value is
        // missing.
        string? Entry()
        {
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return run?.GetValue("Pelravia") as string;
        }

        Startup.Enabled = true;
        Assert.True(Startup.Enabled);
        // The path is quoted so that spaces in it keep it as one argument, and --hidden follows
        // it.
        Assert.Equal("\"" + Application.ExecutablePath + "\" --hidden", Entry());
        Startup.Enabled = false;
        Assert.False(Startup.Enabled);
        // Turning the setting off deletes the value instead of leaving an empty one.
        Assert.Null(Entry());
    }

    [Fact]
    public void Spelling_squiggles_both_misses_and_right_click_suggests_the_word_meant()
    {
        using var form = new Form { ClientSize = new Size(400, 120) };
        var box = new TextBox { Multiline = true, Dock = DockStyle.Fill, Text = "I wrote a tset with two misteaks in it" };
        form.Controls.Add(box);
        // Shown so the box has a window, which GetPositionFromCharIndex and the screen points
        // below depend on.
        form.Show();
        Assert.True(Spelling.Attach(box));
        // "tset" and "misteaks" are the two misses.
        Assert.Equal(2, Spelling.ErrorCount(box));

        Assert.Null(box.ContextMenu);     // Mono's TextBox has a menu of its own, which a right-click would show instead
        // Puts the mouse on the second letter of "tset". The menu opens at Point.Empty, so its
        // suggestions have to come from where the cursor is.
        Cursor.Position = box.PointToScreen(box.GetPositionFromCharIndex(box.Text.IndexOf("tset") + 1));
        box.ContextMenuStrip!.Show(box, Point.Empty);
        Assert.Equal("test", box.ContextMenuStrip.Items[0].Text);
        box.ContextMenuStrip.Close();

        box.Text = "I wrote a tset with two mis";     // right-clicked again before the re-check's delay is up
        // Index 25 is the "i" of the unfinished "mis". The new text has not been checked yet, and
        // the menu must still offer Undo.
        Cursor.Position = box.PointToScreen(box.GetPositionFromCharIndex(25));
        box.ContextMenuStrip.Show(box, Point.Empty);
        Assert.Contains("Undo", box.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
        box.ContextMenuStrip.Close();
    }

    /// <summary>A phone that is all set up, but whose backup lookup only answers when told to.</summary>
    sealed class SlowBackupProbe : ISetupProbe
    {
        /// <summary>
        /// Completed by the test itself, which decides when the backup lookup answers.
        /// </summary>
        public readonly TaskCompletionSource<HistoryLoader.BackupStatus> Backup = new();
        /// <summary>
        /// All other checks answer at once as passed, and discovery and pairing do nothing.
        /// </summary>
        public Task<CheckResult> BluetoothAsync() => Task.FromResult(new CheckResult(CheckState.Ok, "On"));
        public Task<(CheckResult Check, string? Phone)> PairedAsync() => Task.FromResult((new CheckResult(CheckState.Ok, "Paired"), (string?)"iPhone"));
        public Task<CheckResult> MessagesAsync() => Task.FromResult(new CheckResult(CheckState.Ok, "Allowed"));
        public Task<HistoryLoader.BackupStatus> BackupAsync() => Backup.Task;
        public bool AppleDevicesInstalled => true;
        public Task OpenAppleDevicesAsync() => Task.CompletedTask;
        public void StartDiscovery(Action<PhoneCandidate> found) { }
        public void StopDiscovery() { }
        public Task<string?> PairAsync(PhoneCandidate phone, Func<string, Task<bool>> confirmPin) => Task.FromResult<string?>(null);
    }

    [Fact]
    public void Setup_wizard_left_while_the_backup_lookup_runs_keeps_the_page_it_went_to()
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        var probe = new SlowBackupProbe();
        using var wizard = new SetupWizard(probe);
        wizard.Show();
        // ShowStep is private, so it is invoked through reflection with a step number.
        void ShowStep(int step) => typeof(SetupWizard).GetMethod("ShowStep", Private)!.Invoke(wizard, [step]);
        ShowStep(4);      // Message history: its lookup starts
        ShowStep(3);      // Back, before it answers
        // Answers only after the wizard has gone back to step 3, so the late result must not
        // redraw that page.
        probe.Backup.SetResult(new HistoryLoader.BackupStatus(null, null, false, false));
        // Pumps the message loop for about 200 ms (20 × 10 ms), so the lookup's continuation gets
        // a chance to run on the UI thread.
        for (var i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
        var body = (Label)typeof(SetupWizard).GetField("body", Private)!.GetValue(wizard)!;
        var actions = (FlowLayoutPanel)typeof(SetupWizard).GetField("actions", Private)!.GetValue(wizard)!;
        // Still shows step 3's text, and no action buttons were added.
        Assert.StartsWith("The iPhone only shares texts with a PC you allow.", body.Text);
        Assert.Empty(actions.Controls);
    }

    /// <summary>The check against the iPhone stand-in at an address; null: no iPhone paired.</summary>
    static async Task<List<CheckLine>> CheckWithIphoneAt(string? address)
    {
        // Saved and restored in finally, so the earlier value comes back even if the check throws.
        var before = Environment.GetEnvironmentVariable("PELRAVIA_IPHONE");
        Environment.SetEnvironmentVariable("PELRAVIA_IPHONE", address);
        // Progress reports are ignored.
        try { return await BluetoothCheck.RunAsync(_ => { }, "iPhone: not connected, retrying", 8); }
        finally { Environment.SetEnvironmentVariable("PELRAVIA_IPHONE", before); }
    }

    [Fact]
    public async Task Bluetooth_check_with_no_iPhone_paired_says_how_to_pair_it()
    {
        var lines = await CheckWithIphoneAt(null);
        // With no address, the radio passes and the check stops at "paired" as a problem.
        Assert.Equal([("radio", CheckLevel.Ok), ("paired", CheckLevel.Problem)], lines.Select(l => (l.Code, l.Level)));
        // The paired line carries a settings URI the user can open to pair the phone.
        Assert.Equal("ms-settings:bluetooth", lines[1].FixUri);
        // Summary writes one line per check, joined with NewLine, each starting with its level.
        // The fix link's caption goes in brackets at the end.
        Assert.Equal("OK: Bluetooth is on. This PC's Bluetooth adapter is working." + Environment.NewLine
            + "Problem: No iPhone is paired. Nothing is paired with this PC. Pair the iPhone with Menu > Set up…, or in Windows' Bluetooth settings. (Open Bluetooth settings)",
            BluetoothCheck.Summary(lines));
    }

    [Fact]
    public async Task Bluetooth_check_with_the_radio_off_stops_there_and_says_to_turn_it_on()
    {
        // Setting this variable to "off" makes the radio check fail; finally clears it so later
        // tests see the radio on.
        Environment.SetEnvironmentVariable("PELRAVIA_BLUETOOTH", "off");
        try
        {
            var lines = await CheckWithIphoneAt(null);
            Assert.Equal([("radio", CheckLevel.Problem)], lines.Select(l => (l.Code, l.Level)));
            Assert.StartsWith("Problem: Bluetooth is off.", BluetoothCheck.Summary(lines));
        }
        finally { Environment.SetEnvironmentVariable("PELRAVIA_BLUETOOTH", null); }
    }

    [Fact]
    public async Task Bluetooth_check_with_the_paired_iPhone_out_of_reach_says_messages_cant_be_reached()
    {
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        // Binding port 0 and stopping at once leaves a loopback port that nothing listens on right
        // afterwards, so the connection is refused.
        closed.Stop();
        var lines = await CheckWithIphoneAt($"{IPAddress.Loopback}:{port}");
        // An address is set, so radio and pairing pass and only reaching MAP fails.
        Assert.Equal([("radio", CheckLevel.Ok), ("paired", CheckLevel.Ok), ("map", CheckLevel.Problem)], lines.Select(l => (l.Code, l.Level)));
        Assert.StartsWith("Can't reach the iPhone's messages", lines[2].Detail);
    }

    [Fact]
    public async Task Bluetooth_check_with_an_iPhone_that_refuses_Messages_says_to_allow_it()
    {
        // A fixed file name inside this run's folder, with AllowMessages switched off and saved
        // before the server starts.
        var path = Path.Combine(TestSetup.Dir, "iphone-refusing.json");
        var store = Store.Load(path);
        store.AllowMessages = false;
        store.Save(path);
        using var stop = new CancellationTokenSource();
        var server = new ObexServer(0, path, _ => { });
        // The server keeps running until the using-scoped stop source is cancelled when the test
        // ends.
        _ = server.RunAsync(stop.Token);
        var lines = await CheckWithIphoneAt("localhost:" + server.Port);
        // The connection succeeds, so "map" passes and the refusal shows up as the "messages"
        // problem.
        Assert.Equal([("radio", CheckLevel.Ok), ("paired", CheckLevel.Ok), ("map", CheckLevel.Ok), ("messages", CheckLevel.Problem)], lines.Select(l => (l.Code, l.Level)));
        Assert.Contains("turn on Show Notifications", lines[3].Detail);
    }
}
