/*
 * Drives the bundled libimobiledevice command-line tools to find an attached iPhone, read its
 * battery and take a backup. Every tool call goes through RunAsync, which collects stdout and
 * stderr into one text and can pass each line to a callback as it arrives. FindPhoneAsync supplies
 * the identifier and transport that the battery and backup calls pass on with -u and, for Wi-Fi,
 * -n. The battery reading and the backup outcome are judged from the tools' text output; the
 * backup's exit code is only logged.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelravia;

/// Takes iPhone backups and reads phone details through the bundled libimobiledevice tools.
internal static class PhoneBackup
{
    private static string Tools => Path.Combine(AppContext.BaseDirectory, "libimobiledevice");
    public static bool Available => File.Exists(Path.Combine(Tools, "idevicebackup2.exe"));

    /// Where phone backups live Windows-side — beside any iTunes backups.
    public static string BackupRoot()
    {
        // An existing backup's parent folder is reused so new backups land beside it; otherwise
        // the Apple MobileSync folder under the user profile is used.
        var existing = Shared.HistoryLoader.FindBackup();
        if (existing == null)
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Apple", "MobileSync", "Backup");
        return Path.GetDirectoryName(existing)!;
    }

    /// The attached iPhone's identifier — plugged in, or awake on the same Wi-Fi.
    public static async Task<Phone?> FindPhoneAsync()
    {
        // A device identifier is taken as the first trimmed line made of 24 or more hex digits and
        // dashes; other lines are ignored.
        static string? First(string output) => output.Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => Regex.IsMatch(l, @"^[0-9A-Fa-f-]{24,}$"));

        // USB is tried before network discovery, so a phone reachable both ways is reported as
        // wired.
        var usb = First((await RunAsync("idevice_id.exe", "-l", null, CancellationToken.None)).Output);
        if (usb != null) return new(usb, false);
        var wifi = First((await RunAsync("idevice_id.exe", "-n", null, CancellationToken.None)).Output);
        return wifi == null ? null : new(wifi, true);
    }

    public sealed record Phone(string Udid, bool WiFi);

    /// The phone's battery, read the way its own Settings shows it; nothing if we can't.
    public static async Task<(int Percent, bool Charging)?> BatteryAsync()
    {
        if (!File.Exists(Path.Combine(Tools, "ideviceinfo.exe"))) return null;
        try
        {
            var phone = await FindPhoneAsync();
            if (phone == null) return null;
            var net = phone.WiFi ? " -n" : "";
            var levelText = (await RunAsync("ideviceinfo.exe",
                $"-u {phone.Udid}{net} -q com.apple.mobile.battery -k BatteryCurrentCapacity", null, CancellationToken.None)).Output.Trim();
            // Unparsable or out-of-range readings yield null rather than a guessed value.
            if (!int.TryParse(levelText, out var level) || level is < 0 or > 100) return null;
            // Charging is true only when the tool prints exactly true after trimming.
            var charging = (await RunAsync("ideviceinfo.exe",
                $"-u {phone.Udid}{net} -q com.apple.mobile.battery -k BatteryIsCharging", null, CancellationToken.None)).Output.Trim() == "true";
            return (level, charging);
        }
        catch
        {
            return null;
        }
    }

    public sealed record Result(bool Ok, string Message);

    /// A fresh backup into the backup root, reporting progress as it goes. The phone must be
    /// plugged in or on the same Wi-Fi, unlocked, and trusting this PC.
    public static async Task<Result> BackUpAsync(Phone phone, IProgress<int> progress, CancellationToken cancel)
    {
        var root = BackupRoot();
        Directory.CreateDirectory(root);
        var (code, output) = await RunAsync("idevicebackup2.exe",
            $"-u {phone.Udid}{(phone.WiFi ? " -n" : "")} backup \"{root}\"",
            line =>
            {
                // Takes the last percentage on the line and caps it at 100, so a line reading 12%
                // then 45% reports 45.
                var percents = Regex.Matches(line, @"(\d{1,3})%");
                if (percents.Count > 0)
                    progress.Report(Math.Min(100, int.Parse(percents[^1].Groups[1].Value)));
            }, cancel);

        // Success is read from the tool's text, not its exit code.
        if (output.Contains("Backup Successful")) return new(true, "Backup finished");
        // The fragments match both capitalised and lowercase forms, such as Error and error; at
        // most five matching lines are logged.
        Program.Log($"back up now failed: exit {code}; " + string.Join(" | ",
            output.Split('\n').Select(l => l.Trim()).Where(l => l.Contains("rror") || l.Contains("ailed") || l.Contains("ancel") || l.Contains("asscode")).Take(5)));
        // Cancellation is checked first so a killed process is not reported as a lock or trust
        // problem.
        if (cancel.IsCancellationRequested) return new(false, "Backup stopped.");
        if (output.Contains("passcode", StringComparison.OrdinalIgnoreCase) || output.Contains("locked", StringComparison.OrdinalIgnoreCase))
            return new(false, "The iPhone didn't allow the backup. Unlock it, enter its passcode when it asks, and try again.");
        if (output.Contains("Could not connect to lockdownd") || output.Contains("pair", StringComparison.OrdinalIgnoreCase))
            return new(false, "The iPhone doesn't trust this PC yet. Unlock it, tap Trust when it asks, and try again.");
        return new(false, phone.WiFi
            ? "The backup over Wi-Fi didn't finish. Plug the iPhone in with a USB cable (faster and more reliable) and try again."
            : "The backup didn't finish. Make sure the iPhone stays plugged in and unlocked, then try again (or click Back Up Now in Apple Devices).");
    }

    private static async Task<(int Code, string Output)> RunAsync(string exe, string args, Action<string>? onLine, CancellationToken cancel)
    {
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(Tools, exe), args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Tools,
            StandardOutputEncoding = Encoding.UTF8,
        })!;
        var all = new StringBuilder();
        async Task Pump(StreamReader r)
        {
            var buf = new char[512];
            StringBuilder line = new();
            int n;
            while ((n = await r.ReadAsync(buf)) > 0)
                for (int i = 0; i < n; i++)
                {
                    char c = buf[i];
                    // Carriage returns also end a line, so progress redrawn in place reaches
                    // onLine as separate updates; empty lines are dropped.
                    if (c is '\n' or '\r')
                    {
                        // Both pumps append to the same builder, hence the lock; onLine is called
                        // outside it and may run from either stream.
                        if (line.Length > 0) { var s = line.ToString(); lock (all) all.AppendLine(s); onLine?.Invoke(s); line.Clear(); }
                    }
                    else line.Append(c);
                }
            if (line.Length > 0) { lock (all) all.AppendLine(line.ToString()); onLine?.Invoke(line.ToString()); }
        }
        var pumps = Task.WhenAll(Pump(process.StandardOutput), Pump(process.StandardError));
        // Cancelling kills the process; the wait below then sees it exit, so RunAsync returns the
        // output gathered so far instead of throwing.
        using var register = cancel.Register(() => { try { process.Kill(); } catch { } });
        await process.WaitForExitAsync(CancellationToken.None);
        // Awaited after exit so output still buffered in the pipes is read before the combined
        // text is returned.
        await pumps;
        return (process.ExitCode, all.ToString());
    }
}
