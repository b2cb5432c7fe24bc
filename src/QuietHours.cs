namespace Pelravia;

/// <summary>Turns off the sound, and optionally the pop-up, during a chosen time range, so a text at 1 a.m.
/// doesn't wake you. The message still lands, the unread count still goes up, and you catch up later.</summary>
internal sealed class QuietHours
{
    public bool Enabled { get; set; }
    /// <summary>Which days the quiet can run — e.g. weeknights, or weekends when you want a lie-in.</summary>
    public List<DayOfWeek> Days { get; set; } = [.. Enum.GetValues<DayOfWeek>()];
    /// <summary>Local time, e.g. 22:00. Start and End are the clock times the mute covers.</summary>
    public TimeSpan Start { get; set; } = new(22, 0, 0);
    public TimeSpan End { get; set; } = new(7, 0, 0);
    /// <summary>What "quiet" means. False mutes only the sound and still shows the pop-up — for when you want to
    /// know something came in without being made to jump.</summary>
    public bool MutePopups { get; set; } = true;
    /// <summary>Pinned conversations still get through, with sound and pop-up.</summary>
    public bool PinnedComeThrough { get; set; } = true;

    public bool IsActive(DateTime now)
    {
        // Equal Start and End, or no days, means quiet never applies.
        if (!Enabled || Start == End || Days.Count == 0) return false;
        var t = now.TimeOfDay;
        // A range that stays on one day (say 1 p.m. to 6 p.m.) counts today's weekday; one that crosses midnight
        // (10 p.m. to 7 a.m.) counts the day it started — so "weeknights" means the night that begins on a weeknight.
        return Start < End ? t >= Start && t < End && Days.Contains(now.DayOfWeek)
             : t >= Start ? Days.Contains(now.DayOfWeek)
             : t < End && Days.Contains(now.AddDays(-1).DayOfWeek);
    }

    /// <summary>When the quiet will end.</summary>
    public DateTime EndsAt(DateTime now)
    {
        var e = now.Date + End;
        // The next time End comes round, whether or not quiet is active. With End 07:00, 23:30
        // gives tomorrow 07:00 and 06:00 gives today 07:00.
        return e <= now ? e.AddDays(1) : e;
    }

    private static string Time(TimeSpan t) { return DateTime.Today.Add(t).ToString("h:mm tt"); }

    public string Describe()
    {
        if (!Enabled) return "Off";
        // Any set that matches none of the named patterns is listed in three-letter names, Sunday
        // first.
        string days = Days.Count == 7 ? "every day"
            : Days.Count == 5 && !Days.Contains(DayOfWeek.Friday) && !Days.Contains(DayOfWeek.Saturday) ? "weeknights (Sun-Thu)"
            : Days.Count == 2 && Days.Contains(DayOfWeek.Saturday) && Days.Contains(DayOfWeek.Sunday) ? "weekends"
            : string.Join(", ", Enum.GetValues<DayOfWeek>().Where(Days.Contains).Select(d => d.ToString()[..3]));
        return $"{Time(Start)} to {Time(End)}, {days}";
    }
}
