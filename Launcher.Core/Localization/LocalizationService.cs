using System.Globalization;
using System.Text.Json;

namespace Launcher.Core.Localization;

/// <summary>
/// Reads the string tables embedded in this assembly (Strings/en.json, pl.json, de.json), one per
/// two-letter language code.
/// </summary>
public sealed class LocalizationService : ILocalizationService
{
    private const string Fallback = "en";

    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyDictionary<string, string> _current;

    public LocalizationService()
        : this(CultureInfo.CurrentUICulture)
    {
    }

    public LocalizationService(CultureInfo culture)
    {
        CurrentCulture = culture;
        _current = Table(culture.TwoLetterISOLanguageName);
    }

    public CultureInfo CurrentCulture { get; private set; }

    public event EventHandler? CultureChanged;

    public string this[string key] =>
        _current.TryGetValue(key, out var text) || Table(Fallback).TryGetValue(key, out text) ? text : key;

    public void SetCulture(CultureInfo culture)
    {
        CurrentCulture = culture;
        _current = Table(culture.TwoLetterISOLanguageName);
        CultureChanged?.Invoke(this, EventArgs.Empty);
    }

    private IReadOnlyDictionary<string, string> Table(string language)
    {
        lock (_tables)
        {
            if (_tables.TryGetValue(language, out var table))
            {
                return table;
            }

            // A language without a table reads as empty, so every lookup falls back to English.
            using var stream = typeof(LocalizationService).Assembly
                .GetManifestResourceStream($"Launcher.Core.Localization.Strings.{language.ToLowerInvariant()}.json");
            table = stream is null
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
            _tables[language] = table;
            return table;
        }
    }
}
