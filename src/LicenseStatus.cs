namespace Pelravia;

/// <summary>Where the license stands: the trial and its days, a license, or a license that
/// needs an online check. Only a running trial and a license send texts.</summary>
internal sealed class LicenseStatus
{
    public LicenseStatus(LicenseKind kind, int? daysLeft = null, string? detail = null)
    {
        Kind = kind;
        DaysLeft = daysLeft;
        Detail = detail;
    }

    public LicenseKind Kind { get; }
    public int? DaysLeft { get; }
    public string? Detail { get; }

    /// <summary>Sending, scheduled texts and auto-replies; reading and searching always work.</summary>
    public bool CanSend => Kind == LicenseKind.Licensed || (Kind == LicenseKind.Trial && DaysLeft > 0);

    /// <summary>The status in a few words, as the status bar shows it.</summary>
    public string Describe() => Kind switch
    {
        LicenseKind.Trial => DaysLeft == 1 ? "Free trial: 1 day left" : $"Free trial: {DaysLeft} days left",
        LicenseKind.TrialEnded => "Free trial ended: sending needs a license",
        LicenseKind.Licensed => Detail is null ? "Licensed" : "Licensed: " + Detail,
        _ => Detail ?? "License needs to be checked online"
    };
}
