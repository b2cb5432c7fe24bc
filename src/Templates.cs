namespace Pelravia;

/// Reusable messages, one click to send. A template is just text, with {name}
/// standing in for the person - saved beside the settings, and seeded with a
/// few starters that make sense to anyone.
static class Templates
{
    const string File = "templates.json";

    static readonly List<string> Starters = new()
    {
        "On my way!",
        "Running about 10 minutes late, sorry!",
        "Can't talk right now. I'll call you back soon.",
        "Sounds good, thanks!",
        "Hi {name}, just checking in. How are you doing?",
        "Happy birthday, {name}! Hope you have a great day.",
    };

    /// <summary>
    /// Starters are copied so later edits never change the static list. A saved file, even an empty
    /// list, wins over them.
    /// </summary>
    public static List<string> Load() => System.IO.File.Exists(Path.Combine(AppData.Dir, File)) ? AppData.Read<List<string>>(File) : new(Starters);

    public static void Save(List<string> all) => AppData.Write(File, all);

    /// Fills {name} with the person's first name; if there's no name to use, the
    /// tidy-up keeps punctuation natural instead of "Hi , how are you?".
    public static string Fill(string template, string? title)
    {
        // A title with no letters, or one with '@', gives no name. Otherwise it is the first word
        // before a space or comma, e.g. "A B" gives "A".
        var name = title is not null && title.Any(char.IsLetter) && !title.Contains('@')
            ? title.Split(' ', ',')[0] : "";
        // Case-insensitive, so {Name} is filled too.
        var s = template.Replace("{name}", name, StringComparison.OrdinalIgnoreCase);
        if (name.Length == 0)
            s = s.Replace(" ,", ",").Replace(", !", "!").Replace(",!", "!").Replace("  ", " ").Replace("Hi ,", "Hi,");
        return s;
    }

    /// One line per template, however long it is.
    public static string Short(string t) => (t = t.ReplaceLineEndings(" ")).Length <= 60 ? t : t[..60] + "…";
}
