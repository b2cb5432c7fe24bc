/*
 * Renders each PDF page into encoded image bytes held in memory, then prints them through the
 * PrintDocument event cycle. LoadAsync must complete first; OnBeginPrint fixes the page order from
 * Only and resets a cursor that OnPrintPage advances by one page per call.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace Pelravia;

/// Renders a PDF's pages to images and prints each one scaled to fit the page.
internal sealed class PagePrinter : PrintDocument
{
    private List<byte[]> pages = new();
    private List<int> order = [];
    private int next;

    /// The pages to print, in order; all of them when unset.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public List<int>? Only { get; set; }

    public async Task LoadAsync(string pdfPath, int dpi = 200)
    {
        var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(
            await Windows.Storage.StorageFile.GetFileFromPathAsync(pdfPath));
        var loaded = new List<byte[]>();
        for (uint i = 0; i < document.PageCount; i++)
        {
            using var page = document.GetPage(i);
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            // Page size is in 1/96-inch units, so width × dpi / 96 gives pixels: an 816-wide page
            // at 200 dpi renders 1700 pixels wide.
            await page.RenderToStreamAsync(stream, new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = (uint)(page.Size.Width * dpi / 96d),
            });
            using var copy = new MemoryStream();
            stream.Seek(0);
            await stream.AsStreamForRead().CopyToAsync(copy);
            loaded.Add(copy.ToArray());
        }
        // Assigned only after every page has rendered, so a load that throws part-way keeps the
        // earlier pages.
        pages = loaded;
    }

    public int PageCount => pages.Count;
    public Bitmap Page(int i) => new(new MemoryStream(pages[i]));

    protected override void OnBeginPrint(PrintEventArgs e)
    {
        next = 0;
        // Indices in Only are used as given and must lie within the loaded pages.
        order = Only ?? [.. Enumerable.Range(0, pages.Count)];
        base.OnBeginPrint(e);
    }

    protected override void OnPrintPage(PrintPageEventArgs e)
    {
        if (next >= order.Count) { e.HasMorePages = false; return; }
        using var bitmap = new Bitmap(new MemoryStream(pages[order[next]]));
        var g = e.Graphics!;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        var bounds = e.PageBounds;
        // The smaller ratio fits the whole image while keeping its shape: 850×1100 bounds and a
        // 1700×2400 image give min(0.5, 0.458) = 0.458.
        var scale = Math.Min((float)bounds.Width / bitmap.Width, (float)bounds.Height / bitmap.Height);
        var width = bitmap.Width * scale;
        var height = bitmap.Height * scale;
        // Centred on the full sheet, then shifted back by the hard margins because drawing
        // coordinates start at the printable area's corner.
        g.DrawImage(bitmap, (bounds.Width - width) / 2 - e.PageSettings!.HardMarginX,
            (bounds.Height - height) / 2 - e.PageSettings.HardMarginY, width, height);
        e.HasMorePages = ++next < order.Count;
    }
}
