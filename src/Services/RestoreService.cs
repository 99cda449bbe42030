using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using AppRescate.Models;

namespace AppRescate.Services;

/// <summary>Datos legibles de un backup, leídos del manifest.json del zip sin extraerlo.</summary>
public sealed record BackupSummary(string AppName, string Version, string Publisher,
    string CreatedAt, string CreatedOn, string InstallerType, string? WingetId,
    int Folders, int RegistryKeys, string Website, string Launcher);

/// <summary>Restaura un backup extrayendo el zip y lanzando el restaurador que el propio backup trae.</summary>
public static class RestoreService
{
    public static BackupSummary ReadSummary(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // A zip without manifest.json is rejected as not being a backup before anything else is
        // read.
        using var s = (zip.GetEntry("manifest.json") ?? throw new InvalidDataException(Loc.T("NotBackup"))).Open();
        using var doc = JsonDocument.Parse(s);
        var root = doc.RootElement;
        static string Str(JsonElement o, string p) => o.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        int Count(string p) => root.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Array ? v.GetArrayLength() : 0;
        // GetProperty throws when "app" is missing. Every other field defaults to "" or 0 instead.
        var app = root.GetProperty("app");
        // When the installer object is missing or is not an object (null), the type reads "none".
        // When it is present but has no kind, the type reads "".
        var installerType = root.TryGetProperty("installer", out var inst) && inst.ValueKind == JsonValueKind.Object ? Str(inst, "kind") : "none";
        var winget = root.TryGetProperty("winget", out var w) && w.ValueKind == JsonValueKind.Object ? Str(w, "id") : null;
        return new BackupSummary(Str(app, "name"), Str(app, "version"), Str(app, "publisher"),
            Str(root, "createdAt"), Str(root, "createdOn"),
            installerType, winget, Count("settings"), Count("registry"), Str(app, "website"), Str(root, "launcher"));
    }

    /// <summary>Extrae a la carpeta de restauraciones y devuelve la ruta donde quedó.</summary>
    public static async Task<string> LaunchAsync(string zipPath, bool dataOnly)
    {
        // A timestamped folder to the second keeps each restore separate. Two restores within the
        // same second share a folder, and the later one overwrites files.
        var dest = Path.Combine(AppConfig.BackupFolder, "Restauraciones", DateTime.Now.ToString("yyyy-MM-dd HHmmss"));
        await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, dest, overwriteFiles: true));
        // El lanzador indicado en el manifest tiene prioridad; si no, Restaurar.cmd.
        var summary = ReadSummary(zipPath);
        // The manifest's launcher is tried first and must exist after extraction. Without either
        // launcher, the restore fails after extracting.
        var launcher = new[] { summary.Launcher, "Restaurar.cmd" }
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => Path.Combine(dest, n))
            .FirstOrDefault(File.Exists)
            ?? throw new InvalidDataException(Loc.T("NoLauncher"));
        // El restaurador lee lang.txt para mostrar sus mensajes en el idioma actual.
        File.WriteAllText(Path.Combine(dest, "lang.txt"), Loc.I.Current.Code, new UTF8Encoding(false));
        // Con BOM: PowerShell 5.1 lee los .ps1/.json sin él como ANSI y rompe los acentos.
        // El .cmd va sin BOM.
        if (!File.Exists(Path.Combine(dest, "restore-strings.json")))
        {
            // Backups anteriores al restaurador multiidioma: se añaden la tabla de textos
            // y el script actual.
            File.WriteAllText(Path.Combine(dest, "restore-strings.json"), Loc.RestoreStringsJson(), new UTF8Encoding(true));
            // The current script is paired with the strings file, since an older restore.ps1 would
            // not read it.
            File.WriteAllText(Path.Combine(dest, "restore.ps1"), BackupService.RestoreScript(), new UTF8Encoding(true));
        }
        // Modo solo datos: lanzador propio que pasa -SoloDatos al script.
        if (dataOnly)
        {
            // The launcher file name is localized, so it differs per UI language. The manifest
            // launcher is replaced here.
            launcher = Path.Combine(dest, Loc.T("FileRestoreDataCmd"));
            File.WriteAllText(launcher,
                "@echo off\r\n" +
                "chcp 65001 >nul\r\n" +
                "title AppRescate\r\n" +
                "powershell -NoProfile -ExecutionPolicy Bypass -File \"%~dp0restore.ps1\" -SoloDatos\r\n" +
                "echo.\r\npause\r\n", new UTF8Encoding(false));
        }

        // Se abre a través de explorer.exe, con la ruta entrecomillada.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{launcher}\"") { UseShellExecute = true });
        return dest;
    }
}
