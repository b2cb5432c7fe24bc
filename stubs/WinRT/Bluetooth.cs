// Stand-in for Windows' BluetoothDevice and RFCOMM service lookup (WinRT, Windows.Devices.Bluetooth(.Rfcomm)).
// The one paired phone is the iPhone stand-in (stubs/iPhone), reached over TCP at the "host:port" that the
// environment variable PELRAVIA_IPHONE gives; unset = no paired phone. It offers MAP (MAS) and PBAP (PSE)
// on that one port; its name is the "Name" in its store (PELRAVIA_IPHONE_STORE, as stubs/iPhone reads it).
using System.Net.Sockets;
using System.Text.Json;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached = 0, Uncached = 1 }

    public enum BluetoothError { Success = 0, RadioNotAvailable = 1, ResourceInUse = 2, DeviceNotConnected = 3, OtherError = 4 }

    public sealed class BluetoothDevice : IDisposable
    {
        private BluetoothDevice(string name) => Name = name;

        public string Name { get; }

        /// AQS for Bluetooth devices, paired or not.
        public static string GetDeviceSelectorFromPairingState(bool pairingState) =>
            $"System.Devices.Aep.ProtocolId:=\"{PairedIphone.BluetoothProtocol}\" AND System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#{(pairingState ? "True" : "False")}";

        /// The device with that id, or null.
        public static Task<BluetoothDevice?> FromIdAsync(string deviceId) =>
            Task.FromResult(deviceId == PairedIphone.Id ? new BluetoothDevice(PairedIphone.Name) : null);

        /// The device's RFCOMM services with that id. Uncached asks the device, so an unreachable one answers DeviceNotConnected.
        public async Task<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId, BluetoothCacheMode cacheMode)
        {
            if (PairedIphone.Address is not var (host, port)) return new(BluetoothError.DeviceNotConnected, []);
            if (cacheMode == BluetoothCacheMode.Uncached && !await PairedIphone.ReachableAsync()) return new(BluetoothError.DeviceNotConnected, []);
            return new(BluetoothError.Success, PairedIphone.Services.Contains(serviceId.Uuid)
                ? [new RfcommDeviceService(new HostName(host), port.ToString())]
                : []);
        }

        public void Dispose() { }
    }

    /// The iPhone stand-in as this PC's paired phone.
    internal static class PairedIphone
    {
        internal const string BluetoothProtocol = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}";

        /// MAP's message access service and PBAP's phone book server.
        internal static readonly Guid[] Services = [new("00001132-0000-1000-8000-00805f9b34fb"), new("0000112f-0000-1000-8000-00805f9b34fb")];

        internal static (string Host, int Port)? Address
        {
            get
            {
                var setting = Environment.GetEnvironmentVariable("PELRAVIA_IPHONE");
                int colon = setting?.LastIndexOf(':') ?? -1;
                if (colon <= 0 || !int.TryParse(setting![(colon + 1)..], out int port)) return null;
                return (setting[..colon], port);
            }
        }

        internal static string? Id => Address is var (host, port) ? $"Bluetooth#Bluetooth{host}:{port}" : null;

        internal static string Name => Store("Name") ?? "iPhone";

        /// A value from the stand-in's store, null when unreadable.
        internal static string? Store(string key)
        {
            var path = Environment.GetEnvironmentVariable("PELRAVIA_IPHONE_STORE") is { Length: > 0 } set
                ? set
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".iphone-standin", "store.json");
            try
            {
                using var json = JsonDocument.Parse(File.ReadAllText(path));
                return json.RootElement.TryGetProperty(key, out var v) ? v.GetString() : null;
            }
            catch (Exception) { return null; }
        }

        /// Whether the stand-in answers (in range, in Bluetooth terms); over Bluetooth, not with the radio off.
        internal static async Task<bool> ReachableAsync(bool overBluetooth = true)
        {
            if (Address is not var (host, port) || overBluetooth && Radios.Radio.Off) return false;
            using var client = new TcpClient();
            try
            {
                var connect = client.ConnectAsync(host, port);
                return await Task.WhenAny(connect, Task.Delay(2000)) == connect && client.Connected;
            }
            catch (Exception) { return false; }
        }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommServiceId
    {
        private RfcommServiceId(Guid uuid) => Uuid = uuid;

        public Guid Uuid { get; }

        public static RfcommServiceId FromUuid(Guid uuid) => new(uuid);
    }

    public sealed class RfcommDeviceService(HostName connectionHostName, string connectionServiceName)
    {
        public HostName ConnectionHostName { get; } = connectionHostName;

        public string ConnectionServiceName { get; } = connectionServiceName;
    }

    public sealed class RfcommDeviceServicesResult(BluetoothError error, IReadOnlyList<RfcommDeviceService> services)
    {
        public BluetoothError Error { get; } = error;

        public IReadOnlyList<RfcommDeviceService> Services { get; } = services;
    }
}
