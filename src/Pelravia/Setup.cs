namespace Pelravia;

interface ISetupProbe
{
	Task<CheckResult> BluetoothAsync();
	Task<(CheckResult, string)> PairedAsync();
	Task<CheckResult> MessagesAsync();
	Task<Shared.HistoryLoader.BackupStatus> BackupAsync();
	bool AppleDevicesInstalled { get; }
	Task OpenAppleDevicesAsync();
	void StartDiscovery(Action<PhoneCandidate> found);
	void StopDiscovery();
	Task<string> PairAsync(PhoneCandidate phone, Func<string, Task<bool>> confirmPin);
}
