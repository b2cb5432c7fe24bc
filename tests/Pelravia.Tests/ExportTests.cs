/*
 * Checks the export side. The CSV window's date pickers feed CsvExport, the PDF from Exporter
 * loads into PagePrinter, and PrintPreviewWindow picks pages. Thumbnails turns and shrinks a photo
 * according to its EXIF orientation. Conv keys conversations as "1:" plus the address, and Msg
 * makes incoming texts.
 */
using System.Drawing.Imaging;
using Pelravia.Shared;

namespace Pelravia.Tests;

public class ExportTests
{
    static Conversation Conv(string address, string title, params ChatMessage[] messages)
    {
        var c = new Conversation { Key = "1:" + address, Title = title, ReplyTo = address };
        foreach (var m in messages) c.Add(m);
        return c;
    }

    static ChatMessage Msg(DateTime t, string text) => new() { Time = t, FromMe = false, Text = text };

    [Fact]
    public void The_span_chosen_in_the_csv_window_is_what_goes_into_the_csv()
    {
        var day = new DateTime(2026, 3, 1, 9, 0, 0);
        var maya = Conv("+15550101", "Maya Chen", Msg(day, "first"), Msg(day.AddDays(1), "second"), Msg(day.AddDays(2), "third"));
        var dad = Conv("+15550102", "Dad", Msg(day.AddDays(1).AddHours(14), "late on the second day"));
        using var window = new CsvWindow([maya, dad]);
        var pickers = window.Controls.OfType<DateTimePicker>().ToList();
        // Both pickers are set to the second day at 09:00.
        pickers[0].Value = pickers[1].Value = day.AddDays(1);
        var path = Path.Combine(TestSetup.Dir, "all.csv");
        // Two rows come out: Maya's 09:00 text and Dad's at 23:00. So the window's To reaches at
        // least to 23:00 of the picked day, while the first and third days stay out.
        Assert.Equal(2, CsvExport.Write([maya, dad], window.From, window.To, path));
        Assert.Contains("late on the second day", File.ReadAllText(path));
    }

    [Fact]
    public async Task The_exporters_pdf_loads_as_pages_and_the_preview_chooses_which_print()
    {
        var start = new DateTime(2026, 3, 1, 9, 0, 0);
        // Sixty messages a minute apart, enough to fill more than one page.
        var c = Conv("+15550101", "Maya Chen", [.. Enumerable.Range(0, 60).Select(i => Msg(start.AddMinutes(i), "Message number " + i))]);
        var pdf = Path.Combine(TestSetup.Dir, "export.pdf");
        // The tests have a home of their own: the Edge stand-in goes where EdgePath looks in it, as stubs/Edge/install does.
        var edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(edge)!);
        // The copy overwrites any left by an earlier run.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "msedge.exe"), edge, true);
        // SavePdfAsync returns null, and the file it writes then loads below.
        Assert.Null(await Exporter.SavePdfAsync(c, DateTime.MinValue, DateTime.MaxValue, pdf));     // through the Edge stand-in and chromium

        using var doc = new PagePrinter();
        // Loaded at 96 dpi, an 8.5 by 11 inch page comes out as 816 by 1056 pixels.
        await doc.LoadAsync(pdf, 96);
        Assert.True(doc.PageCount > 1);
        using (var page = doc.Page(0))
            Assert.Equal((816, 1056), (page.Width, page.Height));                               // Letter at 96 dpi

        using var preview = new PrintPreviewWindow(doc, "Messages with Maya Chen");
        preview.Show();
        // With only a few pages, "9" names none of them, so accepting is disabled.
        preview.TestRange("9");
        Assert.False(((Button)preview.AcceptButton!).Enabled);                                  // there is no page 9
        // Typed page numbers are one-based, so "2" becomes index 1 in Only.
        preview.TestRange("2");
        preview.AcceptButton!.PerformClick();
        Assert.Equal(DialogResult.OK, preview.DialogResult);
        Assert.Equal([1], doc.Only);
    }

    [Fact]
    public async Task A_sideways_photo_decodes_upright_and_is_only_ever_shrunk()
    {
        // 400x200, red on the left, with EXIF Orientation 6: shown turned a quarter clockwise, red on top
        using var pic = new Bitmap(400, 200);
        using (var g = Graphics.FromImage(pic))
        {
            g.Clear(Color.Blue);
            g.FillRectangle(Brushes.Red, 0, 0, 200, 200);
        }
        using var jpeg = new MemoryStream();
        pic.Save(jpeg, ImageFormat.Jpeg);
        byte[] exif = [0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0,
            1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0];
        var path = Path.Combine(TestSetup.Dir, "IMG_0002");     // backup files have no extension
        // The EXIF segment goes right after the JPEG's first two bytes, its start-of-image marker.
        File.WriteAllBytes(path, [.. jpeg.ToArray()[..2], .. exif, .. jpeg.ToArray()[2..]]);

        // The limit is 100 pixels. Turned upright, the picture is 200 by 400, so it halves to 50
        // by 100 at four bytes a pixel.
        var small = await Thumbnails.DecodeAsync(path, 100);
        Assert.Equal((50, 100, 50 * 100 * 4), (small.Width, small.Height, small.Bgra.Length));
        (byte B, byte R) At(int x, int y) => (small.Bgra[(y * small.Width + x) * 4], small.Bgra[(y * small.Width + x) * 4 + 2]);
        // Pixels are BGRA, so blue is byte 0 and red byte 2 of each four. Red near the top and
        // blue near the bottom show the turn was applied.
        Assert.True(At(25, 5) is { R: > 200, B: < 60 });
        Assert.True(At(25, 95) is { R: < 60, B: > 200 });

        var full = await Thumbnails.DecodeAsync(path, 1000);
        // A limit of 1000 leaves the picture at its own 200 by 400 rather than enlarging it.
        Assert.Equal((200, 400), (full.Width, full.Height));
    }
}
