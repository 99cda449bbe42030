using System.Diagnostics;
using System.Text;

namespace AppRescate.Services;

/// <summary>A row of <c>winget list</c>.</summary>
public sealed record WingetEntry(string Name, string Id, string Version);

/// <summary>
/// Gives each program its winget Id, so one with no installer of its own can still be downloaded
/// again after a reinstall of Windows.
/// </summary>
public static class WingetService
{
    /// <summary>
    /// The programs winget knows on this machine. Missing winget, a failed run or output with no
    /// table all give an empty list: the window awaits this without a try.
    /// </summary>
    public static async Task<List<WingetEntry>> ListInstalledAsync()
    {
        try
        {
            var psi = new ProcessStartInfo("winget")
            {
                ArgumentList = { "list", "--source", "winget", "--accept-source-agreements" },
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            };
            using var p = Process.Start(psi);
            if (p is null) return [];
            var output = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            return p.ExitCode == 0 ? ParseTable(output) : [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Reads winget's table. The header is in the system's language, so columns are taken by
    /// position (where each header word starts), not by title: 1 name, 2 Id, 3 version.
    /// </summary>
    private static List<WingetEntry> ParseTable(string output)
    {
        // Progress spinners are redrawn with carriage returns before the table; only what follows
        // the last one is what stays on screen.
        var lines = output.Split('\n').Select(l => l.TrimEnd('\r')).Select(l => l[(l.LastIndexOf('\r') + 1)..]).ToList();
        var dashes = lines.FindIndex(l => l.Trim().Length > 0 && l.Trim().All(c => c == '-'));
        if (dashes < 1) return [];

        var header = lines[dashes - 1];
        var starts = Enumerable.Range(0, header.Length)
            .Where(i => header[i] != ' ' && (i == 0 || header[i - 1] == ' ')).ToList();
        if (starts.Count < 3) return [];

        string Column(string line, int c)
        {
            if (starts[c] >= line.Length) return "";
            var end = c + 1 < starts.Count ? Math.Min(starts[c + 1], line.Length) : line.Length;
            return line[starts[c]..end].Trim();
        }

        // The table ends at the first blank line; notes such as a count of upgrades may follow.
        return lines.Skip(dashes + 1).TakeWhile(l => l.Trim().Length > 0)
            .Select(l => new WingetEntry(Column(l, 0), Column(l, 1), Column(l, 2))).ToList();
    }

    /// <summary>
    /// The winget entry of a program: same name ignoring case (winget ends a name it cut with
    /// "…", which then matches by its start); among several, the one with the program's version.
    /// </summary>
    public static WingetEntry? Match(string name, string version, List<WingetEntry> installed)
    {
        var same = installed.Where(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            || (e.Name.EndsWith('…') && name.StartsWith(e.Name[..^1], StringComparison.OrdinalIgnoreCase))).ToList();
        return same.FirstOrDefault(e => e.Version == version) ?? same.FirstOrDefault();
    }
}
