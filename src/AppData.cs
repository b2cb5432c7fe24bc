using System.Text.Json;

namespace Pelravia;

/// <summary>The tiny settings the app keeps between runs.</summary>
sealed class AppState
{
    public Dictionary<string, int> Unread { get; set; } = [];
    public string? Calendar { get; set; }
    public List<string> Pinned { get; set; } = [];
    public DateTime LastSeen { get; set; }
    public string Theme { get; set; } = "system";
    public string FontName { get; set; } = "Segoe UI";
    public double TextScale { get; set; } = 1;
    public bool BatterySaver { get; set; }
    public string Background { get; set; } = "Default";
    public int[]? WindowBounds { get; set; }
    public bool WindowMaximized { get; set; }
    public bool ConfirmExit { get; set; } = true;
    public int ListWidth { get; set; }
    public int BackupReminderDays { get; set; } = 7;
    public QuietHours Quiet { get; set; } = new();
    public string Sound { get; set; } = Sounds.Default;
    public bool PopupOn { get; set; } = true;
    public int PopupSeconds { get; set; } = 30;
    public List<string> QuietAllowed { get; set; } = [];
    public Dictionary<string, DateTime> Muted { get; set; } = [];
    public AutoReplySettings AutoReply { get; set; } = new();
    public bool TrialEndedNoticeShown { get; set; }

    public static AppState Load() => AppData.Read<AppState>("state.json");
    public void Save() => AppData.Write("state.json", this);
}

/// <summary>The folder settings live in and small helpers for reading and writing them.</summary>
static class AppData
{
    /// <summary>The settings folder.</summary>
    public static string Dir { get; private set; } = MoveFromOldName(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelravia"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SMSBridgeSpike"));

    /// <summary>
    /// The app used to be called SMSBridge, and its data has to follow the new name rather than
    /// starting again. One pass copies everything across, leaves the old folder in place, notes what
    /// happened in the log, and runs once.
    /// </summary>
    static string MoveFromOldName(string dir, string old)
    {
        try
        {
            var marker = Path.Combine(dir, "moved-from-smsbridge");
            if (File.Exists(marker) || !Directory.Exists(old)) return dir;
            Directory.CreateDirectory(dir);
            foreach (var sub in Directory.GetDirectories(old, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(sub.Replace(old, dir));
            foreach (var f in Directory.GetFiles(old, "*", SearchOption.AllDirectories))
            {
                if (f.EndsWith(".tmp")) continue;
                File.Copy(f, f.Replace(old, dir), true);
            }
            File.WriteAllText(marker, DateTime.Now.ToString("o"));
            File.AppendAllText(Path.Combine(dir, "log.txt"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  moved data from the old SMSBridge folder{Environment.NewLine}");
        }
        catch (Exception) { /* starting from scratch isn't a problem */ }
        return dir;
    }

    /// <summary>Keeps the demo data away from the real data.</summary>
    public static void UseDemoFolder() => Dir = Path.Combine(Dir, "demo");

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Reads a file, starting fresh if it isn't there or can't be read.</summary>
    public static T Read<T>(string name) where T : new()
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Dir, name))) ?? new(); }
        catch (Exception) { return new(); }
    }

    /// <summary>Writes a file straight away.</summary>
    public static void Write<T>(string name, T value)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var path = Path.Combine(Dir, name);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, Indented));
            File.Move(path + ".tmp", path, true);
        }
        catch (Exception) { /* settings aren't worth stopping work for */ }
    }
}
