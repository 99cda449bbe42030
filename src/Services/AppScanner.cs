/*
 * Lists the installed programs shown in Add or Remove Programs by reading the registry uninstall
 * keys, and returns them sorted by name. Scan reads three locations in a fixed order into one
 * dictionary keyed by name and version: machine-wide 64-bit, machine-wide 32-bit, then per-user.
 * ReadHive filters out entries that Windows hides and turns each remaining subkey into an
 * InstalledApp. The read order matters because duplicates are resolved as entries are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppRescate.Models;
using Microsoft.Win32;
namespace AppRescate.Services;

/// Reads "Add or Remove Programs" straight from the Windows registry: the
/// three uninstall hives (64-bit apps, 32-bit apps and per-user installs).
public static class AppScanner
{
    private const string UninstallPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

    /// <summary>
    /// Returns a new list on each call. Matching names that differ only in case are treated as the
    /// same program.
    /// </summary>
    public static List<InstalledApp> Scan()
    {
        var byName = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);
        // The 64-bit machine view is read first, so a same-named 32-bit machine entry read next
        // replaces it, while a per-user entry read last never replaces anything already found.
        ReadHive(RegistryHive.LocalMachine, RegistryView.Registry64, false, byName);
        ReadHive(RegistryHive.LocalMachine, RegistryView.Registry32, false, byName);
        ReadHive(RegistryHive.CurrentUser, RegistryView.Default, true, byName);
        // Sorting uses the current culture, so the order of accented names follows the user's
        // locale.
        return byName.Values.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Adds the visible, top-level programs under one hive and view to found. perUser is copied
    /// onto each app and decides whether it may override an entry that is already present.
    /// </summary>
    private static void ReadHive(RegistryHive hive, RegistryView view, bool perUser, Dictionary<string, InstalledApp> found)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var root = baseKey.OpenSubKey(UninstallPath);
        // A hive without an uninstall key contributes nothing.
        if (root is null) return;

        foreach (var sub in root.GetSubKeyNames())
        {
            try
            {
                using var k = root.OpenSubKey(sub);
                if (k is null) continue;

                var name = (k.GetValue("DisplayName") as string)?.Trim();
                if (string.IsNullOrEmpty(name)) continue;                       // hidden entry
                if (ToInt(k.GetValue("SystemComponent")) == 1) continue;        // not shown by Windows
                if (k.GetValue("ParentKeyName") != null) continue;              // component rolled into another app
                var releaseType = k.GetValue("ReleaseType") as string;
                // The match is case-sensitive, so a ReleaseType of "Security Update" is skipped,
                // but one spelled "update" is kept.
                if (releaseType != null && (releaseType.Contains("Update") || releaseType.Contains("Hotfix"))) continue;

                var version   = (k.GetValue("DisplayVersion") as string)?.Trim() ?? "";
                // MSI is assumed only when the WindowsInstaller flag is 1 and the subkey name is a
                // braced GUID. Only then does the subkey name become ProductCode.
                var isMsi     = ToInt(k.GetValue("WindowsInstaller")) == 1 && IsGuid(sub);
                var app = new InstalledApp
                {
                    Name            = name,
                    Version         = version,
                    Publisher       = (k.GetValue("Publisher") as string)?.Trim() ?? "",
                    InstallLocation = (k.GetValue("InstallLocation") as string)?.Trim().Trim('"') ?? "",
                    InstallDate     = k.GetValue("InstallDate") as string ?? "",
                    EstimatedSizeKb = ToInt(k.GetValue("EstimatedSize")),
                    DisplayIconPath = k.GetValue("DisplayIcon") as string ?? "",
                    UninstallKeyPath = $"{(hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM")}\\" +
                        $"{(view == RegistryView.Registry32 && hive == RegistryHive.LocalMachine ? @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" : UninstallPath)}\\{sub}",
                    ProductCode     = isMsi ? sub : null,
                    BundleCachePath = (k.GetValue("BundleCachePath") as string)?.Trim('"'),
                    IsPerUser       = perUser,
                    Website         = FirstUrl(k.GetValue("URLInfoAbout"), k.GetValue("URLUpdateInfo"), k.GetValue("HelpLink"))
                };
                // Per-user (HKCU) and machine-wide (HKLM) installs with the same name+version are
                // one app; the machine entry wins because it owns the files and the services.
                var key = name + "|" + version;
                // If TryAdd finds the key already present, a per-user app is dropped and a
                // machine-wide one overwrites it.
                if (!found.TryAdd(key, app) && !app.IsPerUser)
                    found[key] = app;
            }
            catch
            {
                /* one corrupt subkey must not abort the whole scan */
            }
        }
    }

    /// <summary>
    /// Registry DWORD and QWORD values arrive as int and long, and numeric text is parsed. Any
    /// other type, a null, or unparsable text such as "12a" yields 0.
    /// </summary>
    private static long ToInt(object? v) => v switch
    {
        int i    => i,
        long l   => l,
        string s => long.TryParse(s, out var n) ? n : 0,
        _        => 0
    };

    /// The first http(s) link among the given registry values.
    private static string FirstUrl(params object?[] values)
    {
        foreach (var o in values)
            if (o is string s && Uri.TryCreate(s.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
                return uri.ToString();
        return "";
    }

    /// Checks the product-code shape: a braced GUID.
    private static bool IsGuid(string s) => s.Length == 38 && s[0] == '{' && Guid.TryParse(s, out _);
}
