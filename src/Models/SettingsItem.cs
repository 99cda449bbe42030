using System;
using System.IO;
using AppRescate.Services;

namespace AppRescate.Models;

public enum SettingsKind { Folder, Registry }

/// <summary>
/// Carpeta o clave del registro donde un programa guarda ajustes.
/// BaseToken/RelativePath permiten trasladar la ruta a otro PC (los usuarios tienen
/// distinto nombre).
/// </summary>
public sealed class SettingsItem : Observable
{
    public SettingsKind Kind { get; init; }
    public string Path { get; init; } = "";          // ruta expandida, como se muestra/usa aquí
    public string BaseToken { get; init; } = "";     // %APPDATA%/%LOCALAPPDATA%/%PROGRAMDATA%/HKCU/HKLM/""
    public string RelativePath { get; init; } = "";  // parte tras el token

    private long _size = -1;

    /// <summary>Bytes de la carpeta. -1 = todavía calculando.</summary>
    public long SizeBytes
    {
        get => _size;
        // Changing the size also changes SizeText, so bindings on it must be notified here as
        // well.
        set { if (Set(ref _size, value)) Raise(nameof(SizeText)); }
    }

    // ------- seleccionable (filtrado antes del backup) -------
    private bool _selected = true;
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }

    public string Icon => Kind == SettingsKind.Folder ? "📁" : "🗝";
    /// <summary>
    /// Machine-wide means HKLM keys or folders under %PROGRAMDATA%, so they are outside any user
    /// profile.
    /// </summary>
    public bool IsMachineWide => Path.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) || BaseToken == "%PROGRAMDATA%";
    /// <summary>
    /// Registry items never show a size. A folder shows the calculating text while SizeBytes is
    /// negative.
    /// </summary>
    public string SizeText => Kind == SettingsKind.Registry
        ? Loc.T(IsMachineWide ? "RegMachine" : "RegUser")
        : SizeBytes < 0 ? Loc.T("Calculating")
        : IsMachineWide ? Loc.T("FolderMachine", Format.Bytes(SizeBytes)) : Format.Bytes(SizeBytes);

    /// <summary>
    /// Called when the language changes, so that localized text is read again.
    /// </summary>
    public void RefreshTexts()
    {
        Raise(nameof(SizeText));
        Raise(nameof(Path));
    }
}
