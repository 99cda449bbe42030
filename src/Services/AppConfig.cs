using System.IO;

namespace AppRescate.Services;

/// Centralised options used by the backup flow.
public static class AppConfig
{
    /// Default folder for backups: <c>Documents\AppRescate</c>.
    public static string BackupFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AppRescate");
}
