using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace AppRescate.Services;

/// <summary>
/// Idioma de la interfaz. Diccionarios JSON embebidos (*.i18n.&lt;código&gt;.json),
/// con inglés como fallback: si falta una traducción, se ve en inglés y, si
/// tampoco existe, la clave cruda. El indexador va a mano para que los bindings
/// se refresquen al cambiar de idioma.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? LanguageChanged;
    /// <summary>Idiomas disponibles, en el orden del selector.</summary>
    public static readonly LangInfo[] Languages =
    [
        new("es", "Español"), new("en", "English"),
        new("pt", "Português"), new("fr", "Français"),
        new("de", "Deutsch"), new("it", "Italiano"),
        new("nl", "Nederlands"), new("pl", "Polski"),
        new("ro", "Română"), new("cs", "Čeština"),
        new("hu", "Magyar"), new("el", "Ελληνικά"),
        new("sv", "Svenska"), new("da", "Dansk"),
        new("nb", "Norsk"), new("fi", "Suomi"),
        new("tr", "Türkçe"), new("ru", "Русский"),
        new("uk", "Українська"), new("ar", "العربية", Rtl: true),
        new("hi", "हिन्दी", "Nirmala UI"),
        new("bn", "বাংলা", "Nirmala UI"), new("th", "ไทย", "Leelawadee UI"),
        new("vi", "Tiếng Việt"), new("id", "Bahasa Indonesia"),
        new("ms", "Bahasa Melayu"),
        new("zh-Hans", "简体中文", "Microsoft YaHei UI"),
        new("zh-Hant", "繁體中文", "Microsoft JhengHei UI"),
        new("ja", "日本語", "Yu Gothic UI"), new("ko", "한국어", "Malgun Gothic"),
    ];

    private readonly Dictionary<string, Dictionary<string, string>> _cache = new();
    private Dictionary<string, string> _current = new();
    private Dictionary<string, string> _fallback = new();
    /// <summary>
    /// Starts on English only until the constructor runs Apply.
    /// </summary>
    public LangInfo Current { get; private set; } = Languages[1];

    private Loc()
    {
        // The fallback is loaded before Apply, so the indexer can already fall back to English
        // while the first language's change notifications are raised.
        _fallback = Load("en");
        // Order of preference is the saved choice, then the system language, then English. A saved
        // code that is not in Languages is ignored rather than failing.
        Apply(Find(ReadSaved()) ?? Find(DetectSystem()) ?? Languages[1], save: false);
    }

    /// <summary>El indexador con nombre <c>Item</c> es el que enganchan los bindings {Binding [CLAVE]}.</summary>
    public string this[string key]
        => _current.TryGetValue(key, out var v) ? v
            : _fallback.TryGetValue(key, out var f) ? f : key;

    /// <summary>Traducción de una clave, con placeholders {0} opcionales.</summary>
    public static string T(string key) => I[key];
    /// <summary>
    /// Arguments arrive as strings when they come through Text, so numeric format specifiers in a
    /// translation will not apply to them.
    /// </summary>
    public static string T(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, I[key], args);

    /// <summary>
    /// The unit separator is used because it is unlikely to appear in a key or an argument. An
    /// argument that contains it would split into extra arguments.
    /// </summary>
    private const char Sep = '\u001F';

    /// <summary>Codifica una clave y sus argumentos separados por \x1f, para traducirlos más tarde con <see cref="Text"/>.</summary>
    public static string Key(string key, params object[] args)
        => string.Join(Sep, new[] { key }.Concat(args.Select(a => a?.ToString() ?? "")));

    /// <summary>Decodifica lo creado por <see cref="Key"/>: el primer trozo es la clave del diccionario
    /// y el resto, los argumentos del formato.</summary>
    public static string Text(string? encoded)
    {
        // Null or empty input gives an empty string, not the raw key.
        if (string.IsNullOrEmpty(encoded)) return "";
        var p = encoded.Split(Sep);
        return p.Length == 1 ? T(p[0]) : T(p[0], p.Skip(1).Cast<object>().ToArray());
    }

    public void SetLanguage(string code)
    {
        var l = Find(code);
        // Selecting the current language, or an unknown code, does nothing and writes no file.
        if (l is null || l == Current) return;
        Apply(l, save: true);
    }

    private void Apply(LangInfo lang, bool save)
    {
        Current = lang;
        _current = Load(lang.Code);
        // A code that .NET does not know as a culture leaves the previous UI culture in place.
        // Translations still switch.
        try { CultureInfo.CurrentUICulture = new CultureInfo(lang.Code); } catch { }
        if (save)
        {
            // A failure to save is swallowed, so the language still changes but will not persist
            // across runs.
            try { Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!); File.WriteAllText(SettingsFile, lang.Code); }
            catch { }
        }
        // "Item[]" tells WPF that every indexer binding is stale, so all {Binding [KEY]} targets
        // re-read together.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
        LanguageChanged?.Invoke();
    }

    /// <summary>Diccionarios con solo las claves R_* de cada idioma, para el restaurador generado.</summary>
    public static string RestoreStringsJson()
    {
        // Only R_* keys are exported, for all thirty languages. A language with no resource yields
        // an empty object.
        var data = Languages.ToDictionary(l => l.Code,
            l => I.Load(l.Code).Where(kv => kv.Key.StartsWith("R_", StringComparison.Ordinal))
                               .ToDictionary(kv => kv.Key, kv => kv.Value));
        return JsonSerializer.Serialize(data,
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    private Dictionary<string, string> Load(string code)
    {
        // Dictionaries are cached per code, including empty ones for missing resources, so the
        // assembly is scanned once per language.
        if (_cache.TryGetValue(code, out var ya)) return ya;
        var d = new Dictionary<string, string>();
        var asm = Assembly.GetExecutingAssembly();
        // The match is by suffix, so "zh-Hans" and "zh-Hant" do not collide. The first matching
        // name wins.
        var res = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(".i18n." + code + ".json", StringComparison.OrdinalIgnoreCase));
        if (res != null)
        {
            using var s = asm.GetManifestResourceStream(res)!;
            d = JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? d;
        }
        _cache[code] = d;
        return d;
    }

    /// <summary>
    /// The comparison trims and ignores case, so a saved file with a trailing newline still
    /// matches.
    /// </summary>
    private static LangInfo? Find(string? code)
        => string.IsNullOrWhiteSpace(code) ? null
            : Languages.FirstOrDefault(l => l.Code.Equals(code.Trim(), StringComparison.OrdinalIgnoreCase));

    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppRescate", "idioma.txt");

    /// <summary>
    /// Single shared instance; the XAML extension and the converters bind to it, so every binding
    /// sees the same language switch.
    /// </summary>
    public static Loc I { get; } = new();

    private static string? ReadSaved()
    {
        try { return File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile) : null; }
        catch { return null; }
    }

    /// <summary>Idioma del sistema, mapeado a uno de los 30 soportados (zh-Hans/zh-Hant por script+región, nb para noruego).</summary>
    private static string? DetectSystem()
    {
        var ui = CultureInfo.CurrentUICulture;
        var n = ui.Name;
        // A Chinese culture is mapped by script or region. For example, "zh-TW" and "zh-Hant-HK"
        // map to zh-Hant, while "zh-CN" and "zh-SG" map to zh-Hans.
        if (n.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return n.Contains("Hant") || n.EndsWith("TW")
                || n.EndsWith("HK") || n.EndsWith("MO")
                ? "zh-Hant" : "zh-Hans";
        var two = ui.TwoLetterISOLanguageName; // "nn"/"no" -> "nb"
        // Other two-letter codes pass through. Codes not in Languages make Find return null, so
        // the caller falls back to English.
        return two is "nn" or "no" ? "nb" : two;
    }
}

/// <summary>Extensión de marcado: en XAML, <c>Text="{loc:T MENU_NUEVO}"</c>.
/// Mode=OneWay porque el indexador es de solo lectura y un binding TwoWay
/// fallaría al escribir de vuelta.</summary>
public sealed class TExtension : MarkupExtension
{
    public TExtension(string key) => Key = key;
    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding("[" + Key + "]")
        {
            Source = Loc.I,
            Mode = BindingMode.OneWay,
        }.ProvideValue(serviceProvider);
}

/// <summary>Rutas en interfaz RTL (árabe): WPF invierte el orden visual de las barras.
/// Envolver el valor en marcas LRM lo mantiene de izquierda a derecha.</summary>
public sealed class LtrConverter : IValueConverter
{
    private const string Lrm = "\u200E";
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Loc.I.Current.Rtl && value is string s && s.Length > 0 ? Lrm + s + Lrm : value;

    /// <summary>
    /// This strips only the LRM character added by Convert.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string s ? s.Trim(Lrm[0]) : value;
}
