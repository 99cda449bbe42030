/*
 * Checks WingetService. Match is tried on name case, names cut with "…", and versions that break a
 * tie. ListInstalledAsync is run with no winget on PATH, then with a shell-script winget that
 * prints a spinner and a table with Spanish headers. The Linux-only test swaps PATH and restores
 * it in finally.
 */
using AppRescate.Services;
using Xunit;

namespace AppRescate.Tests;

public class WingetServiceTests
{
    private static readonly List<WingetEntry> Installed =
    [
        new("Mozilla Firefox (x64 es-ES)", "Mozilla.Firefox.es-ES", "128.0"),
        new("Microsoft Visual C++ 2015-2022 Redistributable…", "Microsoft.VCRedist.2015+.x64", "14.40.33810.0"),
        new("Node.js", "OpenJS.NodeJS.LTS", "20.11.0"),
        new("Node.js", "OpenJS.NodeJS", "22.3.0"),
    ];

    [Fact]
    public void MatchGoesByNameThenVersion()
    {
        // The name matches even though its case differs.
        Assert.Equal("Mozilla.Firefox.es-ES", WingetService.Match("mozilla firefox (X64 ES-ES)", "128.0", Installed)?.Id);
        // The entry's name ends in "…", so it matches the longer program name by its start.
        Assert.Equal("Microsoft.VCRedist.2015+.x64",
            WingetService.Match("Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.40.33810", "14.40.33810.0", Installed)?.Id);
        // Two entries are named Node.js, so the version picks OpenJS.NodeJS.
        Assert.Equal("OpenJS.NodeJS", WingetService.Match("Node.js", "22.3.0", Installed)?.Id);
        Assert.Null(WingetService.Match("Mozilla Thunderbird", "128.0", Installed));
    }

    [Fact, System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public async Task ListInstalledReadsTheTableByPositionAndIsEmptyWithoutWinget()
    {
        var old = Environment.GetEnvironmentVariable("PATH");
        var bin = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // PATH holds only an empty folder, so winget cannot start and the result is an empty
            // list.
            Environment.SetEnvironmentVariable("PATH", bin);
            Assert.Empty(await WingetService.ListInstalledAsync());

            // A winget that draws a spinner, then a table whose headers are not in English.
            string Row(string name, string id, string version) => name.PadRight(19) + id.PadRight(20) + version.PadRight(9) + "winget\r\n";
            // Padding puts the columns at 0, 19, 39 and 48. Those are where the header words
            // start, so the parser reads each field from the same offsets.
            var table = Path.Combine(bin, "table.txt");
            // The spinner frames end in bare carriage returns, so only the header after the last
            // one stays. The blank line ends the table, which leaves out the update note.
            File.WriteAllText(table, "  - \r  \\ \r" + Row("Nombre", "Id", "Versión").Replace("winget", "Origen") + new string('-', 54) + "\r\n"
                + Row("7-Zip 23.01 (x64)", "7zip.7zip", "23.01") + Row("Visual Studio Cod…", "Microsoft.VSCode", "1.90.0")
                + "\r\n2 actualizaciones disponibles.\r\n");
            var script = Path.Combine(bin, "winget");
            File.WriteAllText(script, $"#!/bin/sh\ncat '{table}'\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The fake winget comes first on PATH; the old PATH follows so that sh and cat are
            // still found.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + old);

            var list = await WingetService.ListInstalledAsync();
            Assert.Equal(2, list.Count);
            Assert.Equal(new WingetEntry("7-Zip 23.01 (x64)", "7zip.7zip", "23.01"), list[0]);
            // A name that winget cut keeps its "…", which lets Match compare it by its start.
            Assert.Equal("Visual Studio Cod…", list[1].Name);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", old);
            Directory.Delete(bin, true);
        }
    }
}
