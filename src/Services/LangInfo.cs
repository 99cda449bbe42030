namespace AppRescate.Services;

/// <summary>
/// A bundled language: its code, its own name (shown in the selector), fonts and
/// right-to-left flag.
/// </summary>
public sealed record LangInfo(string Code, string Native, string Fonts = "", bool Rtl = false)
{
    /// <summary>
    /// The selector shows each language by its own name.
    /// </summary>
    public override string ToString() => Native;
}
