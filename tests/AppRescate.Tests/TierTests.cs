/*
 * Checks how InstalledApp chooses its rescue tier and when it counts as having something to back
 * up.
 */
using AppRescate.Models;
using Xunit;

namespace AppRescate.Tests;

public class TierTests
{
    [Fact]
    public void OriginalInstallerComesFirstThenWingetThenSettings()
    {
        // A complete MSI places the program in the OriginalInstaller tier even though a winget Id
        // is also known.
        var msi = new InstalledApp { WingetId = "Contoso.App", Msi = new MsiPackageInfo { IsComplete = true } };
        Assert.Equal(RescueTier.OriginalInstaller, msi.Tier);

        var bundle = Path.GetTempFileName();
        var withId = new InstalledApp { BundleCachePath = bundle, WingetId = "Contoso.App" };
        var withoutId = new InstalledApp { BundleCachePath = bundle };
        Assert.Equal(RescueTier.OriginalInstaller, withId.Tier);
        Assert.Equal(RescueTier.OriginalInstaller, withoutId.Tier);
        // Once the bundle file is deleted, the tier of each app changes, so the tier follows
        // whether the file exists whenever it is read.
        File.Delete(bundle);
        Assert.Equal(RescueTier.Winget, withId.Tier);
        Assert.Equal(RescueTier.SettingsOnly, withoutId.Tier);
    }

    [Fact]
    public void ASettingsOnlyAppCountsUntilItsSettingsAreKnown()
    {
        var app = new InstalledApp { Name = "Contoso Notes" };
        // Before its settings are looked up, an app with no installer still counts. Once
        // SettingsLoaded is true, only a found item makes it count.
        Assert.True(app.HasSomethingToBackup);
        app.SettingsLoaded = true;
        Assert.False(app.HasSomethingToBackup);
        app.Settings.Add(new SettingsItem { Path = "x" });
        Assert.True(app.HasSomethingToBackup);
    }
}
