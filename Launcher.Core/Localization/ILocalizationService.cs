using System.Globalization;

namespace Launcher.Core.Localization;

/// <summary>The launcher's string tables: a text per key in the current language.</summary>
public interface ILocalizationService
{
    /// <summary>The text for <paramref name="key"/>; English where the language lacks it, the key itself
    /// where no table has it.</summary>
    string this[string key] { get; }

    CultureInfo CurrentCulture { get; }

    void SetCulture(CultureInfo culture);

    event EventHandler? CultureChanged;
}
