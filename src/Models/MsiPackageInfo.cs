using AppRescate.Services;

namespace AppRescate.Models;

/// <summary>
/// What MsiInspector found of a product's original MSI: the cached package, whether it carries its
/// whole payload, and the transforms and features to reinstall it the same way.
/// </summary>
public sealed class MsiPackageInfo
{
    public string? LocalPackage { get; init; }
    public long SizeBytes { get; init; }
    public bool IsComplete { get; init; }
    /// <summary>A <see cref="Loc.Key"/> encoding, so it is shown in the language of the moment.</summary>
    public string Detail { get; init; } = "";
    /// <summary>The original install source, used when the cached package lacks its payload.</summary>
    public string? SourceFolder { get; init; }
    public List<string> Transforms { get; init; } = [];
    public List<string> InstalledFeatures { get; init; } = [];

    public string DetailText => Loc.Text(Detail);
}
