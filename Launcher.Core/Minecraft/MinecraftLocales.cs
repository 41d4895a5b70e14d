using System.Globalization;

namespace Launcher.Core.Minecraft;

/// <summary>A game language: Minecraft's locale code and the language's own name.</summary>
public sealed record MinecraftLocale(string Code, string NativeName);

/// <summary>The game languages offered in the preferences and the launcher language's match.</summary>
public static class MinecraftLocales
{
    public static IReadOnlyList<MinecraftLocale> Common { get; } =
    [
        new("en_us", "English (US)"), new("en_gb", "English (UK)"), new("pl_pl", "Polski"), new("de_de", "Deutsch"),
        new("fr_fr", "Français"), new("es_es", "Español"), new("it_it", "Italiano"), new("pt_br", "Português (Brasil)"),
        new("nl_nl", "Nederlands"), new("cs_cz", "Čeština"), new("sv_se", "Svenska"), new("uk_ua", "Українська"),
        new("ru_ru", "Русский"), new("ja_jp", "日本語"), new("ko_kr", "한국어"), new("zh_cn", "简体中文"),
    ];

    /// <summary>The locale for a launcher language ("pl" or "pl-PL" is "pl_pl"); null or empty follows the
    /// system's language; a language without a listed locale is "en_us".</summary>
    public static string FromLauncherCulture(string? language)
    {
        var code = (string.IsNullOrEmpty(language) ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : language)
            .Split('-', '_')[0].ToLowerInvariant();
        return Common.FirstOrDefault(l => l.Code.StartsWith(code + "_", StringComparison.Ordinal))?.Code ?? "en_us";
    }
}
