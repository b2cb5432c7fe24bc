namespace Pelravia;

/// <summary>
/// The license keys are sold and checked by Polar (polar.sh).
/// </summary>
internal sealed class Licensing {
    /// <summary>
    /// A stored key counts as licensed only within OfflineGrace of its last successful check, and
    /// RecheckAfter is shorter, so an online PC is rechecked several times before that limit is
    /// reached.
    /// </summary>
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);
    public static readonly TimeSpan RecheckAfter = TimeSpan.FromDays(7);
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);

    private readonly ILicenseServer server;
    private readonly LicenseStorage storage;
    private readonly LicenseStatus? fixedStatus;

    public event Action? StatusChanged;

    public Licensing(LicenseStatus? fixedStatus = null) {
        this.fixedStatus = fixedStatus;
        storage = new LicenseStorage(AppData.Dir);
        var granting = ProductInfo.PolarBenefitIds.Select(Guid.Parse).ToArray();
        server = new PolarServer(PolarServer.CreateHttpClient(), Guid.Parse("00000000-0000-0000-0000-000000000000"), granting);
    }

    /// <summary>A fixed status (for screenshots) may only restrict: it never sends where the real one can't.</summary>
    public LicenseStatus Status {
        get {
            var real = StoredStatus();
            // The fixed status is used only when it is not Licensed and does not report CanSend
            // while the real status can't; otherwise the real status wins.
            return fixedStatus is { Kind: not LicenseKind.Licensed } f && (!f.CanSend || real.CanSend) ? f : real;
        }
    }

    private LicenseStatus StoredStatus() {
        {
            var now = DateTimeOffset.UtcNow;
            var stored = storage.Load();
            if (stored is not null) {
                // Past the grace period the key stays saved but stops counting until a check gets
                // an answer. The "30 days" in this message has to match OfflineGrace.
                if (now - stored.LastValidatedAt > OfflineGrace)
                    return new LicenseStatus(LicenseKind.CheckNeeded, null,
                        "Pelravia couldn't confirm your license for 30 days. Connect to the internet and it checks again.");
                return new LicenseStatus(LicenseKind.Licensed, null,
                    string.IsNullOrEmpty(stored.CustomerName) ? Mask(stored.Key) : stored.CustomerName);
            }
            // Ceiling rounds partial days up: 13.2 days left shows 14, and 0.1 days shows 1. The
            // trial ends at zero, not at "0 days left".
            var left = TrialLength - (now - storage.TrialStart(now));
            return left > TimeSpan.Zero
                ? new LicenseStatus(LicenseKind.Trial, (int)Math.Ceiling(left.TotalDays), null)
                : new LicenseStatus(LicenseKind.TrialEnded, null, null);
        }
    }

    /// <summary>
    /// A fixed Licensed status shows a demo key without reading storage. Every other case shows the
    /// real saved key, masked.
    /// </summary>
    public string? ActivatedKey => fixedStatus?.Kind switch {
        LicenseKind.Licensed => "DEMO…KEY1",
        _ => storage.Load() is { } stored ? Mask(stored.Key) : null
    };

    public int? ActivationLimit => storage.Load()?.ActivationLimit;

    /// <summary>What Polar calls this computer.</summary>
    private static string InstanceName =>
        Environment.MachineName + " (" + Environment.UserName + ")";

    /// <summary>null on success, otherwise what to tell the person.</summary>
    public async Task<string?> ActivateAsync(string key) {
        key = key.Trim();
        if (key.Length == 0)
            return "Enter your license key.";
        if (fixedStatus is not null)
            return "This is the demo: nothing is activated.";
        var result = await server.ActivateAsync(key, InstanceName, CancellationToken.None);
        // A success without an instance id counts as a failure, because deactivating and
        // validating both need that id.
        if (!result.Success || result.InstanceId is null) {
            Program.Log("license: activating " + Mask(key) + " failed" + (result.Unreachable ? " (unreachable)" : ""));
            return result.Error ?? "The license key wasn't accepted.";
        }
        var now = DateTimeOffset.UtcNow;
        // Activation counts as a validation, so the first recheck waits a full RecheckAfter.
        storage.Save(new StoredLicense(key, result.InstanceId, now, now, result.CustomerName, result.ActivationLimit));
        Program.Log("license: activated " + Mask(key));
        StatusChanged?.Invoke();
        return null;
    }

    /// <summary>null once this computer is off the license, otherwise what to
    /// tell the person.</summary>
    public async Task<string?> DeactivateAsync() {
        if (fixedStatus is not null || storage.Load() is not { } stored)
            return null;
        var result = await server.DeactivateAsync(stored.Key, stored.InstanceId, CancellationToken.None);
        // Only an unreachable server keeps the key. Any answer, including a refusal, removes it
        // from this PC.
        if (result.Unreachable)
            return result.Error;
        storage.Delete();
        Program.Log("license: removed " + Mask(stored.Key) + " from this PC");
        StatusChanged?.Invoke();
        return null;
    }

    /// <summary>Weekly check for a key that's saved here. A checker that can't
    /// reach Polar doesn't count, so a license keeps working on a PC that's
    /// offline or behind a firewall. Only when an actual answer says the key
    /// isn't good does the key come out.</summary>
    public async Task RefreshAsync() {
        if (fixedStatus is not null || storage.Load() is not { } stored)
            return;
        // Inside the recheck window there is no network call at all.
        if (DateTimeOffset.UtcNow - stored.LastValidatedAt < RecheckAfter)
            return;
        var result = await server.ValidateAsync(stored.Key, stored.InstanceId, CancellationToken.None);
        // LastValidatedAt is left unchanged, so a PC that stays offline reaches CheckNeeded after
        // OfflineGrace without losing the key.
        if (result.Unreachable)
            return;
        if (result.Success)
            storage.Save(stored with {
                LastValidatedAt = DateTimeOffset.UtcNow,
                CustomerName = result.CustomerName ?? stored.CustomerName,
                ActivationLimit = result.ActivationLimit ?? stored.ActivationLimit
            });
        else {
            storage.Delete();
            Program.Log("license: weekly check refused " + Mask(stored.Key) + "; removed");
        }
        // Raised after both a renewal and a removal, but never on the early returns.
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// Only the first and last four characters are shown, so "ABCD1234EFGH" becomes "ABCD…EFGH".
    /// Keys of 8 characters or fewer show only the ellipsis, so none of the key leaks into logs or
    /// the UI.
    /// </summary>
    private static string Mask(string key) =>
        key.Length > 8 ? key[..4] + "…" + key[^4..] : "…";
}
