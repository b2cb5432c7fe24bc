using System.Text.RegularExpressions;

namespace Pelravia;

/// <summary>One piece of text in a message that's worth offering an
/// action on. Ranges are over the message exactly as its sender wrote it.</summary>
internal sealed record LinkItem(LinkKind Kind, int Start, int Length, string Value,
    DateTime? When = null, bool HasTime = false);

/// <summary>Finds links, e-mail addresses, phone numbers, street addresses and
/// dates in a message. When only a day and month are written, the year is
/// worked out from when the message was sent.</summary>
internal static partial class Linkify {
    /// <summary>
    /// The match stops at whitespace, '&lt;', '&gt;' and '"'. Trailing punctuation is trimmed in
    /// Find.
    /// </summary>
    [GeneratedRegex(@"\b(?:https?://|www\.)[^\s<>""]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRx();
    [GeneratedRegex(@"\b[\w.+-]+@[\w-]+(?:\.[\w-]+)+\b")]
    private static partial Regex EmailRx();
    /// <summary>
    /// Matches a ten-digit number with an optional leading 1, or '+' with 8 to 15 digits. The
    /// lookarounds stop it from matching inside a word or a longer digit run.
    /// </summary>
    [GeneratedRegex(@"(?<![\w+])(?:\+?1[\s.-]?)?\(?\d{3}\)?[\s.-]?\d{3}[\s.-]?\d{4}(?!\d)|(?<![\w+])\+\d{8,15}(?!\d)")]
    private static partial Regex PhoneRx();
    /// <summary>Street addresses that are there to be acted on: a number, a
    /// street name and a suffix.</summary>
    [GeneratedRegex(@"\b\d{1,6}\s+(?:[NSEW]\.?\s+)?(?:[A-Z0-9][\w'.-]*\s+){1,4}(?:St|Street|Ave|Avenue|Rd|Road|Blvd|Boulevard|Dr|Drive|Ln|Lane|Way|Ct|Court|Pl|Place|Pkwy|Parkway|Hwy|Highway|Cir|Circle|Ter|Terrace|Sq|Square)\b\.?(?:,?\s+(?:Suite|Ste|Apt|Unit|#)\.?\s*\w+)?")]
    private static partial Regex AddressRx();

    /// <summary>
    /// A time may follow the day word. Find decides which day words need one.
    /// </summary>
    [GeneratedRegex(@"\b(?<day>today|tonight|tomorrow|monday|tuesday|wednesday|thursday|friday|saturday|sunday|mon|tue|tues|wed|thu|thur|thurs|fri|sat|sun)\b(?:" + Time + ")?",
        RegexOptions.IgnoreCase)]
    private static partial Regex DayRx();
    [GeneratedRegex(@"\b(?<mon>jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec)(?:uary|ruary|ch|il|e|y|ust|tember|ember|ober)?\.?\s+(?<d>\d{1,2})(?!\d)(?:st|nd|rd|th)?(?:,?\s+(?<y>\d{4}))?(?:" + Time + ")?",
        RegexOptions.IgnoreCase)]
    private static partial Regex MonthDayRx();
    [GeneratedRegex(@"(?<![\d/])(?<m>\d{1,2})/(?<d>\d{1,2})(?:/(?<y>\d{2,4}))?(?![\d/])(?:" + Time + ")?")]
    private static partial Regex SlashDateRx();
    /// <summary>
    /// The time must come after "at", "@" or whitespace. "\s*" before am/pm can pull trailing
    /// spaces into the match, which Date trims off.
    /// </summary>
    private const string Time = @"(?:\s*(?:at|@)\s*|\s+)(?<time>\d{1,2}(?!\d)(?::\d{2})?\s*(?:[ap]\.?m\.?)?|noon)";

    /// <summary>What's actionable in <paramref name="text"/>, in reading
    /// order.</summary>
    public static List<LinkItem> Find(string text, DateTime sent) {
        var found = new List<LinkItem>();
        if (text.Length == 0)
            return found;

        // Kinds are added in this order, and Add drops anything that overlaps an item already
        // found. That makes earlier kinds win: the address part of a URL never also becomes an
        // e-mail.
        foreach (Match m in UrlRx().Matches(text)) {
            // Only the length shrinks here. The start index stays the match's own.
            var url = m.Value.TrimEnd('.', ',', '!', '?', ')', ';', ':', '\'', '"');
            Add(new LinkItem(LinkKind.Url, m.Index, url.Length,
                url.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + url : url));
        }
        foreach (Match m in EmailRx().Matches(text))
            Add(new LinkItem(LinkKind.Email, m.Index, m.Length, m.Value));
        foreach (Match m in AddressRx().Matches(text))
            Add(new LinkItem(LinkKind.Address, m.Index, m.Length, m.Value));
        foreach (Match m in PhoneRx().Matches(text)) {
            // One-time codes are digit runs too, and aren't phone numbers
            var code = OneTimeCode.Find(text);
            if (code is not null && m.Value.Contains(code))
                continue;
            var digits = new string(m.Value.Where(char.IsDigit).ToArray());
            // Normalized to a dialable international form
            var number = m.Value.TrimStart().StartsWith('+') ? "+" + digits
                : digits.Length == 10 ? "+1" + digits : "+" + digits;
            Add(new LinkItem(LinkKind.Phone, m.Index, m.Length, number));
        }

        foreach (Match m in MonthDayRx().Matches(text)) {
            // Only the first three letters are parsed, so "sept" and "september" both become
            // "sep".
            var month = DateTime.ParseExact(m.Groups["mon"].Value[..3], "MMM",
                System.Globalization.CultureInfo.InvariantCulture).Month;
            var day = int.Parse(m.Groups["d"].Value);
            if (day < 1)
                continue;
            // An explicit year is used as written. Otherwise NextYear picks this year or next.
            var year = m.Groups["y"].Success ? int.Parse(m.Groups["y"].Value) : NextYear(sent, month, day);
            // Feb 29 survives only if the chosen year is a leap year.
            if (day > DateTime.DaysInMonth(year, month))
                continue; // "Feb 30" is two numbers and a month, not a date
            Date(m, new DateTime(year, month, day), false);
        }
        foreach (Match m in SlashDateRx().Matches(text)) {
            var month = int.Parse(m.Groups["m"].Value);
            var day = int.Parse(m.Groups["d"].Value);
            if (month is < 1 or > 12 || day < 1)
                continue;
            var year = m.Groups["y"].Success ? int.Parse(m.Groups["y"].Value) : NextYear(sent, month, day);
            // A two-digit year is read as 20xx: "3/4/25" is in 2025. Years from NextYear are never
            // below 100.
            if (year < 100)
                year += 2000;
            if (day > DateTime.DaysInMonth(year, month))
                continue;
            Date(m, new DateTime(year, month, day), false);
        }
        foreach (Match m in DayRx().Matches(text)) {
            var word = m.Groups["day"].Value.ToLowerInvariant();
            // An abbreviated weekday is often just a word, so it counts only with a time
            if (word is not ("today" or "tonight" or "tomorrow" or "monday" or "tuesday" or "wednesday"
                    or "thursday" or "friday" or "saturday" or "sunday") && !m.Groups["time"].Success)
                continue;
            // "today" and "tonight" count only with a time
            if (word is "today" or "tonight" && !m.Groups["time"].Success)
                continue;
            // Weekday names always point forward: the same weekday as the sent day means a week
            // later.
            var day = word switch {
                "today" or "tonight" => sent.Date,
                "tomorrow" => sent.Date.AddDays(1),
                _ => NextWeekday(sent.Date, word)
            };
            Date(m, day, word == "tonight");
        }

        // Items come in grouped by kind, so they are sorted to get reading order.
        found.Sort((a, b) => a.Start.CompareTo(b.Start));
        return found;

        void Add(LinkItem item) {
            // Empty items and items overlapping an earlier one are dropped, so the first kind to
            // claim a range keeps it.
            if (item.Length > 0 && !found.Any(f => item.Start < f.Start + f.Length && f.Start < item.Start + item.Length))
                found.Add(item);
        }

        void Date(Match m, DateTime day, bool evening = false) {
            var time = m.Groups["time"].Success ? ParseTime(m.Groups["time"].Value, evening) : null;
            // Trailing whitespace isn't part of the date, so it neither shows
            // the underline nor becomes part of the link
            var end = m.Length;
            while (end > 0 && char.IsWhiteSpace(text[m.Index + end - 1]))
                end--;
            Add(new LinkItem(LinkKind.Date, m.Index, end, text.Substring(m.Index, end),
                day.Date + (time ?? TimeSpan.Zero), time.HasValue));
        }
    }

    private static int NextYear(DateTime sent, int mon, int d) =>
        // A date up to a week before the sent day counts as this year;
        // anything earlier means next year's
        new DateTime(sent.Year, mon, Math.Min(d, DateTime.DaysInMonth(sent.Year, mon)))
            < sent.Date.AddDays(-7) ? sent.Year + 1 : sent.Year;

    private static DateTime NextWeekday(DateTime from, string word) {
        var target = word[..3] switch {
            "mon" => DayOfWeek.Monday, "tue" => DayOfWeek.Tuesday, "wed" => DayOfWeek.Wednesday,
            "thu" => DayOfWeek.Thursday, "fri" => DayOfWeek.Friday, "sat" => DayOfWeek.Saturday,
            _ => DayOfWeek.Sunday
        };
        // From Friday (5) to Monday (1): (1 - 5 + 7) % 7 = 3 days ahead.
        var ahead = ((int)target - (int)from.DayOfWeek + 7) % 7;
        return from.AddDays(ahead == 0 ? 7 : ahead); // The same weekday means next week's
    }

    private static TimeSpan? ParseTime(string s, bool evening) {
        s = s.Trim().ToLowerInvariant().Replace(".", "").Replace(" ", "");
        if (s == "noon")
            return new TimeSpan(12, 0, 0);
        var pm = s.EndsWith("pm");
        var am = s.EndsWith("am");
        // The am/pm letters are dropped before the hour and minutes are parsed.
        s = s.TrimEnd('a', 'p', 'm');
        var parts = s.Split(':');
        if (!int.TryParse(parts[0], out var h) || h is < 0 or > 23)
            return null;
        var min = parts.Length > 1 && int.TryParse(parts[1], out var m2) && m2 is >= 0 and < 60 ? m2 : 0;
        // "3pm" becomes 15, and "12am" becomes 0 below. "12pm" stays 12.
        if (pm && h < 12)
            h += 12;
        if (am && h == 12)
            h = 0;
        // A bare "7" stays morning unless the match said "tonight". A bare "12" always stays noon.
        if (!am && !pm && h is >= 1 and <= 6)
            h += 12; // "lunch at 12" and "meet at 2" are afternoon unless said otherwise
        if (!am && !pm && evening && h is >= 7 and <= 11)
            h += 12; // "tonight at 8" is eight in the evening
        return new TimeSpan(h, min, 0);
    }

    /// <summary>A URL that puts this event in Google Calendar.</summary>
    public static string GoogleCalendarUrl(LinkItem date, string title) {
        var (start, end) = Span(date);
        var dates = date.HasTime
            ? $"{start.ToUniversalTime():yyyyMMdd'T'HHmmss'Z'}/{end.ToUniversalTime():yyyyMMdd'T'HHmmss'Z'}"
            : $"{start:yyyyMMdd}/{end:yyyyMMdd}"; // all-day: end exclusive
        return "https://calendar.google.com/calendar/render?action=TEMPLATE&text="
            + Uri.EscapeDataString(title) + "&dates=" + dates;
    }

    public static string OutlookUrl(LinkItem date, string title) {
        var (start, end) = Span(date);
        // Times go out as local time with no offset.
        var fmt = date.HasTime ? "yyyy-MM-dd'T'HH:mm:ss" : "yyyy-MM-dd";
        return "https://outlook.live.com/calendar/0/deeplink/compose?subject=" + Uri.EscapeDataString(title)
            + "&startdt=" + Uri.EscapeDataString(start.ToString(fmt))
            + "&enddt=" + Uri.EscapeDataString(end.ToString(fmt))
            + (date.HasTime ? "" : "&allday=true");
    }

    private static (DateTime Start, DateTime End) Span(LinkItem date) {
        // When is always set for dates from Find. Today is only a fallback.
        var start = date.When ?? DateTime.Today;
        return date.HasTime ? (start, start.AddHours(1))
            : (start.Date, start.Date.AddDays(1));
    }

    /// <summary>Writes an .ics file for Apple Calendar and Outlook to open in
    /// the default app, returning its path.</summary>
    public static string WriteIcs(LinkItem date, string title) {
        var start = date.When ?? DateTime.Today;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("BEGIN:VCALENDAR").AppendLine("VERSION:2.0").AppendLine("PRODID:-//Pelravia//EN")
            .AppendLine("BEGIN:VEVENT");
        // A new UID is made every time, so writing the same event twice gives two separate events.
        sb.AppendLine("UID:" + Guid.NewGuid() + "@pelravia");
        sb.AppendLine("DTSTAMP:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'"));
        if (date.HasTime) {
            sb.AppendLine("DTSTART:" + start.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'"));
            sb.AppendLine("DTEND:" + start.AddHours(1).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'"));
        } else {
            sb.AppendLine("DTSTART;VALUE=DATE:" + start.ToString("yyyyMMdd"));
            sb.AppendLine("DTEND;VALUE=DATE:" + start.AddDays(1).ToString("yyyyMMdd"));
        }
        sb.AppendLine("SUMMARY:" + Esc(title));
        // Backslashes are escaped first, so the backslashes added for ';', ',' and line breaks
        // aren't doubled.
        string Esc(string s) => s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").ReplaceLineEndings("\\n");
        sb.AppendLine("END:VEVENT").AppendLine("END:VCALENDAR");
        var dir = Path.Combine(Path.GetTempPath(), "Pelravia", "calendar");
        Directory.CreateDirectory(dir);
        // Eight hex characters of a new GUID keep file names apart in the shared temp folder.
        var path = Path.Combine(dir, "event-" + Guid.NewGuid().ToString("N")[..8] + ".ics");
        File.WriteAllText(path, sb.ToString());
        return path;
    }
}
