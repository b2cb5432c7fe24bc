/*
 * Turns one conversation's messages within a date range into a self-contained HTML page, with
 * photos embedded as JPEG data, and either hands that page to the browser to print or has a
 * headless Edge save it as a PDF. Html builds the page and calls Jpeg for each photo, and
 * WriteHtmlAsync writes the page to a temporary work folder. SavePdfAsync writes the page with no
 * print script, runs Edge on it, waits for the PDF and then deletes the page. PDF failures come
 * back as a message for the user rather than as exceptions.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Text;
using Pelravia.Shared;

namespace Pelravia;

static class Exporter
{
    /// <summary>The Edge on this PC, and every Windows PC has one. It's the cheapest capable engine there is to hand; nothing of it is
    /// installed or shipped by us.</summary>
    public static string? EdgePath() => new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }
        .Select(d => Path.Combine(d, "Microsoft", "Edge", "Application", "msedge.exe")).FirstOrDefault(File.Exists);

    /// <summary>
    /// The HTML pages and Edge's profile folder all go here; CreateDirectory does nothing when the
    /// folder already exists, so calling this each time is fine.
    /// </summary>
    static string WorkDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "Pelravia", "export");
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>The print layout, shown in the browser. Printing it and saving as PDF are two paths out of the same file.</summary>
    public static async Task<string> WriteHtmlAsync(Conversation c, DateTime from, DateTime to, bool printOnOpen)
    {
        // Built off the calling thread, since Jpeg blocks on each photo's decoding.
        var html = await Task.Run(() => Html(c, from, to, printOnOpen));
        // Eight hex digits of a new GUID give each page its own name.
        var path = Path.Combine(WorkDir(), "conversation-" + Guid.NewGuid().ToString("N")[..8] + ".html");
        await File.WriteAllTextAsync(path, html, Encoding.UTF8);
        return path;
    }

    /// <summary>An actual PDF file, written out by Edge drawing the page. No printer, no dialog. Null when it worked, else words to tell the user.</summary>
    public static async Task<string?> SavePdfAsync(Conversation c, DateTime from, DateTime to, string pdfPath)
    {
        var edge = EdgePath();
        if (edge == null) return "Microsoft Edge isn't installed, and it's needed to make the PDF. Use Print instead and pick Microsoft Print to PDF.";

        var html = await WriteHtmlAsync(c, from, to, false);
        var profile = Path.Combine(WorkDir(), "edge-profile");
        try
        {
            // Clearing an old file first means the existence check below can only pass on what
            // this run wrote.
            if (File.Exists(pdfPath)) File.Delete(pdfPath);
            var info = new ProcessStartInfo(edge) { UseShellExecute = false, CreateNoWindow = true };
            // Each argument is quoted so paths with spaces stay whole; the page goes in as a file
            // URI, and the profile folder is kept apart from the user's own browser profile.
            foreach (var a in new[] { "--headless", "--disable-gpu", "--no-first-run", "--no-pdf-header-footer", "--user-data-dir=" + profile,
                    "--print-to-pdf=" + pdfPath, new Uri(html).AbsoluteUri }) info.Arguments += " \"" + a + "\"";
            using var p = Process.Start(info)!;
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            // After three minutes the whole process tree is killed; a failed kill is ignored,
            // since the process may have just ended.
            try { await p.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { try { p.Kill(true); } catch (Exception) { } return "Making the PDF took too long."; }

            // Checks up to 20 times at 250 ms, so at most five more seconds, for the file to
            // appear; an empty file counts as a failure.
            for (var i = 0; i < 20 && !File.Exists(pdfPath); i++) await Task.Delay(250);
            return File.Exists(pdfPath) && new FileInfo(pdfPath).Length > 0 ? null : "Edge didn't produce the PDF.";
        }
        finally { try { File.Delete(html); } catch (Exception) { } }
    }

    static string Html(Conversation c, DateTime from, DateTime to, bool printOnOpen)
    {
        var msgs = c.Messages.Where(m => m.Time >= from && m.Time <= to).ToList();
        string E(string s) => WebUtility.HtmlEncode(s);

        var h = new StringBuilder();
        h.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(E(c.Title)).Append("</title><style>")
         .Append("""
body{font-family:'Segoe UI',sans-serif;font-size:11pt;color:#111;margin:0 auto;max-width:720px;padding:24px}
h1{font-size:18pt;margin:0 0 4px} .sub{color:#555;font-size:9.5pt;margin-bottom:18px;border-bottom:1px solid #ccc;padding-bottom:10px}
.m{margin:8px 0;display:flex;flex-direction:column;break-inside:avoid} .me{align-items:flex-end} .them{align-items:flex-start}
.meta{color:#666;font-size:8.5pt;margin:0 6px 2px} .b{padding:7px 12px;border-radius:16px;max-width:72%;white-space:pre-wrap;word-wrap:break-word}
.them .b{background:#e9e9eb} .me .b{background:#d7e8ff}
img{max-width:260px;max-height:260px;border-radius:12px;margin:2px 0} .file{color:#444;font-size:9.5pt;border:1px solid #ccc;border-radius:10px;padding:5px 10px;margin:2px 0}
.r{font-size:9pt;color:#555;margin:2px 8px 0} .day{text-align:center;color:#666;font-size:9pt;margin:18px 0 6px}
@page{margin:16mm}
""").Append("</style>");
        // Only the print path gets this script, which waits 300 ms after load before opening the
        // print dialog; the PDF path passes false so Edge isn't asked to print.
        if (printOnOpen) h.Append("<script>window.onload=()=>setTimeout(()=>window.print(),300)</script>");
        h.Append("</head><body><h1>").Append(E(c.Title)).Append("</h1><div class=\"sub\">");
        if (c.ReplyTo != null && c.ReplyTo != c.Title) h.Append(E(c.ReplyTo)).Append(" · ");
        if (c.IsGroup && c.Members.Count > 0) h.Append("Group: ").Append(E(string.Join(", ", c.Members))).Append(" · ");
        h.Append(msgs.Count.ToString("N0")).Append(" messages");
        // The header dates come from the first and last messages actually in range, not from the
        // picked dates.
        if (msgs.Count > 0) h.Append(" from ").Append(E(msgs[0].Time.ToString("MMMM d, yyyy"))).Append(" to ").Append(E(msgs[^1].Time.ToString("MMMM d, yyyy")));
        h.Append("<br>Exported from Pelravia on ").Append(E(DateTime.Now.ToString("MMMM d, yyyy h:mm tt"))).Append(" (times are this PC's time zone)</div>");

        DateTime? day = null;
        foreach (var m in msgs)
        {
            // A heading goes in whenever the date differs from the previous message's, so 23:50
            // followed by 00:10 gets a new heading between them; day starts null, so the first
            // message always gets one.
            if (day != m.Time.Date) { day = m.Time.Date; h.Append("<div class=\"day\">").Append(E(m.Time.ToString("dddd, MMMM d, yyyy"))).Append("</div>"); }
            h.Append("<div class=\"m ").Append(m.FromMe ? "me" : "them").Append("\"><div class=\"meta\">").Append(E(m.FromMe ? "You" : m.Sender ?? c.Title))
             .Append(" · ").Append(E(m.Time.ToString("h:mm:ss tt"))).Append(m.Live ? " · via Bluetooth" : "").Append("</div>");
            foreach (var a in m.Attachments)
            {
                // Photos with a file are embedded. Anything else, or a photo that fails to decode,
                // becomes a labelled box, marked as not in the backup when it has no path.
                var src = a.IsImage && a.Path != null ? Jpeg(a) : null;
                if (src != null) h.Append("<img src=\"data:image/jpeg;base64,").Append(src).Append("\">");
                else h.Append("<div class=\"file\">").Append(E($"{a.Kind}: {a.Name}" + (a.Path == null ? " (not in the backup)" : ""))).Append("</div>");
            }
            if (m.Text.Length > 0) h.Append("<div class=\"b\">").Append(E(m.Text)).Append("</div>");
            if (m.Reactions.Count > 0) h.Append("<div class=\"r\">").Append(E(string.Join("   ", m.Reactions.Select(r => $"{r.Emoji} {r.Who}")))).Append("</div>");
            h.Append("</div>");
        }
        return h.Append("</body></html>").ToString();
    }

    /// <summary>The photo as JPEG on a white background, to be embedded in the print file itself. Null when it can't be decoded.</summary>
    static string? Jpeg(Attachment a)
    {
        try
        {
            var im = Thumbnails.DecodeAsync(AttachmentFiles.Plain(a), 900).GetAwaiter().GetResult();
            using var b = new Bitmap(im.Width, im.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            var d = b.LockBits(new Rectangle(0, 0, im.Width, im.Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            // The rows are copied one at a time because the bitmap's stride can be wider than
            // Width × 4, while the decoded pixels are packed at exactly four bytes each.
            for (var y = 0; y < im.Height; y++)
                System.Runtime.InteropServices.Marshal.Copy(im.Bgra, y * im.Width * 4, d.Scan0 + y * d.Stride, im.Width * 4);
            b.UnlockBits(d);
            // JPEG has no alpha, so the photo is drawn onto white and any transparent parts come
            // out white.
            using var flat = new Bitmap(im.Width, im.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(flat)) { g.Clear(Color.White); g.DrawImage(b, 0, 0, im.Width, im.Height); }
            using var s = new MemoryStream();
            flat.Save(s, System.Drawing.Imaging.ImageFormat.Jpeg);
            return Convert.ToBase64String(s.ToArray());
        }
        catch (Exception) { return null; }
    }
}
