// Stand-in for Windows.Data.Pdf (PdfDocument, PdfPage, PdfPageRenderOptions), Windows.Storage.StorageFile,
// Windows.Storage.Streams.InMemoryRandomAccessStream and Windows.Foundation.Size, as PagePrinter calls them.
// Pages are read and drawn by Debian's poppler-utils: pdfinfo gives the page count and sizes, pdftoppm draws a page as PNG.

using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Windows.Foundation
{
    public struct Size
    {
        /// <summary>
        /// Negative sizes are kept as given here, unlike the .NET projection of
        /// Windows.Foundation.Size, whose constructor throws ArgumentOutOfRangeException for a
        /// negative width or height.
        /// </summary>
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        private StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
            => File.Exists(path) ? Task.FromResult(new StorageFile(path)) : throw new FileNotFoundException("The file doesn't exist.", path);
    }
}

namespace Windows.Storage.Streams
{
    internal sealed class InMemoryRandomAccessStream : StreamBacked
    {
        public InMemoryRandomAccessStream()
            : base(new MemoryStream())
        {
        }
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Foundation;
    using Windows.Storage;
    using Windows.Storage.Streams;

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
    }

    public sealed class PdfDocument
    {
        private readonly string path;
        private readonly List<Size> sizes;

        private PdfDocument(string path, List<Size> sizes)
        {
            this.path = path;
            this.sizes = sizes;
        }

        public uint PageCount => (uint)sizes.Count;

        public static async Task<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            using var info = new MemoryStream();
            await Poppler.RunAsync("pdfinfo", $"-f 1 -l {int.MaxValue} \"{file.Path}\"", info);
            // "Page    1 size: 612 x 792 pts (letter)": points, 72 to the inch; WinRT sizes are in 96ths.
            var sizes = Regex.Matches(Encoding.UTF8.GetString(info.ToArray()), @"^Page\s+\d+ size:\s+([\d.]+) x ([\d.]+) pts", RegexOptions.Multiline)
                .Cast<Match>()
                .Select(m => new Size(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 96 / 72,
                    double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 96 / 72))
                .ToList();
            return new PdfDocument(file.Path, sizes);
        }

        public PdfPage GetPage(uint pageIndex) => new(path, pageIndex, sizes[(int)pageIndex]);
    }

    public sealed class PdfPage : IDisposable
    {
        private readonly string path;
        private readonly uint index;

        internal PdfPage(string path, uint index, Size size)
        {
            this.path = path;
            this.index = index;
            Size = size;
        }

        public Size Size { get; }

        /// The page as a PNG, DestinationWidth pixels wide, written to the stream at its position.
        public Task RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
            => Poppler.RunAsync("pdftoppm", $"-png -f {index + 1} -l {index + 1} -scale-to-x {options.DestinationWidth} -scale-to-y -1 \"{path}\"",
                ((StreamBacked)outputStream).Stream);

        /// <summary>
        /// Nothing is released, since this stub holds no page open; WinRT's PdfPage.Dispose frees
        /// the page's resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    internal static class Poppler
    {
        /// Runs one of poppler-utils' tools and copies what it prints to the stream.
        public static async Task RunAsync(string tool, string arguments, Stream output)
        {
            var start = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(start)!;
            var errors = process.StandardError.ReadToEndAsync();
            await process.StandardOutput.BaseStream.CopyToAsync(output);
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new IOException($"{tool}: {(await errors).Trim()}");
        }
    }
}
