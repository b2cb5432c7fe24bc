/*
 * Runs the setup wizard's live checks (Bluetooth radio, a paired phone, message access, backup,
 * the Apple Devices app) and its scan-then-pair flow behind one interface. RealProbe answers from
 * the Windows Bluetooth, device and package stacks. DemoProbe answers from scripted values that
 * change as it is called. RealProbe keeps at most one device watcher alive between StartDiscovery
 * and StopDiscovery, and its PairAsync needs a candidate produced by its own scan, because it
 * reads the DeviceInformation carried in Info.
 */
using System.Diagnostics;
using Pelravia.Shared;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using Windows.Management.Deployment;

namespace Pelravia;

/// <summary>A phone found by the setup wizard's scan.</summary>
internal sealed record PhoneCandidate(string Id, string Name, object Info)
{
	/// <summary>
	/// Only the name is returned, so anything that shows the record as text shows the phone's name
	/// rather than every member.
	/// </summary>
	public override string ToString() => Name;
}

/// <summary>The wizard's live checks. An interface so the form can run against a fake when previewing UI.</summary>
internal interface ISetupProbe
{
	Task<CheckResult> BluetoothAsync();
	/// <summary>
	/// Phone is the matched device's name when the check is Ok, and null otherwise.
	/// </summary>
	Task<(CheckResult Check, string? Phone)> PairedAsync();
	Task<CheckResult> MessagesAsync();
	Task<HistoryLoader.BackupStatus> BackupAsync();
	bool AppleDevicesInstalled { get; }
	Task OpenAppleDevicesAsync();
	/// <summary>
	/// The callback may run on a background thread in both implementations, so a caller that
	/// updates UI from it must marshal first.
	/// </summary>
	void StartDiscovery(Action<PhoneCandidate> found);
	void StopDiscovery();
	Task<string?> PairAsync(PhoneCandidate phone, Func<string, Task<bool>> confirmPin);
}

/// <summary>Real checks, via Windows' Bluetooth stack and the Shared library.</summary>
internal sealed class RealProbe : ISetupProbe
{
	public async Task<CheckResult> BluetoothAsync()
	{
		// Only Bluetooth radios count. One that is on is enough: with two adapters, one off and
		// one on, the result is Ok.
		var radios = (await Radio.GetRadiosAsync()).Where(r => r.Kind == RadioKind.Bluetooth).ToList();
		if (radios.Count == 0)
			return new(CheckState.Problem, "This PC has no working Bluetooth. Plug in a USB Bluetooth adapter (for example a TP-Link UB500), wait a few seconds for Windows to set it up, then this check runs again by itself.");
		if (radios.All(r => r.State != RadioState.On))
			return new(CheckState.Action, "Bluetooth is turned off. Click Open Bluetooth settings and switch Bluetooth on.");

		return new(CheckState.Ok, "Bluetooth is on.");
	}

	private static readonly Guid MasUuid = new("00001132-0000-1000-8000-00805f9b34fb");

	public async Task<(CheckResult Check, string? Phone)> PairedAsync()
	{
		// Paired devices are tried in enumeration order, and the first one offering an RFCOMM
		// service with MasUuid wins. Cached mode can answer from service records Windows already
		// holds, without reaching the phone.
		foreach (var info in await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromPairingState(true)))
		{
			// Each device is disposed at the end of its own iteration, including the one whose
			// name is returned.
			using var device = await BluetoothDevice.FromIdAsync(info.Id);
			if (device == null) continue;
			var services = await device.GetRfcommServicesForIdAsync(
				RfcommServiceId.FromUuid(MasUuid), BluetoothCacheMode.Cached);
			if (services.Error == BluetoothError.Success && services.Services.Count > 0)
				return (new(CheckState.Ok, $"{device.Name} is paired with this PC."), device.Name);
		}
		return (new(CheckState.Action, "No iPhone is paired with this PC yet."), null);
	}

	public async Task<CheckResult> MessagesAsync()
	{
		try
		{
			// A successful connect plus a one-message inbox listing is taken as proof of access.
			// await using closes the connection on both the success path and the exception paths.
			await using var map = await MapClient.ConnectAsync();
			await map.ListAsync("inbox", 1);
			return new(CheckState.Ok, $"Connected. Pelravia can read and send texts through {map.DeviceName}.");
		}
		catch (InvalidOperationException ex) when (ex.InnerException is ObexException)
		{
			return new(CheckState.Action, "Waiting for you to allow it on the iPhone (Show Notifications).");
		}
		catch (Exception ex)
		{
			// The Phone Link process check only chooses the hint. TrimEnd avoids a doubled full
			// stop, so "Timed out." becomes "...: Timed out.".
			var busy = Process.GetProcessesByName("PhoneExperienceHost").Length > 0;
			return new(CheckState.Problem,
				$"Can't reach the iPhone's messages yet: {ex.Message.TrimEnd('.')}."
				+ (busy
					? " Phone Link is running and may be holding the connection: close it, or unlink the iPhone in Phone Link."
					: " Keep the iPhone nearby and unlocked."));
		}
	}

	/// <summary>
	/// CheckBackup runs on a pool thread so that its synchronous work doesn't block the caller.
	/// </summary>
	public Task<HistoryLoader.BackupStatus> BackupAsync() => Task.Run(HistoryLoader.CheckBackup);

	private static Package? AppleDevices()
	{
		// The first package whose name contains "AppleDevices", ignoring case, is used. Any
		// exception makes the result null, so the app reads as not installed.
		try { return new PackageManager().FindPackagesForUser("").FirstOrDefault(p => p.Id.Name.Contains("AppleDevices", StringComparison.OrdinalIgnoreCase)); }
		catch (Exception) { return null; } // a non-admin account can be refused the package listing
	}

	/// <summary>
	/// The package list is queried again on every read of this property.
	/// </summary>
	public bool AppleDevicesInstalled => AppleDevices() != null;

	public async Task OpenAppleDevicesAsync()
	{
		// Starting apps is always asynchronous: LaunchAsync's bool says whether Windows took the request,
		// not whether the UI is up.
		var package = AppleDevices();
		if (package == null) return;
		var entries = await package.GetAppListEntriesAsync();
		// Only the first app entry is launched. A package with no entries does nothing.
		if (entries.Count > 0) await entries[0].LaunchAsync();
	}

	public void StartDiscovery(Action<PhoneCandidate> found)
	{
		// Any earlier scan is stopped first, so only one watcher ever exists.
		StopDiscovery();
		// Watches unpaired association endpoints and asks for the major device class so that Added
		// can filter on it.
		watcher = DeviceInformation.CreateWatcher(
			BluetoothDevice.GetDeviceSelectorFromPairingState(false),
			["System.Devices.Aep.Bluetooth.Cod.Major"],
			DeviceInformationKind.AssociationEndpoint);

		watcher.Added += (_, info) =>
		{
			// A missing class property counts as not phone class rather than failing.
			var cod = info.Properties.TryGetValue("System.Devices.Aep.Bluetooth.Cod.Major", out var v) ? v : null;
			bool phoneClass = cod is not null && Convert.ToInt32(cod) == 2; // major class Phone
			// The name must not be blank. Either a Phone major class or "phone" anywhere in the
			// name qualifies, so "My iPhone" passes even without a class.
			if (!string.IsNullOrWhiteSpace(info.Name) && (phoneClass || info.Name.Contains("phone", StringComparison.OrdinalIgnoreCase)))
				found(new PhoneCandidate(info.Id, info.Name, info));
		};
		watcher.Start();
	}

	public void StopDiscovery()
	{
		if (watcher is null) return;
		try
		{
			// Stop is only called in these two states. In every case the field is cleared, so a
			// later StartDiscovery begins fresh.
			if (watcher.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)
				watcher.Stop();
		}
		catch (Exception) { } // already stopped
		watcher = null;
	}

	private DeviceWatcher? watcher;

	public async Task<string?> PairAsync(PhoneCandidate phone, Func<string, Task<bool>> confirmPin)
	{
		// DemoProbe candidates carry null Info and end up here.
		if (phone.Info is not DeviceInformation info) return "That phone isn't available any more. Search again.";
		var custom = info.Pairing.Custom;

		void Handle(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs a)
		{
			// The event arrives on a worker thread where a dialog can't run. Hold a deferral and take the
			// decision from a pool thread.
			var deferral = a.GetDeferral();
			// Completing the deferral in finally releases Windows even if confirmPin throws or
			// returns false. Without an Accept, the request isn't approved.
			_ = Task.Run(async () =>
			{
				try
				{
					// A request Windows confirms without a shown PIN is accepted silently.
					if (a.PairingKind == DevicePairingKinds.ConfirmOnly)
					{
						a.Accept();
						return;
					}
					if (await confirmPin(a.Pin)) a.Accept();
				}
				finally { deferral.Complete(); }
			});
		}

		// The handler is attached before pairing starts and removed in finally, so repeated
		// PairAsync calls don't stack handlers.
		custom.PairingRequested += Handle;
		try
		{
			var result = await custom.PairAsync(
				DevicePairingKinds.DisplayPin | DevicePairingKinds.ConfirmOnly | DevicePairingKinds.ConfirmPinMatch,
				DevicePairingProtectionLevel.Default);

			// null means success. Every other status maps to a user-facing message, and unlisted
			// statuses include the enum name.
			return result.Status switch
			{
				DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired => null,
				DevicePairingResultStatus.ConnectionRejected or DevicePairingResultStatus.AuthenticationTimeout
					  => "The iPhone didn't answer in time. Keep its Settings > Bluetooth screen open, search again and tap Pair on the iPhone.",
				DevicePairingResultStatus.AuthenticationFailure or DevicePairingResultStatus.PairingCanceled or DevicePairingResultStatus.RejectedByHandler
					  => "Pairing was cancelled, or the codes didn't match. Search again to retry.",
				_ => $"Pairing didn't work ({result.Status}). Search again, or use Windows Bluetooth settings instead.",
			};
		}
		finally { custom.PairingRequested -= Handle; }
	}
}

/// <summary>Fake checks that move along over a few seconds, for previewing the wizard.</summary>
internal sealed class DemoProbe : ISetupProbe
{
	/// <summary>
	/// Counts calls to MessagesAsync: the first two return Action, and the third and later return
	/// Ok.
	/// </summary>
	private int messageChecks;
	/// <summary>
	/// Set by PairAsync and read by PairedAsync, so the paired check flips after a demo pairing.
	/// </summary>
	private bool paired;

	public Task<CheckResult> BluetoothAsync() => Task.FromResult(new CheckResult(CheckState.Ok, "Bluetooth is on."));

	public Task<(CheckResult Check, string? Phone)> PairedAsync() => Task.FromResult(
		paired ? (new CheckResult(CheckState.Ok, "Demo iPhone is paired with this PC."), "Demo iPhone")
			   : (new CheckResult(CheckState.Action, "No iPhone is paired with this PC yet."), null));

	public Task<CheckResult> MessagesAsync() => Task.FromResult(
		++messageChecks < 3 ? new CheckResult(CheckState.Action, "Waiting for you to allow it on the iPhone (Show Notifications).")
							: new CheckResult(CheckState.Ok, "Connected. Pelravia can read and send texts through Demo iPhone."));

	public Task<HistoryLoader.BackupStatus> BackupAsync() => Task.FromResult(
		new HistoryLoader.BackupStatus(null, null, false, false));

	public bool AppleDevicesInstalled => false;
	public Task OpenAppleDevicesAsync() => Task.CompletedTask;

	/// <summary>
	/// Returns at once. About 1.5 seconds later, two candidates with null Info are reported from a
	/// continuation.
	/// </summary>
	public void StartDiscovery(Action<PhoneCandidate> found) => Task.Delay(1500).ContinueWith(_ =>
	{
		found(new PhoneCandidate("1", "Demo iPhone", null!));
		found(new PhoneCandidate("2", "Sam's iPhone", null!));
	});

	public void StopDiscovery() { }

	/// <summary>
	/// Declining the fixed PIN returns the cancel message. Confirming it marks the demo as paired
	/// after a short delay.
	/// </summary>
	public async Task<string?> PairAsync(PhoneCandidate phone, Func<string, Task<bool>> confirmPin)
	{
		if (!await confirmPin("482913")) return "Pairing was cancelled, or the codes didn't match. Search again to retry.";
		await Task.Delay(800);
		paired = true;
		return null;
	}
}
