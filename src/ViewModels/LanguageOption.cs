/*
 * Pairs a language code with its display name, compared by value as a record.
 */
namespace Launcher.App.ViewModels;

public sealed record LanguageOption(string Code, string DisplayName);
