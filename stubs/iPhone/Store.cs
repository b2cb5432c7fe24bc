// Stand-in for the iPhone's own data (texts, sent texts, contacts, the Bluetooth permissions): a JSON file a
// person can edit, re-read on every request. The libimobiledevice stand-ins read the same file.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace IPhoneStandIn;

internal sealed class Store
{
    public string Udid { get; set; } = "";
    public string Name { get; set; } = "iPhone";
    public int Battery { get; set; } = 80;
    public bool Charging { get; set; }
    public bool AllowMessages { get; set; } = true;
    public bool AllowContacts { get; set; } = true;
    public List<InboxText> Inbox { get; set; } = [];
    public List<SentText> Outbox { get; set; } = [];
    public List<Contact> Contacts { get; set; } = [];

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,   // "+1555…" and names stay readable
    };

    /// PELRAVIA_IPHONE_STORE, or ~/.iphone-standin/store.json.
    public static string PathFromSetting() =>
        Environment.GetEnvironmentVariable("PELRAVIA_IPHONE_STORE") is { Length: > 0 } path
            ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".iphone-standin", "store.json");

    /// The store at path; a new phone (with its own id) is written there first if there is none.
    public static Store Load(string path)
    {
        if (!File.Exists(path))
        {
            var bytes = new byte[8];
            new Random().NextBytes(bytes);
            new Store { Udid = "00008030-" + BitConverter.ToString(bytes).Replace("-", "") }.Save(path);
        }
        return JsonSerializer.Deserialize<Store>(File.ReadAllText(path), Json)!;
    }

    /// Holds the store for one load-change-save against this process's other threads (FileShare.None) and the
    /// other processes (Lock, an fcntl lock on Mono), so that no `text` run writes over a send being saved.
    public static FileStream Hold(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        for (;; Thread.Sleep(20))
        {
            FileStream? held = null;
            try
            {
                held = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                held.Lock(0, 1);
                return held;
            }
            catch (IOException) { held?.Dispose(); }
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    /// Puts a received text in the inbox under a new handle.
    public string AddText(string from, string name, string text)
    {
        ulong last = Inbox.Select(t => ulong.TryParse(t.Handle, NumberStyles.HexNumber, null, out var h) ? h : 0).DefaultIfEmpty(0UL).Max();
        var handle = (Math.Max(last, 0x0400000000000000UL) + 1).ToString("X16");
        Inbox.Add(new InboxText { Handle = handle, From = from, Name = name, Time = Now(), Text = text });
        return handle;
    }

    public static string Now() => DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
}

internal sealed class InboxText
{
    public string Handle { get; set; } = "";
    public string From { get; set; } = "";
    public string Name { get; set; } = "";
    public string Time { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Read { get; set; }
}

internal sealed class SentText
{
    public string To { get; set; } = "";
    public string Text { get; set; } = "";
    public string Time { get; set; } = "";
    public string Raw { get; set; } = "";
}

internal sealed class Contact
{
    public string Name { get; set; } = "";
    public List<string> Phones { get; set; } = [];
    public List<string> Emails { get; set; } = [];
}
