namespace AppRescate.Services;

/// Centralised options used by the backup flow.
public static class AppConfig
{
    /// Default folder for backups: <c>Documents\AppRescate</c>.
    public static string BackupFolder { get; } = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "AppRescate");
}
