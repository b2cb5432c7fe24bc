// Stand-in for Windows' DataReader, DataWriter, IInputStream and IOutputStream (WinRT,
// Windows.Storage.Streams) over a StreamSocket: the bytes go through the socket's System.IO stream.
// LoadAsync keeps WinRT's Partial semantics and its cancellation through AsTask(ct).
namespace Windows.Storage.Streams;

public enum InputStreamOptions { None = 0, Partial = 1, ReadAhead = 2 }

public interface IInputStream : IDisposable { }

public interface IOutputStream : IDisposable { }

/// The System.IO stream under a socket's input and output.
internal sealed class SocketStream(Stream stream) : IInputStream, IOutputStream
{
    internal Stream Stream { get; } = stream;

    public void Dispose() => Stream.Dispose();
}

public sealed class DataReader
{
    private readonly Stream stream;
    private readonly List<byte> fetched = [];   // read off the stream; the first `loaded` bytes are loaded
    private readonly byte[] chunk = new byte[8192];
    private int loaded;
    private Task<int>? pending;                 // a read a cancelled load left running: the next load takes its bytes

    public DataReader(IInputStream inputStream) => stream = ((SocketStream)inputStream).Stream;

    public InputStreamOptions InputStreamOptions { get; set; }

    /// Loads up to count bytes (Partial: returns once any are there; otherwise all of them). 0 = the stream ended.
    public Task<uint> LoadAsync(uint count)
    {
        var cancel = new CancellationTokenSource();
        var load = LoadCoreAsync((int)count, cancel.Token);
        Foundation.Cancellable.Track(load, cancel);
        return load;
    }

    private async Task<uint> LoadCoreAsync(int count, CancellationToken token)
    {
        int took = 0;
        do
        {
            if (fetched.Count == loaded)
            {
                pending ??= stream.ReadAsync(chunk, 0, chunk.Length);
                var stop = new TaskCompletionSource<int>();
                using (token.Register(() => stop.TrySetCanceled()))
                    await Task.WhenAny(pending, stop.Task);
                token.ThrowIfCancellationRequested();
                int n = await pending;
                pending = null;
                if (n == 0) break;
                fetched.AddRange(chunk.Take(n));
            }
            int take = Math.Min(count - took, fetched.Count - loaded);
            loaded += take;
            took += take;
        }
        while (InputStreamOptions != InputStreamOptions.Partial && took < count);
        return (uint)took;
    }

    /// Fills value with loaded bytes.
    public void ReadBytes(byte[] value)
    {
        if (value.Length > loaded) throw new InvalidOperationException("The operation attempted to access data outside the valid range");
        fetched.CopyTo(0, value, 0, value.Length);
        fetched.RemoveRange(0, value.Length);
        loaded -= value.Length;
    }
}

public sealed class DataWriter
{
    private readonly Stream stream;
    private readonly List<byte> buffered = [];

    public DataWriter(IOutputStream outputStream) => stream = ((SocketStream)outputStream).Stream;

    public void WriteBytes(byte[] value) => buffered.AddRange(value);

    /// Sends what was written; the count sent.
    public async Task<uint> StoreAsync()
    {
        var bytes = buffered.ToArray();
        buffered.Clear();
        await stream.WriteAsync(bytes, 0, bytes.Length);
        await stream.FlushAsync();
        return (uint)bytes.Length;
    }
}
