using System.IO;
using System.Text.RegularExpressions;
using AppRescate.Models;
using Microsoft.Win32;

namespace AppRescate.Services;

/// <summary>
/// Where a program keeps its settings: folders named after it (alone or under its publisher) in
/// the profile and machine data folders, and registry keys named the same way.
/// </summary>
public static class SettingsLocator
{
    /// <summary>Cache and temp folders that a backup leaves out: they are rebuilt by the program.</summary>
    public static readonly HashSet<string> ExcludedDirNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cache", "Code Cache", "GPUCache", "ShaderCache", "DawnCache", "GrShaderCache",
        "Crashpad", "CrashDumps", "Temp", "tmp", "logs",
    };

    private static readonly (Environment.SpecialFolder Folder, string Token)[] Roots =
    [
        (Environment.SpecialFolder.ApplicationData, "%APPDATA%"),
        (Environment.SpecialFolder.LocalApplicationData, "%LOCALAPPDATA%"),
        (Environment.SpecialFolder.CommonApplicationData, "%PROGRAMDATA%"),
    ];

    public static List<SettingsItem> Find(InstalledApp app)
    {
        var found = new List<SettingsItem>();
        var name = CleanName(app.Name);
        // One or two letters would match unrelated folders and keys.
        if (name.Length < 3) return found;
        var publisher = CleanName(app.Publisher);
        var relatives = new List<string> { name };
        if (publisher.Length > 0) relatives.Add(Path.Combine(publisher, name));

        foreach (var (folder, token) in Roots)
        {
            // GetFolderPath gives "" for a folder this machine does not have.
            var root = Environment.GetFolderPath(folder);
            if (root.Length == 0) continue;
            foreach (var rel in relatives)
            {
                var path = Path.Combine(root, rel);
                if (Directory.Exists(path))
                    found.Add(new SettingsItem { Kind = SettingsKind.Folder, Path = path, BaseToken = token, RelativePath = rel });
            }
        }

        var keys = publisher.Length > 0 ? new[] { name, publisher + "\\" + name } : new[] { name };
        foreach (var (hive, token, software) in new[] { (Registry.CurrentUser, "HKCU", "Software"), (Registry.LocalMachine, "HKLM", "SOFTWARE") })
        {
            foreach (var key in keys)
            {
                var rel = software + "\\" + key;
                try
                {
                    using var k = hive.OpenSubKey(rel);
                    if (k is not null)
                        found.Add(new SettingsItem { Kind = SettingsKind.Registry, Path = token + "\\" + rel, BaseToken = token, RelativePath = rel });
                }
                catch { /* a key that cannot be read, or no registry at all, adds nothing */ }
            }
        }
        return found;
    }

    /// <summary>Bytes a backup takes of the folder: what BackupService copies, caches left out.</summary>
    public static long FolderSize(string path)
    {
        long total = 0;
        var stack = new Stack<string>();
        stack.Push(path);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            try
            {
                foreach (var file in Directory.EnumerateFiles(dir))
                    try { total += new FileInfo(file).Length; } catch { }
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    var info = new DirectoryInfo(sub);
                    // Skipped like CopyTree skips them: links can loop, caches are not copied.
                    if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || ExcludedDirNames.Contains(info.Name)) continue;
                    stack.Push(sub);
                }
            }
            catch { /* an unreadable folder counts 0 */ }
        }
        return total;
    }

    /// <summary>
    /// The program's name without what changes between versions: ™ ® ©, bracketed notes such as
    /// "(x64)" or "(64-bit)" and a trailing version number. "7-Zip 23.01 (x64)" gives "7-Zip".
    /// </summary>
    public static string CleanName(string name)
    {
        var s = Regex.Replace(name, "[™®©]", "");
        s = Regex.Replace(s, @"\s*[\(\[][^\)\]]*[\)\]]", " ");
        s = Regex.Replace(s.Trim(), @"(?:\s+|\s*-\s*)v?\d+(?:\.\d+)*$", "");
        return Regex.Replace(s, @"\s{2,}", " ").Trim();
    }
}
