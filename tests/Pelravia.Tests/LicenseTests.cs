/*
 * Checks the trial clock in Licensing. A trial's start is kept both in trial.dat and in the
 * registry, and the tests check how long it runs. A status passed to the constructor can only
 * narrow what the stored trial allows, and activation answers are checked too. TrialStarted resets
 * both copies before writing a new start, so each test sets its own clock.
 */
using Microsoft.Win32;

namespace Pelravia.Tests;

public class LicenseTests
{
    /// <summary>A trial that started the given days ago: its start is written where Licensing reads
    /// it, the settings folder (TestSetup's) and the registry (test.runsettings' home).</summary>
    static void TrialStarted(int daysAgo)
    {
        // Stops unless the Personal folder lies under the temp path, so trial data stays in the
        // test home.
        Assert.StartsWith(Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/");
        File.Delete(Path.Combine(AppData.Dir, "trial.dat"));
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Pelravia"))
            key.DeleteValue("TrialStart", false);
        // LicenseStorage writes the start to the places Licensing reads.
        new LicenseStorage(AppData.Dir).TrialStart(DateTimeOffset.UtcNow.AddDays(-daysAgo));
    }

    [Fact]
    public void A_trial_started_15_days_ago_has_ended_even_with_its_file_deleted()
    {
        TrialStarted(15);
        var status = new Licensing().Status;
        Assert.Equal(LicenseKind.TrialEnded, status.Kind);
        Assert.False(status.CanSend);

        File.Delete(Path.Combine(AppData.Dir, "trial.dat"));      // the registry's copy still counts
        Assert.Equal(LicenseKind.TrialEnded, new Licensing().Status.Kind);
    }

    [Fact]
    public void A_fixed_status_only_restricts_and_never_lets_an_ended_trial_send()
    {
        TrialStarted(15);
        // Passing Licensed, or a 12-day trial, still cannot send while the stored trial has ended.
        Assert.False(new Licensing(new LicenseStatus(LicenseKind.Licensed)).Status.CanSend);
        Assert.False(new Licensing(new LicenseStatus(LicenseKind.Trial, 12)).Status.CanSend);
        TrialStarted(3);
        Assert.Equal(LicenseKind.TrialEnded, new Licensing(new LicenseStatus(LicenseKind.TrialEnded)).Status.Kind);
        // With only 3 days gone, a passed TrialEnded is kept, but a passed Licensed still reads as
        // Trial.
        Assert.Equal(LicenseKind.Trial, new Licensing(new LicenseStatus(LicenseKind.Licensed)).Status.Kind);
    }

    [Fact]
    public void A_trial_started_3_days_ago_has_11_days_left_to_send()
    {
        TrialStarted(3);
        var status = new Licensing().Status;
        // Three days in leaves 11 days, and sending is allowed.
        Assert.Equal((LicenseKind.Trial, 11, true), (status.Kind, status.DaysLeft, status.CanSend));
        Assert.Equal("Free trial: 11 days left", status.Describe());
    }

    [Fact]
    public async Task Activation_refuses_an_empty_key_and_any_key_in_this_build()
    {
        var licensing = new Licensing();
        // A key of only spaces is asked for again. A real key gets the not-set-up answer, and no
        // key is kept.
        Assert.Equal("Enter your license key.", await licensing.ActivateAsync("   "));
        Assert.Equal("Licensing isn't set up in this build of Pelravia yet.", await licensing.ActivateAsync("PELR-AVIA-0000-1111"));
        Assert.Null(licensing.ActivatedKey);
    }
}
