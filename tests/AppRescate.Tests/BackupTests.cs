/*
 * Checks backups end to end. One test builds a program from temp files, passes it to BackupService
 * and opens the resulting zip to check its entries and manifest. Others hand
 * RestoreService.ReadSummary zips built by hand. The last one lays out an unpacked backup and runs
 * its restore.ps1 under PowerShell. Every test works in its own temp folders, so none depends on
 * what this machine has installed.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using AppRescate.Models;
using AppRescate.Services;
using Xunit;

namespace AppRescate.Tests;

public class BackupTests
{
    /// <summary>
    /// Each backup goes into a fresh temp folder with a progress sink that discards its reports.
    /// The path returned is the zip that the tests open.
    /// </summary>
    private static async Task<string> Backup(InstalledApp app)
        => await BackupService.BackupAsync(app, Directory.CreateTempSubdirectory().FullName, new Progress<string>(), CancellationToken.None);

    /// <summary>
    /// Clone gives an element that does not depend on the JsonDocument, which is not kept past this
    /// method.
    /// </summary>
    private static JsonElement Manifest(ZipArchive zip)
    {
        using var s = zip.GetEntry("manifest.json")!.Open();
        return JsonDocument.Parse(s).RootElement.Clone();
    }

    // On Linux the archive folder "settings\0" is one name, so entries are found by file name.
    private static IEnumerable<string> FileNames(ZipArchive zip) => zip.Entries.Select(e => e.FullName.Split('/', '\\')[^1]);

    [Fact]
    public async Task ABackupCarriesTheInstallerTheSettingsAndItsRestorer()
    {
        var settings = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(settings, "prefs.json"), "{}");
        // An even number of seconds, because zip entry times are stored at two-second resolution
        // and an odd second could not come back equal.
        var saved = new DateTime(2020, 1, 2, 3, 4, 6);
        File.SetLastWriteTime(Path.Combine(settings, "prefs.json"), saved);
        // GPUCache is one of SettingsLocator.ExcludedDirNames, so data_0 must not reach the
        // archive, as checked below.
        Directory.CreateDirectory(Path.Combine(settings, "GPUCache"));
        File.WriteAllText(Path.Combine(settings, "GPUCache", "data_0"), "cache");
        // GetTempFileName creates an empty file, so the bundle path exists. The expected name
        // "Contoso Notes 3.1.exe" shows the installer is stored under the program's name and
        // version.
        var bundle = Path.GetTempFileName();
        var app = new InstalledApp { Name = "Contoso Notes", Version = "3.1", BundleCachePath = bundle };
        app.Settings.Add(new SettingsItem { Kind = SettingsKind.Folder, Path = settings, BaseToken = "%APPDATA%", RelativePath = "Contoso\\Notes" });

        var file = await Backup(app);

        using (var zip = ZipFile.OpenRead(file))
        {
            var names = FileNames(zip).ToList();
            // The restorer's command file and the readme have localized names, so they are looked
            // up through Loc. The language is English here because LocTests switches back to it
            // and tests do not run in parallel.
            foreach (var expected in new[] { "manifest.json", "Contoso Notes 3.1.exe", "prefs.json", "restore.ps1",
                         Loc.T("FileRestoreCmd"), "restore-strings.json", "lang.txt", Loc.T("FileReadme") })
                Assert.Contains(expected, names);
            Assert.DoesNotContain("data_0", names);
            // The copy keeps the file's own time, so the program finds its settings unchanged.
            Assert.Equal(saved, zip.Entries.Single(e => e.FullName.EndsWith("prefs.json")).LastWriteTime.DateTime);
            var m = Manifest(zip);
            Assert.Equal("Contoso Notes", m.GetProperty("app").GetProperty("name").GetString());
            Assert.Equal("bundle", m.GetProperty("installer").GetProperty("kind").GetString());
            var entry = m.GetProperty("settings")[0];
            Assert.Equal("%APPDATA%", entry.GetProperty("baseToken").GetString());
            Assert.Equal("Contoso\\Notes", entry.GetProperty("relativePath").GetString());
        }

        var summary = RestoreService.ReadSummary(file);
        // Folders is 1 because the program has exactly one folder settings item.
        Assert.Equal(("Contoso Notes", "bundle", 1), (summary.AppName, summary.InstallerType, summary.Folders));
    }

    [Fact]
    public async Task ACompleteMsiTravelsUnderTheProgramsName()
    {
        // IsComplete marks the cached MSI as carrying its whole payload. The manifest then names
        // it as kind "msi", stored under installer/ with the program's name and version.
        var app = new InstalledApp
        {
            Name = "Contoso Tool", Version = "2.0", ProductCode = "{6F1C2A8E-0000-4000-8000-000000000002}",
            Msi = new MsiPackageInfo { IsComplete = true, LocalPackage = Path.GetTempFileName(), InstalledFeatures = ["Main"] },
        };
        using var zip = ZipFile.OpenRead(await Backup(app));
        var installer = Manifest(zip).GetProperty("installer");
        Assert.Equal("msi", installer.GetProperty("kind").GetString());
        Assert.Equal("installer/Contoso Tool 2.0.msi", installer.GetProperty("msiPath").GetString());
        Assert.Contains("Contoso Tool 2.0.msi", FileNames(zip));
    }

    [Fact]
    public void AZipWithoutManifestIsNoBackup()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "other.zip");
        // A zip with no manifest.json entry must be refused with InvalidDataException rather than
        // read as an empty backup.
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create)) zip.CreateEntry("readme.txt");
        Assert.Throws<InvalidDataException>(() => RestoreService.ReadSummary(file));
    }

    [Fact]
    public void ABackupWithoutAnInstallerObjectReadsAsNone()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "portable.zip");
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
            w.Write("""{ "app": { "name": "Contoso Portable" }, "installer": null }""");
        Assert.Equal("none", RestoreService.ReadSummary(file).InstallerType);
    }

    [Fact]
    public void TheRestorerPutsTheSettingsIntoThisProfile()
    {
        // The folder mimics an unpacked archive: settings/0 holds the saved files, and the
        // manifest maps that folder to %APPDATA% and Contoso/Notes.
        var backup = Directory.CreateTempSubdirectory().FullName;
        var profile = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(backup, "settings", "0", "themes"));
        File.WriteAllText(Path.Combine(backup, "settings", "0", "prefs.json"), "{}");
        File.WriteAllText(Path.Combine(backup, "settings", "0", "themes", "dark.css"), "body{}");
        File.WriteAllText(Path.Combine(backup, "manifest.json"), """
            { "app": { "name": "Contoso Notes", "version": "3.1" }, "installer": { "kind": "none" },
              "settings": [ { "baseToken": "%APPDATA%", "relativePath": "Contoso/Notes", "archivePath": "settings/0", "originalPath": "C:/old" } ],
              "registry": [], "skipped": [] }
            """);
        File.WriteAllText(Path.Combine(backup, "restore.ps1"), BackupService.RestoreScript());
        File.WriteAllText(Path.Combine(backup, "restore-strings.json"), Loc.RestoreStringsJson());
        // "es" in lang.txt makes the restorer print Spanish messages, which is why the output is
        // checked for "Solo datos".
        File.WriteAllText(Path.Combine(backup, "lang.txt"), "es");

        // dotnet tool run starts a pwsh declared as a local tool. -SoloDatos asks the script for a
        // settings-only run.
        var psi = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { "tool", "run", "pwsh", "--", "-NoProfile", "-File", Path.Combine(backup, "restore.ps1"), "-SoloDatos" },
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // ApplicationData follows XDG_CONFIG_HOME on Linux.
        psi.Environment["XDG_CONFIG_HOME"] = profile;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();

        // The script's output is the failure message, so a failing run shows what the script
        // printed.
        Assert.True(p.ExitCode == 0, output);
        Assert.Contains("Solo datos", output);
        // The files must land under the profile resolved on this machine, not under the manifest's
        // originalPath.
        Assert.True(File.Exists(Path.Combine(profile, "Contoso", "Notes", "prefs.json")), output);
        Assert.True(File.Exists(Path.Combine(profile, "Contoso", "Notes", "themes", "dark.css")), output);
    }
}
