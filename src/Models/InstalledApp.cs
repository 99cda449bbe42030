/*
 * Holds one installed program and decides how it can be recovered. Its registry-style fields are
 * fixed at creation, while WingetId and Msi are set later; changing either re-announces Tier and
 * its texts. Display strings come from Loc.T, and RefreshTexts re-raises them for the app and each
 * SettingsItem.
 */
using AppRescate.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace AppRescate.Models;

/// <summary>
/// Cómo se recupera una app tras formatear:
///
///   1. Instalador MSI completo en caché, o instalador de bundle guardado
///                                      -> INSTALADOR ORIGINAL
///   2. Sin instalador propio y sí Id. de winget -> DESCARGABLE
///   3. Resto                           -> SÓLO AJUSTES
/// </summary>
public enum RescueTier
{
    OriginalInstaller,
    Winget,
    SettingsOnly
}

public sealed class InstalledApp : Observable
{
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string Publisher { get; init; } = "";
    public long EstimatedSizeKb { get; init; }
    public string InstallLocation { get; init; } = "";
    public string InstallDate { get; init; } = "";
    public string? ProductCode { get; init; }          // si existe -> MSI
    public bool IsMsi => ProductCode != null;
    public string DisplayIconPath { get; init; } = "";
    public string UninstallKeyPath { get; init; } = "";
    public bool IsPerUser { get; init; }              // bajo HKCU: viaja con el perfil, no con la máquina
    public string? BundleCachePath { get; init; }      // instalador de bundle guardado
    public string Website { get; init; } = "";         // se muestra en el resumen si sólo hay datos
    public bool HasWebsite => !string.IsNullOrWhiteSpace(Website);
    public bool HasNoWebsite => !HasWebsite;

    private string? _wingetId;
    public string? WingetId
    {
        get => _wingetId;
        // RefreshTier runs only when Set returns true, so the tier and summary bindings update
        // once a WingetId arrives.
        set { if (Set(ref _wingetId, value)) RefreshTier(); }
    }
    public string? WingetVersion { get; set; }

    private MsiPackageInfo? _msi;
    public MsiPackageInfo? Msi
    {
        get => _msi;
        // A new MsiPackageInfo can move the app to another tier, so the derived properties are
        // re-announced here as well.
        set { if (Set(ref _msi, value)) RefreshTier(); }
    }
    /// <summary>
    /// Checks the disk on every read, so a recorded bundle path whose file is gone counts as no
    /// installer.
    /// </summary>
    public bool HasBundleInstaller => !string.IsNullOrEmpty(BundleCachePath) && File.Exists(BundleCachePath);

    /// <summary>
    /// A complete MSI or an existing bundle file wins; otherwise a null or empty WingetId means
    /// SettingsOnly. Example: an incomplete MSI plus a WingetId gives Winget.
    /// </summary>
    public RescueTier Tier => Msi?.IsComplete == true || HasBundleInstaller ? RescueTier.OriginalInstaller :
                              string.IsNullOrEmpty(WingetId) ? RescueTier.SettingsOnly : RescueTier.Winget;

    public string TierLabel => Tier switch
    {
        RescueTier.OriginalInstaller => Loc.T("TierOriginal"),
        RescueTier.Winget => Loc.T("TierWinget"),
        _ => Loc.T("TierData"),
    };

    public string TierShort => Tier switch
    {
        RescueTier.OriginalInstaller => Loc.T("TierShortOriginal"),
        RescueTier.Winget => Loc.T("TierShortWinget"),
        _ => Loc.T("TierShortData"),
    };

    // Partes en blanco descartadas: nunca se muestran (Version puede venir sin poblar)
    public string Subtitle =>
        string.Join("  ·  ", new[] { Publisher, Version }.Where(s => !string.IsNullOrWhiteSpace(s)));

    private bool _settingsLoaded;
    public bool SettingsLoaded { get => _settingsLoaded; set => Set(ref _settingsLoaded, value); }

    public ObservableCollection<SettingsItem> Settings { get; } = new();
    /// <summary>
    /// False only when the app is settings-only, its settings are loaded, and none were found;
    /// before loading, every app counts.
    /// </summary>
    public bool HasSomethingToBackup =>
        Tier != RescueTier.SettingsOnly || !SettingsLoaded || Settings.Count > 0;

    private bool _checked;
    public bool IsChecked { get => _checked; set => Set(ref _checked, value); }

    private ImageSource? _icon;
    public ImageSource? Icon { get => _icon; set => Set(ref _icon, value); }

    public string InstallLocationText =>
        string.IsNullOrWhiteSpace(InstallLocation) ? Loc.T("InstallNotRegistered") : InstallLocation;
    /// <summary>
    /// The estimate is in KB, so 2048 becomes 2097152 bytes and shows as "2 MB"; zero or negative
    /// shows a dash.
    /// </summary>
    public string SizeText => EstimatedSizeKb <= 0 ? "—" : Format.Bytes(EstimatedSizeKb * 1024);
    /// <summary>
    /// Follows Tier's order but splits further: an incomplete MSI reports its detail text before
    /// the winget case, and the website line appears only in the data-only text.
    /// </summary>
    public string InstallerSummary =>
        Msi?.IsComplete == true ? Loc.T("SumMsiComplete", Format.Bytes(Msi.SizeBytes)) :
        HasBundleInstaller ? Loc.T("SumBundle") :
        Msi != null ? Loc.T("SumMsiIncomplete", Msi.DetailText) :
        !string.IsNullOrEmpty(WingetId) ? Loc.T("SumWinget", WingetId) :
        Loc.T("SumDataOnly") + (string.IsNullOrEmpty(Website) ? "" : "\n" + Loc.T("SumWebsite", Website));

    /// <summary>
    /// InstallLocationText and Subtitle do not depend on the tier, so they are not raised here.
    /// </summary>
    private void RefreshTier()
    {
        Raise(nameof(Tier));
        Raise(nameof(TierLabel));
        Raise(nameof(TierShort));
        Raise(nameof(InstallerSummary));
    }

    /// <summary>
    /// Lets bindings read the Loc.T texts again, then repeats this in each SettingsItem.
    /// </summary>
    public void RefreshTexts()
    {
        Raise(nameof(TierLabel));
        Raise(nameof(TierShort));
        Raise(nameof(InstallerSummary));
        Raise(nameof(InstallLocationText));
        Raise(nameof(Name));
        Raise(nameof(Subtitle));
        foreach (var s in Settings) s.RefreshTexts();
    }
}
