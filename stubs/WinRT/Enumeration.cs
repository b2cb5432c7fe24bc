// Stand-in for Windows' device enumeration and pairing (WinRT, Windows.Devices.Enumeration).
// What it finds is the iPhone stand-in (see Bluetooth.cs): as the paired Bluetooth phone (PELRAVIA_IPHONE
// set), as a Bluetooth association endpoint with class Phone while it answers, and as the iPhone's USB
// device interface, enabled while it answers (starting the stand-in = plugging the phone in).
// Watchers look every two seconds and raise their events on a worker thread, as Windows does.
// Pairings are remembered in LocalApplicationData/WinRT-stand-in/paired.txt.
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

public enum DeviceInformationKind { Unknown = 0, DeviceInterface = 1, AssociationEndpoint = 5 }

public enum DeviceWatcherStatus { Created = 0, Started = 1, EnumerationCompleted = 2, Stopping = 3, Stopped = 4, Aborted = 5 }

[Flags]
public enum DevicePairingKinds : uint { None = 0, ConfirmOnly = 1, DisplayPin = 2, ProvidePin = 4, ConfirmPinMatch = 8 }

public enum DevicePairingProtectionLevel { Default = 0, None = 1, Encryption = 2, EncryptionAndAuthentication = 3 }

public enum DevicePairingResultStatus
{
    Paired = 0, AlreadyPaired = 3, ConnectionRejected = 4, AuthenticationTimeout = 7, AuthenticationFailure = 9,
    PairingCanceled = 14, RejectedByHandler = 17,
}

public sealed class DeviceInformation
{
    private DeviceInformation(string id, string name, Dictionary<string, object> properties)
    {
        Id = id;
        Name = name;
        Properties = properties;
        Pairing = new DeviceInformationPairing(new DeviceInformationCustomPairing(id));
    }

    public string Id { get; }

    public string Name { get; }

    public IReadOnlyDictionary<string, object> Properties { get; }

    public DeviceInformationPairing Pairing { get; }

    internal const string CodMajor = "System.Devices.Aep.Bluetooth.Cod.Major";
    internal const string InterfaceEnabled = "System.Devices.InterfaceEnabled";
    internal const string UsbDevice = "A5DCBF10-6530-11D2-901F-00C04FB951ED";

    internal static DeviceInformation? Phone() =>
        PairedIphone.Id is { } id ? new(id, PairedIphone.Name, new() { [CodMajor] = (byte)2 }) : null;   // major class Phone

    internal static DeviceInformation UsbInterface(bool enabled) =>
        new(UsbId, "Apple Mobile Device USB Device", new() { [InterfaceEnabled] = enabled });

    internal static string UsbId => $@"\\?\USB#VID_05AC&PID_12A8#{PairedIphone.Store("Udid")?.Replace("-", "")}#{{{UsbDevice.ToLowerInvariant()}}}";

    /// The devices the AQS selects: the paired phone for the paired-Bluetooth selector.
    public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter)
    {
        bool pairedPhones = aqsFilter.Contains(PairedIphone.BluetoothProtocol) && aqsFilter.Contains("IsPaired:=System.StructuredQueryType.Boolean#True");
        IReadOnlyList<DeviceInformation> found = pairedPhones && Phone() is { } phone ? [phone] : [];
        return Task.FromResult(found);
    }

    public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties) =>
        new(aqsFilter);

    /// <summary>
    /// Both overloads ignore additionalProperties and kind. The watcher reports only what its
    /// selector matches, with the fixed properties built in DeviceInformation rather than the ones
    /// asked for.
    /// </summary>
    public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) =>
        new(aqsFilter);
}

public sealed class DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object> properties)
{
    public string Id { get; } = id;

    public IReadOnlyDictionary<string, object> Properties { get; } = properties;
}

public sealed class DeviceWatcher
{
    private readonly string selector;
    private CancellationTokenSource? running;

    internal DeviceWatcher(string aqsFilter) => selector = aqsFilter;

    public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Updated;
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed;
    public event TypedEventHandler<DeviceWatcher, object?>? EnumerationCompleted;

    public DeviceWatcherStatus Status { get; private set; }

    public void Start()
    {
        if (Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted) throw new InvalidOperationException("The watcher is already started.");
        running = new CancellationTokenSource();
        Status = DeviceWatcherStatus.Started;
        _ = Task.Run(() => WatchAsync(running.Token));
    }

    /// <summary>
    /// Status goes straight to Stopped. Windows' watcher passes through Stopping and raises a
    /// Stopped event, and this stub has neither.
    /// </summary>
    public void Stop()
    {
        if (Status is not (DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)) throw new InvalidOperationException("The watcher isn't started.");
        running!.Cancel();
        Status = DeviceWatcherStatus.Stopped;
    }

    private async Task WatchAsync(CancellationToken stop)
    {
        bool usb = selector.IndexOf(DeviceInformation.UsbDevice, StringComparison.OrdinalIgnoreCase) >= 0;
        bool bluetooth = selector.Contains(PairedIphone.BluetoothProtocol);
        bool? was = null;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                bool up = (usb || bluetooth) && await PairedIphone.ReachableAsync(overBluetooth: !usb);
                if (stop.IsCancellationRequested) return;
                if (usb && was is null) Added?.Invoke(this, DeviceInformation.UsbInterface(up));
                else if (usb && up != was) Updated?.Invoke(this, new(DeviceInformation.UsbId, new Dictionary<string, object> { [DeviceInformation.InterfaceEnabled] = up }));
                else if (bluetooth && up && was != true && DeviceInformation.Phone() is { } phone) Added?.Invoke(this, phone);
                else if (bluetooth && !up && was == true) Removed?.Invoke(this, new(PairedIphone.Id!, new Dictionary<string, object>()));
                if (was is null)
                {
                    Status = DeviceWatcherStatus.EnumerationCompleted;
                    EnumerationCompleted?.Invoke(this, null);
                }
                was = up;
                await Task.Delay(2000, stop);
            }
        }
        catch (OperationCanceledException) { }
    }
}

/// <summary>
/// Windows' DeviceInformationPairing also has IsPaired, CanPair, ProtectionLevel and its own
/// PairAsync. Here, pairing goes only through Custom.
/// </summary>
public sealed class DeviceInformationPairing(DeviceInformationCustomPairing custom)
{
    public DeviceInformationCustomPairing Custom { get; } = custom;
}

public sealed class DeviceInformationCustomPairing(string deviceId)
{
    private static readonly string Remembered = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinRT-stand-in", "paired.txt");

    public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs>? PairingRequested;

    /// Pairs with a confirmation the handler gives (ConfirmPinMatch: the code the phone shows, as an iPhone pairs).
    public async Task<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel)
    {
        // minProtectionLevel is never read. Any id listed in the remembered file counts as
        // AlreadyPaired, even when that device no longer answers.
        if (File.Exists(Remembered) && File.ReadAllLines(Remembered).Contains(deviceId)) return new(DevicePairingResultStatus.AlreadyPaired);
        if (deviceId != PairedIphone.Id || !await PairedIphone.ReachableAsync()) return new(DevicePairingResultStatus.ConnectionRejected);
        if (!pairingKindsSupported.HasFlag(DevicePairingKinds.ConfirmPinMatch)) return new(DevicePairingResultStatus.AuthenticationFailure);

        var request = new DevicePairingRequestedEventArgs(DevicePairingKinds.ConfirmPinMatch, Random.Shared.Next(1000000).ToString("D6"));
        PairingRequested?.Invoke(this, request);
        if (!request.Deferred) request.Decided.TrySetResult(true);
        if (await Task.WhenAny(request.Decided.Task, Task.Delay(TimeSpan.FromSeconds(60))) != request.Decided.Task)
            return new(DevicePairingResultStatus.AuthenticationTimeout);
        if (!request.Accepted) return new(DevicePairingResultStatus.RejectedByHandler);

        Directory.CreateDirectory(Path.GetDirectoryName(Remembered)!);
        File.AppendAllLines(Remembered, [deviceId]);
        return new(DevicePairingResultStatus.Paired);
    }
}

public sealed class DevicePairingRequestedEventArgs(DevicePairingKinds pairingKind, string pin)
{
    public DevicePairingKinds PairingKind { get; } = pairingKind;

    public string Pin { get; } = pin;

    internal bool Accepted { get; private set; }

    internal bool Deferred { get; private set; }

    internal TaskCompletionSource<bool> Decided { get; } = new();

    /// <summary>
    /// Windows also offers an Accept that takes a PIN, and only the plain Accept exists here.
    /// </summary>
    public void Accept() => Accepted = true;

    public Deferral GetDeferral()
    {
        Deferred = true;
        return new Deferral(() => Decided.TrySetResult(true));
    }
}

/// <summary>
/// Windows' result also carries ProtectionLevelUsed. This one holds only the status.
/// </summary>
public sealed class DevicePairingResult(DevicePairingResultStatus status)
{
    public DevicePairingResultStatus Status { get; } = status;
}
