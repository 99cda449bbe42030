/*
 * Checks SettingsLocator against a temporary XDG_CONFIG_HOME that stands in for ApplicationData.
 * It checks both the folder named after the program and the one under its publisher, the byte
 * count without caches, the refusal of names that are too short, and CleanName on sample names.
 */
using AppRescate.Models;
using AppRescate.Services;
using Xunit;

namespace AppRescate.Tests;

public class SettingsLocatorTests
{
    [Fact]
    public void FindsTheProgramsFoldersUnderTheProfileAndSizesThemWithoutCaches()
    {
        var config = Directory.CreateTempSubdirectory().FullName;
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // ApplicationData follows XDG_CONFIG_HOME on Linux.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            // The random part makes a name that no real folder on the machine will match.
            var name = "Prueba" + Guid.NewGuid().ToString("N")[..8] + "x";
            var own = Directory.CreateDirectory(Path.Combine(config, name)).FullName;
            var underPublisher = Directory.CreateDirectory(Path.Combine(config, "Quillsoft", name)).FullName;
            File.WriteAllBytes(Path.Combine(own, "settings.ini"), new byte[100]);
            Directory.CreateDirectory(Path.Combine(own, "Code Cache"));
            File.WriteAllBytes(Path.Combine(own, "Code Cache", "blob"), new byte[5000]);
            Directory.CreateDirectory(Path.Combine(own, "profiles"));
            File.WriteAllBytes(Path.Combine(own, "profiles", "a.json"), new byte[20]);

            // CleanName turns this name into the bare folder name and the publisher into
            // "Quillsoft", so both relative paths are looked up.
            var app = new InstalledApp { Name = name + " 2.4.1 (x64)", Publisher = "Quillsoft®" };
            var found = SettingsLocator.Find(app);

            // Exactly two items also shows that no registry key was found for this name.
            Assert.Equal(2, found.Count);
            Assert.All(found, s => Assert.Equal(SettingsKind.Folder, s.Kind));
            Assert.All(found, s => Assert.Equal("%APPDATA%", s.BaseToken));
            Assert.Contains(found, s => s.Path == own && s.RelativePath == name);
            Assert.Contains(found, s => s.Path == underPublisher && s.RelativePath == Path.Combine("Quillsoft", name));
            // The expected 120 is settings.ini (100) plus profiles/a.json (20); the 5000 bytes in
            // Code Cache are left out.
            Assert.Equal(120, SettingsLocator.FolderSize(own));

            // One or two letters would match unrelated folders.
            Directory.CreateDirectory(Path.Combine(config, "Go"));
            // "Go 1.22" cleans to "Go", which has only two letters, so nothing is returned even
            // though the folder exists.
            Assert.Empty(SettingsLocator.Find(new InstalledApp { Name = "Go 1.22" }));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            Directory.Delete(config, true);
        }
    }

    /// <summary>
    /// As traced, "Contoso™ Studio - 4.2" loses the ™ and then " - 4.2" as a trailing version.
    /// "Notepad++" stays whole because it does not end in digits.
    /// </summary>
    [Theory]
    [InlineData("7-Zip 23.01 (x64)", "7-Zip")]
    [InlineData("Notepad++", "Notepad++")]
    [InlineData("Contoso™ Studio - 4.2", "Contoso Studio")]
    public void CleanNameDropsWhatChangesBetweenVersions(string name, string clean)
        => Assert.Equal(clean, SettingsLocator.CleanName(name));
}
