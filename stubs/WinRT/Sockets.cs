// Stand-in for Windows' HostName and StreamSocket (WinRT, Windows.Networking(.Sockets)): an RFCOMM
// connection here is a TCP connection to the host and port the Bluetooth stand-ins give for the
// iPhone stand-in (see Bluetooth.cs).
using System.Net.Sockets;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName(string hostName)
    {
        public string CanonicalName { get; } = hostName;
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel
    {
        PlainSocket = 0,
        BluetoothEncryptionAllowNullAuthentication = 3,
    }

    public sealed class StreamSocket : IDisposable
    {
        private readonly TcpClient client = new();
        private SocketStream? streams;

        public IInputStream InputStream => Streams;

        public IOutputStream OutputStream => Streams;

        private SocketStream Streams => streams ?? throw new InvalidOperationException("The socket isn't connected.");

        /// Connects to remoteServiceName (a port number) on remoteHostName.
        public async Task ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel)
        {
            await client.ConnectAsync(remoteHostName.CanonicalName, int.Parse(remoteServiceName));
            streams = new SocketStream(client.GetStream());
        }

        public void Dispose() => client.Close();
    }
}
