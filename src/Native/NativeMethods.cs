/*
 * Declares the Windows calls the services use: msi.dll to open a package database, run a query
 * view and fetch its records, list a product's features, query their state and read product
 * properties, and shell32 and user32 to get and release icons. Text that msi.dll returns goes
 * through ReadString, which sizes the buffer with one call and fills it with a second. The
 * database, view and record handles are Windows Installer handles and are released with
 * MsiCloseHandle.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AppRescate.Native;

/// <summary>Windows Installer INSTALLSTATE values that MsiInspector keeps.</summary>
public enum InstallState
{
    /// <summary>
    /// MsiQueryFeatureStateW returns a plain int; only these two of its values have names here.
    /// </summary>
    Local = 3,
    Source = 4,
}

/// <summary>
/// Windows Installer (msi.dll), shell32 and user32 calls.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// ERROR_MORE_DATA, which ReadString accepts from the sizing call the same as success.
    /// </summary>
    private const uint ErrorMoreData = 234;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiOpenDatabaseW(string path, IntPtr persist, out nint db);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiDatabaseOpenViewW(nint db, string query, out nint view);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiViewExecute(nint view, IntPtr record);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiViewFetch(nint view, out nint record);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiCloseHandle(nint handle);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiEnumFeaturesW(string product, uint index, StringBuilder feature, StringBuilder parent);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern int MsiQueryFeatureStateW(string product, string feature);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfoW(string product, string property, StringBuilder? value, ref uint length);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetStringW(nint record, uint field, StringBuilder? value, ref uint length);

    /// <summary>A product property (LocalPackage, InstallSource...); null on any error.</summary>
    public static string? GetProductInfo(string productCode, string property)
        => ReadString((StringBuilder? b, ref uint n) => MsiGetProductInfoW(productCode, property, b, ref n));

    /// <summary>A field of a record as text; empty on any error.</summary>
    public static string GetRecordString(nint record, uint field)
        => ReadString((StringBuilder? b, ref uint n) => MsiRecordGetStringW(record, field, b, ref n)) ?? "";

    /// <summary>
    /// A named delegate is used instead of Func because Func cannot take a ref parameter.
    /// </summary>
    private delegate uint StringCall(StringBuilder? buffer, ref uint length);

    /// <summary>
    /// The msi.dll way of returning text: a call with no buffer gives the length (without the
    /// terminator), a second one fills a buffer of that size.
    /// </summary>
    private static string? ReadString(StringCall call)
    {
        uint len = 0;
        var rc = call(null, ref len);
        // The sizing call may answer 0 or ERROR_MORE_DATA; any other code, such as an unknown
        // product or property, ends in null.
        if (rc != 0 && rc != ErrorMoreData) return null;
        // The length reported excludes the terminator, so a value of 8 characters reports 8 and
        // the buffer is made 9.
        len++;
        var sb = new StringBuilder((int)len);
        // A second call that fails also gives null, so a partly filled buffer is never returned.
        return call(sb, ref len) == 0 ? sb.ToString() : null;
    }

    public const uint SHGFI_ICON = 0x100;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// The fixed lengths of 260 and 80 characters match the native SHFILEINFOW, so the
        /// marshalled size is the one SHGetFileInfoW expects.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr SHGetFileInfoW(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    /// <summary>
    /// The icon handles that ExtractIconExW returns, like the hIcon that SHGetFileInfoW fills with
    /// SHGFI_ICON, belong to the caller and are freed with DestroyIcon.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern uint ExtractIconExW(string file, int index, IntPtr[] large, IntPtr[]? small, uint icons);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(IntPtr icon);
}
