namespace Pelravia;

internal sealed partial class MainForm : Form
{
    // An address in Google Maps, in the browser.
    void OpenMaps(string address) =>
        Launch(new Uri("https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(address)));

    // Add a date from a text to a calendar: "google" or "outlook" open the event in that web
    // calendar, "file" saves an .ics. The choice is remembered for the menu's next time.
    void AddToCalendar(LinkItem link, string title, string calendar)
    {
        state.Calendar = calendar;
        SaveState();
        if (calendar == "google") Launch(new Uri(Linkify.GoogleCalendarUrl(link, title)));
        else if (calendar == "outlook") Launch(new Uri(Linkify.OutlookUrl(link, title)));
        else SaveIcs(link, title);
    }

    // Hand a link to the system: the browser, the mail program.
    void Launch(Uri target)
    {
        try { ShellCompat.Open(target.AbsoluteUri); }
        catch (Exception error) { MessageBox.Show(this, "Couldn't open it: " + error.Message, "Pelravia"); }
    }
}
