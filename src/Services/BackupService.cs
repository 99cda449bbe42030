/*
 * Packs one installed program into a restorable zip. It creates a temporary staging folder, fills
 * it with the installer, the selected settings folders and registry exports, a JSON manifest, the
 * restore scripts and a readme, then zips it into the destination. The manifest records where each
 * piece lives inside the archive. Failures that can be tolerated are gathered in one shared
 * skipped list, which is written into the manifest. The staging folder is deleted in a finally
 * block, whether the backup succeeds, fails or is cancelled.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AppRescate.Models;
using AppRescate.Native;
namespace AppRescate.Services;

public static class BackupService
{
    /// <summary>
    /// Written to the manifest as formatVersion.
    /// </summary>
    public const int FormatVersion = 1;

    /// <summary>
    /// Creates the backup zip in <paramref name="destinationDir"/> and returns its full path.
    /// Everything that can fail softly (a locked file, a registry key) is skipped rather than aborting the backup.
    /// </summary>
    public static async Task<string> BackupAsync(InstalledApp app, string destinationDir, IProgress<string> progress, CancellationToken ct)
    {
        // The "N" format gives 32 hex digits without hyphens. The first 8 keep the folder name
        // short, for example AppRescate_1a2b3c4d.
        var staging = Path.Combine(Path.GetTempPath(), "AppRescate_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(staging);
        // Shared by CopyInstaller, CopyTree and the registry loop. Each adds a localized message
        // for anything it had to leave out.
        var skipped = new List<string>();
        try
        {
            var manifest = new Dictionary<string, object?>
            {
                ["formatVersion"] = FormatVersion,
                ["createdAt"]     = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                ["createdOn"]     = Environment.MachineName,
                ["tool"]          = "AppRescate " + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0"),
                // Language of the program at backup time, so the restore script speaks the same language
                ["lang"]          = Loc.I.Current.Code,
                ["launcher"]      = Loc.T("FileRestoreCmd"),
                ["app"]           = new
                {
                    name = app.Name, version = app.Version, publisher = app.Publisher,
                    installLocation = app.InstallLocation, rescueTier = app.Tier.ToString(),
                    website = app.Website
                }
            };

            progress.Report(Loc.T("ProgInstaller"));
            // The token is also passed into CopyInstaller, so a long source-folder copy can stop
            // partway rather than only before it starts.
            var installer = await Task.Run(() => CopyInstaller(app, staging, skipped, ct), ct);
            manifest["installer"] = installer;
            // winget data is added only when an id is known. Its version falls back to the
            // installed version when no winget version is set.
            if (!string.IsNullOrEmpty(app.WingetId))
                manifest["winget"] = new { id = app.WingetId, version = app.WingetVersion ?? app.Version };

            var settings = new List<object?>();
            var n = 0;
            foreach (var s in app.Settings.Where(s => s.IsSelected && s.Kind == SettingsKind.Folder))
            {
                ct.ThrowIfCancellationRequested();
                // Archive paths use forward slashes because they go into the manifest. Numbering
                // follows the selected folders, so the first two become settings/0 and settings/1.
                var archive = $"settings/{n++}";
                progress.Report(Loc.T("ProgCopySettings", s.Path));
                // The same path is turned into a Windows path with backslashes to locate it inside
                // the staging folder.
                await Task.Run(() => CopyTree(s.Path, Path.Combine(staging, archive.Replace('/', '\\')), skipped, ct), ct);
                settings.Add(new { baseToken = s.BaseToken, relativePath = s.RelativePath, archivePath = archive, originalPath = s.Path, machineWide = s.IsMachineWide });
            }
            manifest["settings"] = settings;

            var registry = new List<object?>();
            var r = 0;
            foreach (var s in app.Settings.Where(s => s.IsSelected && s.Kind == SettingsKind.Registry))
            {
                ct.ThrowIfCancellationRequested();
                progress.Report(Loc.T("ProgExportReg", s.Path));
                // CreateDirectory does nothing if the folder already exists, so repeating it on
                // every iteration is harmless.
                Directory.CreateDirectory(Path.Combine(staging, "registry"));
                // r advances even when an export fails. If export 0 fails, the next file is still
                // registry/1.reg, and only successful exports appear in the manifest.
                var file = $"registry/{r++}.reg";
                if (await ExportRegistryAsync(s.Path, Path.Combine(staging, file.Replace('/', '\\')), ct))
                    registry.Add(new { key = s.Path, file, machineWide = s.IsMachineWide });
                else
                    skipped.Add(Loc.T("SkipRegistry", s.Path));
            }
            manifest["registry"] = registry;
            // Assigned after the registry loop, which can still add entries. The list is
            // serialized at the next step, once every stage has run.
            manifest["skipped"]  = skipped;

            File.WriteAllText(Path.Combine(staging, "manifest.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), Utf8Bom);
            // The restore script gets a BOM so that Windows PowerShell reads its non-ASCII text as
            // UTF-8 rather than the ANSI code page.
            File.WriteAllText(Path.Combine(staging, "restore.ps1"), ReadResource("restore.ps1"), Utf8Bom);
            File.WriteAllText(Path.Combine(staging, "restore-strings.json"), Loc.RestoreStringsJson(), Utf8Bom);
            File.WriteAllText(Path.Combine(staging, "lang.txt"), Loc.I.Current.Code, new UTF8Encoding(false));
            // Line endings are first turned into LF and then into CRLF, so a resource with mixed
            // endings ends up all CRLF without any doubled CR. No BOM is written, so the batch
            // file's first command starts cleanly.
            File.WriteAllText(Path.Combine(staging, Loc.T("FileRestoreCmd")),
                ReadResource("Restaurar.cmd").Replace("\r\n", "\n").Replace("\n", "\r\n"), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(staging, Loc.T("FileReadme")), BuildReadme(app), Utf8Bom);

            progress.Report(Loc.T("ProgCompress"));
            Directory.CreateDirectory(destinationDir);
            // SafeName can return an empty version, which leaves a double space. The Replace
            // collapses it, so "Foo  - …" becomes "Foo - …".
            var zip = Path.Combine(destinationDir,
                $"AppRescate - {SafeName(app.Name)} {SafeName(app.Version)} - {DateTime.Now:yyyy-MM-dd HHmm}.zip".Replace("  ", " "));
            // ZipFile.CreateFromDirectory throws if the target file exists. A backup made again
            // within the same minute therefore replaces the earlier zip.
            if (File.Exists(zip)) File.Delete(zip);
            // Without the base directory, manifest.json and the restore files sit at the root of
            // the zip.
            await Task.Run(() => ZipFile.CreateFromDirectory(staging, zip, CompressionLevel.Optimal, includeBaseDirectory: false), ct);
            return zip;
        }
        finally
        {
            try { Directory.Delete(staging, recursive: true); } catch { /* best effort */ }
        }
    }

    /// <summary>Puts the installer needed for a repair install into the package: the MSI with its
    /// transforms, or the installer engine if the program shipped as a bundle.</summary>
    private static object CopyInstaller(InstalledApp app, string staging, List<string> skipped, CancellationToken ct)
    {
        var dir = Path.Combine(staging, "installer");
        var msi = app.Msi;

        // The MSI route needs both complete MSI data and a product code. Otherwise the code falls
        // through to the bundle check and then to kind "none".
        if (msi is { IsComplete: true } && app.ProductCode is not null)
        {
            Directory.CreateDirectory(dir);
            string installer;
            // When the original source folder is known, the repair install runs from a copy of it,
            // located by the PackageName the installer database reports for the product.
            if (msi.SourceFolder is { } src)
            {
                // The whole source folder is copied without the cache filter, since the MSI may
                // need every file beside it; a file that cannot be read is listed as skipped.
                CopyTree(src, Path.Combine(dir, "source"), skipped, ct, false);
                var pkgName = NativeMethods.GetProductInfo(app.ProductCode, "PackageName") ?? "";
                installer = "installer/source/" + pkgName;
            }
            else
            {
                // Without a source folder, the cached local package is copied under a readable
                // name built from the app name and version.
                var pkgName = SafeName(app.Name + " " + app.Version) + ".msi";
                File.Copy(msi.LocalPackage!, Path.Combine(dir, pkgName), true);
                installer = "installer/" + pkgName;
            }

            var transforms = new List<string>();
            foreach (var t in msi.Transforms)
            {
                // A transform that starts with ':' once leading '@' and '|' are stripped refers to
                // one stored inside the MSI. Its name is recorded as-is and no file is copied.
                if (t.TrimStart('@','|').StartsWith(':')) { transforms.Add(t.TrimStart('@','|')); continue; } //embedded inside the msi
                var resolved = MsiInspector.ResolveTransform(app.ProductCode, t);
                // A transform file that cannot be located is left out of the package without being
                // added to skipped.
                if (resolved is null) continue;
                var tName = Path.GetFileName(resolved);
                File.Copy(resolved, Path.Combine(dir, tName), true);
                transforms.Add("installer/" + tName);
            }
            // This object becomes manifest["installer"]. msiPath and transform paths are relative
            // to the archive root.
            return new { kind = "msi", msiPath = installer, productCode = app.ProductCode, transforms, features = msi.InstalledFeatures };
        }

        if (app.HasBundleInstaller)
        {
            Directory.CreateDirectory(dir);
            var exe = SafeName(app.Name + " " + app.Version) + ".exe";
            File.Copy(app.BundleCachePath!, Path.Combine(dir, exe), true);
            return new { kind = "bundle", installerPath = "installer/" + exe };
        }

        // The manifest still gets an installer entry, so restore can tell that nothing was
        // packaged.
        return new { kind = "none" };
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>Copies a folder tree recursively, skipping reparse points (which tend to form loops)
    /// and any file that is locked or protected.</summary>
    private static void CopyTree(string source, string target, List<string> skipped, CancellationToken ct, bool excludeCaches = true)
    {
        // An explicit stack walks the tree depth-first without recursion, so very deep folder
        // trees cannot overflow the call stack.
        var stack = new Stack<(string src, string dst)>();
        stack.Push((source, target));
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (src, dst) = stack.Pop();
            // The target folder is created before its source is listed, so a folder that cannot be
            // read is still restored empty.
            Directory.CreateDirectory(dst);

            IEnumerable<string> files, dirs;
            try
            {
                // ToList forces enumeration inside the try. Lazy enumeration would raise access
                // errors later, in the loops below, where they would not be caught.
                files = Directory.EnumerateFiles(src).ToList();
                dirs  = Directory.EnumerateDirectories(src).ToList();
            }
            catch
            {
                // The folder and everything beneath it are skipped, and the walk continues with
                // the remaining stack entries.
                skipped.Add(Loc.T("SkipFolder", src));
                continue;
            }

            foreach (var file in files)
            {
                var to = Path.Combine(dst, Path.GetFileName(file));
                try
                {
                    // Read with full sharing: apps keep their log and data stores open while running.
                    using (var inStream  = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var outStream = new FileStream(to, FileMode.Create, FileAccess.Write))
                        inStream.CopyTo(outStream);
                    // The original modification time is kept so restored files look unchanged to
                    // the program; it is set once the copy is closed, since closing writes its last
                    // bytes and would stamp the file with the current time.
                    File.SetLastWriteTime(to, File.GetLastWriteTime(file));
                }
                catch
                {
                    // A file that fails partway may leave a partial copy at the target path. It is
                    // reported by its source path.
                    skipped.Add(Loc.T("SkipFile", file));
                }
            }

            foreach (var dir in dirs)
            {
                var info = new DirectoryInfo(dir);
                // Junctions and symbolic links are not followed, so a link that points back up the
                // tree cannot cause an endless walk.
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                // Cache folders are dropped only for settings copies. Installer source folders
                // pass false and are copied whole.
                if (excludeCaches && SettingsLocator.ExcludedDirNames.Contains(info.Name)) continue;
                stack.Push((dir, Path.Combine(dst, info.Name)));
            }
        }
    }

    /// <summary>
    /// Runs reg.exe export to write one key to a .reg file. The /y switch overwrites an existing
    /// file without prompting.
    /// </summary>
    private static async Task<bool> ExportRegistryAsync(string key, string file, CancellationToken ct)
    {
        // ArgumentList quotes each argument separately, so key paths and file paths that contain
        // spaces reach reg.exe intact.
        var psi = new ProcessStartInfo("reg.exe")
        {
            ArgumentList = { "export", key, file, "/y" },
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var p = Process.Start(psi);
        if (p is null) return false;
        // Cancellation ends the wait by throwing OperationCanceledException, which propagates out
        // of BackupAsync.
        await p.WaitForExitAsync(ct);
        // Success requires both a zero exit code and the output file on disk. Either failure makes
        // the caller record the key as skipped.
        return p.ExitCode == 0 && File.Exists(file);
    }

    /// <summary>
    /// The readme lines are localized and joined with CRLF. Blank strings separate the sections.
    /// </summary>
    private static string BuildReadme(InstalledApp app) => string.Join("\r\n",
        Loc.T("ReadmeTitle", app.Name + " " + app.Version),
        Loc.T("ReadmeCreated", DateTime.Now.ToString("g"), Environment.MachineName),
        "",
        Loc.T("ReadmeHow"),
        Loc.T("ReadmeStep1"),
        Loc.T("ReadmeStep2", Loc.T("FileRestoreCmd")),
        Loc.T("ReadmeStep2a"),
        Loc.T("ReadmeStep2b"),
        Loc.T("ReadmeStep3"),
        "",
        Loc.T("ReadmeAlso"),
        "",
        Loc.T("ReadmeLevel", app.TierLabel),
        app.InstallerSummary,
        "",
        Loc.T("ReadmeNote"),
        "",
        "AppRescate · Northwind Support · https://support.northwind.example",
        "");

    /// Replaces characters the OS forbids in file names and collapses repeated whitespace.
    public static string SafeName(string s)
    {
        // Each forbidden character becomes a space, then runs of two or more whitespace characters
        // collapse to one. For example, "A/B: C" becomes "A B  C" and then "A B C", which is then
        // trimmed.
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(s.Select(c => invalid.Contains(c) ? ' ' : c).ToArray());
        return Regex.Replace(clean, @"\s{2,}", " ").Trim();
    }

    public static string RestoreScript() => ReadResource("restore.ps1");

    /// <summary>
    /// The resource is found by the suffix "." plus the name, ignoring case. First throws if no
    /// embedded resource matches.
    /// </summary>
    private static string ReadResource(string name)
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var res = asm.GetManifestResourceNames().First(n => n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
        using var s = asm.GetManifestResourceStream(res)!;
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    /// <summary>
    /// Used for the manifest, restore script, strings and readme. lang.txt and the launcher are
    /// written without a BOM instead.
    /// </summary>
    private static readonly UTF8Encoding Utf8Bom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
}
