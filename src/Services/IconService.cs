using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AppRescate.Models;
using AppRescate.Native;
namespace AppRescate.Services;

/// The real icon of each program, taken from the file Windows says it owns
/// (DisplayIcon) and falling back to the Start-menu shortcut.
public static class IconService
{
    /// <summary>The icon of an installed app, or null when it cannot be resolved.</summary>
    public static ImageSource? Load(InstalledApp app)
    {
        foreach (var (file, index) in Candidates(app))
        {
            var icon = Extract(file, index);
            if (icon is not null) return icon;
        }
        var lnk = FindStartMenuShortcut(app.Name);
        return lnk is null ? null : FromShell(lnk);
    }

    /// Shortcuts are enumerated once: the scan resolves icons for every installed app in parallel and must not walk the disk a hundred times.
    private static readonly Lazy<List<string>> StartMenuShortcuts = new(() =>
    {
        // Machine-wide and per-user Start menus both hold shortcuts.
        var dirs = new[]{ Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                          Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) };
        var all = new List<string>();
        foreach (var d in dirs)
            try { all.AddRange(Directory.EnumerateFiles(d, "*.lnk", SearchOption.AllDirectories)); } catch { }
        return all;
    });

    /// The Start-menu shortcut whose name ties it to this program.
    private static string? FindStartMenuShortcut(string appName)
    {
        // Three passes: exact display name, then cleaned name, then a cleaned-name prefix that
        // skips uninstall shortcuts.
        var clean = SettingsLocator.CleanName(appName);
        if (clean.Length < 3) return null; // Generic one or two letter names match unrelated shortcuts.
        var files = StartMenuShortcuts.Value;
        // The prefix pass can match a sibling product, so it comes last.
        return files.FirstOrDefault(s => BaseName(s).Equals(appName, StringComparison.OrdinalIgnoreCase))
            ?? files.FirstOrDefault(s => BaseName(s).Equals(clean, StringComparison.OrdinalIgnoreCase))
            ?? files.FirstOrDefault(s => BaseName(s).StartsWith(clean, StringComparison.OrdinalIgnoreCase)
                    && !BaseName(s).Contains("uninstall", StringComparison.OrdinalIgnoreCase)
                    && !BaseName(s).Contains("desinstal", StringComparison.OrdinalIgnoreCase));
    }

    internal static string BaseName(string p) => Path.GetFileNameWithoutExtension(p);

    /// Returns the shell’s icon for a path (a Start-menu shortcut); null when unresolvable.
    private static ImageSource? FromShell(string path)
    {
        var info = new NativeMethods.SHFILEINFO();
        try
        {
            NativeMethods.SHGetFileInfoW(path, 0, ref info, (uint)Marshal.SizeOf(info), NativeMethods.SHGFI_ICON);
            // A zero handle means the shell found no icon.
            if (info.hIcon == IntPtr.Zero) return null;
            var src = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            src.Freeze();
            return src;
        }
        catch { return null; }
        finally { if (info.hIcon != IntPtr.Zero) NativeMethods.DestroyIcon(info.hIcon); }
    }

    /// Ordered list of where to look for the icon.
    private static IEnumerable<(string file, int index)> Candidates(InstalledApp app)
    {
        // DisplayIcon usually carries the path and the icon slot: "C:\App\app.exe,0".
        if (!string.IsNullOrWhiteSpace(app.DisplayIconPath))
        {
            // Accepts an optional quoted path and an optional ",index"; "C:\App\app.exe,-101"
            // gives file C:\App\app.exe and index -101.
            var m = Regex.Match(app.DisplayIconPath.Trim(), @"^""?(?<f>[^"",]+)""?(?:,(?<i>-?\d+))?$");
            if (m.Success)
            {
                var file = Environment.ExpandEnvironmentVariables(m.Groups["f"].Value.Trim());
                // No index means slot 0.
                int.TryParse(m.Groups["i"].Value, out var index);
                if (File.Exists(file)) yield return (file, index);
            }
        }

        // Otherwise the program’s own main executable inside its install folder.
        if (!string.IsNullOrWhiteSpace(app.InstallLocation) && Directory.Exists(app.InstallLocation))
        {
            string? exe = null;
            try
            {
                // The first exe whose name does not start with "unins" is taken, to skip
                // uninstallers.
                exe = Directory.EnumerateFiles(app.InstallLocation, "*.exe")
                               .FirstOrDefault(e => !Path.GetFileName(e).StartsWith("unins", StringComparison.OrdinalIgnoreCase));
            }
            catch { /* unreadable folder */ }
            if (exe is not null) yield return (exe, 0);
        }

    }

    private static ImageSource? Extract(string file, int index)
    {
        var large = new IntPtr[1];
        try
        {
            // Zero extracted icons or a null handle means no icon at this slot.
            if (NativeMethods.ExtractIconExW(file, index, large, null, 1) == 0 || large[0] == IntPtr.Zero) return null;
            var src = Imaging.CreateBitmapSourceFromHIcon(large[0], System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            src.Freeze();  // Frozen so it can cross threads and outlive the handle.
            return src;
        }
        catch { return null; }
        finally { if (large[0] != IntPtr.Zero) NativeMethods.DestroyIcon(large[0]); }
    }
}
