namespace Pelravia;

/// <summary>
/// Names people gave a number here, kept by the program rather than written into the backup folder.
/// </summary>
static class LocalNames
{
    public static Dictionary<string, string> Load() => AppData.Read<Dictionary<string, string>>("names.json");

    public static void Save(string address, string name)
    {
        var all = Load();
        all[Pelravia.Shared.HistoryData.Norm(address)] = name;
        AppData.Write("names.json", all);
    }
}

/// <summary>
/// The phone's own contacts, kept beside the names the person gave a number, with the time they
/// were fetched.
/// </summary>
sealed class PhoneContacts
{
    public Dictionary<string, string> Names { get; set; } = [];
    public Dictionary<string, string> Raw { get; set; } = [];
    public DateTime Fetched { get; set; }

    public static PhoneContacts Load() => AppData.Read<PhoneContacts>("phone-contacts.json");
    public void Save() => AppData.Write("phone-contacts.json", this);
}
