// Stand-in for Windows' Radio (WinRT, Windows.Devices.Radios): the Bluetooth stand-ins (Bluetooth.cs) are
// one Bluetooth radio, switched on unless the environment variable PELRAVIA_BLUETOOTH says "off".
namespace Windows.Devices.Radios;

public enum RadioKind { Other = 0, WiFi = 1, MobileBroadband = 2, Bluetooth = 3, FM = 4 }

public enum RadioState { Unknown = 0, On = 1, Off = 2, Disabled = 3 }

public sealed class Radio
{
    private Radio(RadioKind kind, RadioState state) => (Kind, State) = (kind, state);

    public RadioKind Kind { get; }

    public RadioState State { get; }

    public static Task<IReadOnlyList<Radio>> GetRadiosAsync() =>
        Task.FromResult<IReadOnlyList<Radio>>([new Radio(RadioKind.Bluetooth, Off ? RadioState.Off : RadioState.On)]);

    /// The Bluetooth radio is switched off: no Bluetooth device answers (Bluetooth.cs).
    internal static bool Off => Environment.GetEnvironmentVariable("PELRAVIA_BLUETOOTH") == "off";
}
