using System.IO;
using System.Text;
using AppRescate.Models;
using AppRescate.Native;

namespace AppRescate.Services;

/// <summary>Inspección del MSI original de un producto: paquete en caché, CABs,
/// transforms aplicados y features instalados.</summary>
public static class MsiInspector
{
    public static MsiPackageInfo? Inspect(string productCode)
    {
        var local = NativeMethods.GetProductInfo(productCode, "LocalPackage");
        // A product with no cached package, or one whose cached file is gone, gives null rather
        // than a partial result.
        if (string.IsNullOrEmpty(local) || !File.Exists(local)) return null;

        var (complete, detail) = CheckPayload(local);
        // Si el paquete en caché no trae todo el payload, se prueba el origen de
        // instalación anotado por Windows Installer.
        string? sourceFolder = null;
        // The original install source is tried only when the cached package is incomplete. If it
        // is used, the package counts as complete and SourceFolder tells callers to use that
        // folder.
        if (!complete)
        {
            var srcRoot = NativeMethods.GetProductInfo(productCode, "InstallSource");
            var pkg = NativeMethods.GetProductInfo(productCode, "PackageName");
            try
            {
                if (!string.IsNullOrEmpty(srcRoot) && !string.IsNullOrEmpty(pkg)
                    && File.Exists(Path.Combine(srcRoot, pkg)))
                {
                    sourceFolder = srcRoot;
                    complete = true;
                    detail = Loc.Key("MsiUseSource");
                }
            }
            catch { }
        }

        long size = 0;
        // A size of 0 means the file could not be read, not that it is empty.
        try { size = new FileInfo(local).Length; } catch { }

        return new MsiPackageInfo
        {
            LocalPackage = local,
            SizeBytes = size,
            IsComplete = complete,
            Detail = detail,
            SourceFolder = sourceFolder,
            Transforms = ReadTransforms(productCode),
            InstalledFeatures = ReadInstalledFeatures(productCode),
        };
    }

    /// <summary>Un MSI está autocontenido si todos sus CABs van embebidos (Media.Cabinet que
    /// empieza por #) y existen en la tabla _Streams; sin CABs, no debe tener archivos en la tabla File.</summary>
    private static (bool complete, string detail) CheckPayload(string msiPath)
    {
        // A nonzero return is a Windows Installer error code. On failure the handle is not closed,
        // because no handle was opened.
        if (NativeMethods.MsiOpenDatabaseW(msiPath, IntPtr.Zero, out nint db) != 0)
            return (false, Loc.Key("MsiCantOpen"));
        try
        {
            var cabs = Query(db, "SELECT `Cabinet` FROM `Media`").Where(c => !string.IsNullOrEmpty(c)).ToList();
            var externos = cabs.Where(c => !c.StartsWith('#')).ToList();
            // A single external CAB makes the package incomplete, even when embedded CABs are also
            // present.
            if (externos.Count > 0)
                return (false, Loc.Key("MsiExternalCab", externos.Count));

            // Los CABs embebidos deben existir como stream en la tabla _Streams.
            var embebidos = cabs.Select(c => c.TrimStart('#')).ToList();
            if (embebidos.Count > 0)
            {
                var streams = new HashSet<string>(Query(db, "SELECT `Name` FROM `_Streams`"), StringComparer.Ordinal);
                var faltan = embebidos.Count(c => !streams.Contains(c));
                return faltan == 0
                    ? (true, Loc.Key("MsiComplete"))
                    : (false, Loc.Key("MsiMissingCab", faltan));
            }

            // There are no CABs at all, so an empty File table means the package carries no
            // payload to miss.
            var files = Query(db, "SELECT `File` FROM `File`");
            return files.Count == 0 ? (true, Loc.Key("MsiComplete")) : (false, Loc.Key("MsiLooseFiles"));
        }
        finally { NativeMethods.MsiCloseHandle(db); }
    }

    private static List<string> Query(nint db, string sql)
    {
        var r = new List<string>();
        // A view that fails to open, or a query that fails to execute, yields an empty list.
        // Callers cannot tell that apart from a table with no rows.
        if (NativeMethods.MsiDatabaseOpenViewW(db, sql, out nint view) != 0) return r;
        try
        {
            if (NativeMethods.MsiViewExecute(view, IntPtr.Zero) != 0) return r;
            while (NativeMethods.MsiViewFetch(view, out nint rec) == 0)
            {
                r.Add(NativeMethods.GetRecordString(rec, 1));
                // Each record handle is closed per row, so long tables do not leak handles.
                NativeMethods.MsiCloseHandle(rec);
            }
        }
        finally { NativeMethods.MsiCloseHandle(view); }
        return r;
    }

    private static List<string> ReadTransforms(string productCode)
    {
        var raw = NativeMethods.GetProductInfo(productCode, "Transforms");
        return string.IsNullOrWhiteSpace(raw) ? []
            : raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>Features instalados en local o desde el origen, para reinstalar con la misma selección.</summary>
    private static List<string> ReadInstalledFeatures(string productCode)
    {
        var resultado = new List<string>();
        // Indices run from 0 until MsiEnumFeaturesW returns nonzero, which includes the end of the
        // list and any error.
        for (uint i = 0; ; i++)
        {
            // 39 characters covers a feature name of at most 38 plus the terminator.
            var feature = new StringBuilder(39);
            var parent = new StringBuilder(39);
            if (NativeMethods.MsiEnumFeaturesW(productCode, i, feature, parent) != 0) break;
            // Estados de Win32 INSTALLSTATE: 3=Local, 4=Source. El resto se omite.
            var state = NativeMethods.MsiQueryFeatureStateW(productCode, feature.ToString());
            if (state == (int)InstallState.Local || state == (int)InstallState.Source)
                resultado.Add(feature.ToString());
        }
        return resultado;
    }

    /// <summary>Resuelve la ruta de un transform: los embebidos en el paquete (":") no se
    /// resuelven; se quitan los prefijos "@" y "|" y, si la ruta no existe, se busca en
    /// %WINDIR%\Installer\{ProductCode}\.</summary>
    public static string? ResolveTransform(string productCode, string transform)
    {
        // Both prefixes are removed before the embedded check, so "@:name" is treated as embedded.
        var limpio = transform.TrimStart('@', '|');
        if (limpio.StartsWith(':')) return null;
        if (File.Exists(limpio)) return limpio;
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "Installer", productCode, Path.GetFileName(limpio));
        return File.Exists(cache) ? cache : null;
    }
}
