/*
 * Provides thumbnail bitmaps for attachments, keyed by path, and loads them lazily. Get returns
 * null and starts a background load; Loaded fires once the bitmap, or null on failure, is stored,
 * so the UI can repaint and call Get again. At most three decodes run at once. Fresh decodes are
 * also saved as JPEG in a folder that lasts between runs. The in-memory cache keeps the last 400
 * finished entries and disposes older bitmaps. The collections have no locks, so Get and the code
 * after the awaits in LoadAsync must run on one thread.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Pelravia.Shared;

namespace Pelravia;

sealed class ThumbCache
{
    public const int MaxSide = 520;

    /// Where thumbnails are cached between runs.
    private static readonly string DiskDir = Path.Combine(AppData.Dir, "thumbs");

    /// <summary>
    /// A null value records a failed load. Sizes are stored separately and never trimmed, so SizeOf
    /// still answers after a bitmap is evicted.
    /// </summary>
    private readonly Dictionary<string, Bitmap?> done = new();
    private readonly HashSet<string> loading = new();
    private readonly Queue<string> order = new();
    private readonly SemaphoreSlim decoders = new(3, 3);
    private readonly Dictionary<string, Size> sizes = new();

    public event Action? Loaded;

    public bool Failed(Attachment a) => done.TryGetValue(a.Path!, out var b) && b is null;

    /// The thumbnail's size once it has loaded.
    public Size? SizeOf(Attachment a)
        => sizes.TryGetValue(a.Path!, out var s) ? s : null;

    /// Null until ready. The first call starts loading it in the background.
    public Bitmap? Get(Attachment a)
    {
        string path = a.Path!;
        if (done.TryGetValue(path, out var ready)) { return ready; }
        // Add returns false while a load for this path is already running, which stops duplicate
        // loads.
        if (loading.Add(path)) { _ = LoadAsync(a); }
        return null;
    }

    private async Task LoadAsync(Attachment a)
    {
        string path = a.Path!;
        Bitmap? bmp = null;
        await decoders.WaitAsync();
        // Any exception leaves bmp null, which is then recorded as a failure and not retried until
        // that entry is evicted.
        try { bmp = await Task.Run(() => Load(a)); }
        catch (Exception) { }
        finally { decoders.Release(); }
        loading.Remove(path);
        done[path] = bmp;
        if (bmp is not null) { sizes[path] = bmp.Size; }
        order.Enqueue(path);
        // Evicts in the order loads finished. An evicted path is loaded again on its next Get.
        while (order.Count > 400)
        {
            string old = order.Dequeue();
            if (done.Remove(old, out var b)) { b?.Dispose(); }
        }
        Loaded?.Invoke();
    }

    /// Disk cache first, then a fresh decode. Either way the reader gets a
    /// GdiPlus-owned copy.
    private static Bitmap Load(Attachment a)
    {
        // The disk entry is named after the attachment path's file name plus ".jpg".
        string cached = Path.Combine(DiskDir, Path.GetFileName(a.Path!) + ".jpg");
        if (File.Exists(cached))
        {
            using var fromDisk = new Bitmap(cached); // a bitmap opened from a file keeps the file locked
            // The copy is returned so the file lock is released when fromDisk is disposed.
            return new Bitmap(fromDisk);
        }

        // This blocks on the decode, which is acceptable because Load runs on a Task.Run worker.
        Thumbnails.Pixels p = Thumbnails.DecodeAsync(AttachmentFiles.Plain(a), MaxSide).GetAwaiter().GetResult();
        var copy = new Bitmap(p.Width, p.Height, PixelFormat.Format32bppArgb);
        var data = copy.LockBits(new Rectangle(0, 0, p.Width, p.Height), ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);
        for (int y = 0; y < p.Height; y++)
        { Marshal.Copy(p.Bgra, y * p.Width * 4, data.Scan0 + y * data.Stride, p.Width * 4); }
        copy.UnlockBits(data);

        try
        {
            Directory.CreateDirectory(DiskDir);
            using var flat = new Bitmap(p.Width, p.Height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(flat))
            { g.Clear(Color.White); g.DrawImage(copy, 0, 0, p.Width, p.Height); }
            flat.Save(cached, ImageFormat.Jpeg);
        }
        catch (Exception) { }
        return copy;
    }

    /// Hands the original file to the system viewer.
    public static void Open(Attachment a)
    {
        if (a.Path is null) { return; }
        string temp = Path.Combine(Path.GetTempPath(), "Pelravia");
        Directory.CreateDirectory(temp);
        // Splitting on invalid file-name characters and joining the pieces removes those
        // characters.
        string safe = string.Concat(a.Name.Split(Path.GetInvalidFileNameChars()));
        if (safe.Length == 0) { safe = "attachment"; }
        string file = Path.Combine(temp, Path.GetFileName(a.Path)[..8] + "-" + safe);
        // An existing copy is reused rather than copied again.
        if (!File.Exists(file)) { File.Copy(AttachmentFiles.Plain(a), file); }
        ShellCompat.Open(file);
    }
}
