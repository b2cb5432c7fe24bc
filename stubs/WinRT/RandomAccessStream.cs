// Stand-in for Windows.Storage.Streams.IRandomAccessStream and for the AsStreamForRead() of
// System.IO.WindowsRuntimeStreamExtensions (System.Runtime.WindowsRuntime.dll, which Mono lacks).
// Pdf.cs and Imaging.cs build their streams on it: each is a System.IO stream underneath.

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
        void Seek(ulong position);
    }

    /// The System.IO stream under a stand-in stream.
    internal abstract class StreamBacked : IRandomAccessStream
    {
        internal StreamBacked(Stream stream)
        {
            Stream = stream;
        }

        internal Stream Stream { get; }

        public void Seek(ulong position) => Stream.Position = (long)position;

        public void Dispose() => Stream.Dispose();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// The same stream, read from where the WinRT stream stands.
        public static Stream AsStreamForRead(this global::Windows.Storage.Streams.IRandomAccessStream stream)
            => ((global::Windows.Storage.Streams.StreamBacked)stream).Stream;
    }
}
