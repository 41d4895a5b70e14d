/*
 * Keeps a settings form's language, music, graphics, version, cosmetic toggles and required-mod
 * chips in step with LauncherSettings.GamePreferences. LoadOptions and LoadVersionsAsync fill the
 * option lists and select the stored values. Later user edits go through the generated On…Changed
 * handlers into Persist, which writes to the preferences and saves. Both loaders run from the
 * constructor and again on every culture change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.Core.Config;
using Launcher.Core.Localization;
using Launcher.Core.Minecraft;

namespace Launcher.App.ViewModels;

// The shared game-preferences form; every change persists on the spot (LauncherSettings.Save).
// Changes are suppressed while the option LISTS are (re)built so those loads change nothing, and
// they rebuild on culture change.
public sealed partial class GamePreferencesFormViewModel : ObservableObject
{
    private readonly LauncherSettings _settings;
    private readonly ILocalizationService _loc;
    private readonly IVersionService _versions;
    /// <summary>
    /// Setting a Selected… or toggle property inside a rebuild fires its change handler, so Persist
    /// checks this flag to skip saving values the rebuild itself wrote back.
    /// </summary>
    private bool _suppressPersist;          // rebuilding options/selection — never persist
    /// <summary>
    /// Replaced with the localized label on each version load; ChosenVersion compares against it to
    /// tell "Any" from a real version id.
    /// </summary>
    private string _anyLabel = "Any";       // sentinel for "let the server decide" (no pin)

    public ObservableCollection<PrefOption> LanguageOptions { get; } = new();
    public ObservableCollection<PrefOption> MusicOptions { get; } = new();
    public ObservableCollection<PrefOption> GraphicsOptions { get; } = new();
    public ObservableCollection<string> Versions { get; } = new();   // "Any" + backend releases

    // Cosmetic toggles: Minimap and Fullbright. Persist on change.
    [ObservableProperty] private bool _minimapPref;
    [ObservableProperty] private bool _fullbrightPref;
    public ObservableCollection<RequiredModChipViewModel> RequiredModChips { get; } = new();

    public GamePreferencesFormViewModel(LauncherSettings settings, ILocalizationService loc, IVersionService versions)
    {
        _settings = settings;
        _loc = loc;
        _versions = versions;
        // Rebuild the localized labels on a language switch (preference Key values are stable).
        _loc.CultureChanged += (_, _) =>
        {
            LoadOptions();
            // The task is discarded; a failed release fetch is caught inside, leaving "Any" as the
            // only version option.
            _ = LoadVersionsAsync();
        };
        LoadOptions();
        _ = LoadVersionsAsync();
    }

    // The pinned version, or null for "Any".
    public string? ChosenVersion => SelectedVersion is { Length: > 0 } v && v != _anyLabel ? v : null;

    private void LoadOptions()
    {
        var prefs = _settings.GamePreferences;
        _suppressPersist = true;

        LanguageOptions.Clear();
        LanguageOptions.Add(new PrefOption(_loc["QuickSetup.Prefs.Language.Auto"], ""));
        foreach (var l in MinecraftLocales.Common)
            LanguageOptions.Add(new PrefOption(l.NativeName, l.Code));
        // A null stored language matches the Auto entry's empty key; an unknown stored code also
        // falls back to index 0 (Auto).
        SelectedLanguage = LanguageOptions.FirstOrDefault(o => o.Key == (prefs.GameLanguage ?? "")) ?? LanguageOptions[0];

        MusicOptions.Clear();
        foreach (var m in new[] { MusicPreference.Default, MusicPreference.Off, MusicPreference.Unmodified })
            MusicOptions.Add(new PrefOption(_loc[$"QuickSetup.Prefs.Music.{m}"], m.ToString()));
        // Options match by enum name, so a stored MusicPreference.Off selects the option whose Key
        // is "Off".
        SelectedMusic = MusicOptions.FirstOrDefault(o => o.Key == prefs.Music.ToString()) ?? MusicOptions[0];

        GraphicsOptions.Clear();
        foreach (var p in new[] { GraphicsProfile.Auto, GraphicsProfile.Low, GraphicsProfile.Medium, GraphicsProfile.High })
            GraphicsOptions.Add(new PrefOption(_loc[$"QuickSetup.Prefs.Graphics.{p}"], p.ToString()));
        SelectedGraphics = GraphicsOptions.FirstOrDefault(o => o.Key == prefs.Graphics.ToString()) ?? GraphicsOptions[0];

        MinimapPref = prefs.Minimap;
        FullbrightPref = prefs.Fullbright;

        // Server-required client-only mods: one toggle chip per catalog entry.
        if (RequiredModChips.Count == 0)
            foreach (var spec in RequiredModCatalog.All)
                RequiredModChips.Add(new RequiredModChipViewModel(spec, PersistRequiredMods));
        // Chips are built only on the first load, so a culture-change rebuild reuses them and only
        // resets their selection from the stored slugs, compared case-insensitively.
        var chosen = new HashSet<string>(prefs.RequiredMods, StringComparer.OrdinalIgnoreCase);
        foreach (var chip in RequiredModChips)
            chip.SetSelectedSilently(chosen.Contains(chip.Slug));

        _suppressPersist = false;
    }

    // One chip flipped: persist the current full selection.
    private void PersistRequiredMods() => Persist(p =>
        p.RequiredMods = RequiredModCatalog.NormalizeSlugs(
            RequiredModChips.Where(c => c.IsSelected).Select(c => c.Slug)));

    private async Task LoadVersionsAsync()
    {
        var newAnyLabel = _loc["QuickSetup.Version.Any"]; // localized "Any" sentinel
        // Computed before _anyLabel changes, so after a language switch the old "Any" text still
        // reads as no pin rather than as a version id.
        var keep = ChosenVersion ?? _settings.GamePreferences.PreferredVersion;
        var items = new List<string> { newAnyLabel };
        try
        {
            items.AddRange((await _versions.GetReleasesAsync()).Select(v => v.Id));
        }
        catch { /* offline — the picker still offers "Any" */ }

        // The flag is raised only after the await, around the synchronous list rebuild.
        _suppressPersist = true;
        _anyLabel = newAnyLabel;
        Versions.Clear();
        foreach (var v in items) Versions.Add(v);
        // Offline with PreferredVersion "1.20.1", Versions is just ["Any"], so "Any" is selected;
        // suppression keeps the stored pin from being cleared.
        SelectedVersion = keep is { Length: > 0 } k && Versions.Contains(k) ? k : _anyLabel;
        _suppressPersist = false;
    }

    private void Persist(Action<GamePreferences> change)
    {
        if (_suppressPersist) return;
        change(_settings.GamePreferences);
        // Every accepted change saves the whole settings object immediately; there is no batching.
        _settings.Save();
    }

    [ObservableProperty]
    private PrefOption? _selectedLanguage;

    [ObservableProperty]
    private PrefOption? _selectedMusic;

    [ObservableProperty]
    private PrefOption? _selectedGraphics;

    [ObservableProperty]
    private string? _selectedVersion;

    partial void OnSelectedLanguageChanged(PrefOption? value)
    {
        if (value is null) return;
        Persist(p => p.GameLanguage = value.Key.Length == 0 ? null : value.Key); // "" == Auto == unset
    }

    partial void OnSelectedMusicChanged(PrefOption? value)
    {
        // Keys come from the enum's ToString in LoadOptions, so TryParse turns them back into the
        // same value; an unparsable key changes nothing.
        if (value is not null && Enum.TryParse(value.Key, out MusicPreference m))
            Persist(p => p.Music = m);
    }

    partial void OnSelectedGraphicsChanged(PrefOption? value)
    {
        if (value is not null && Enum.TryParse(value.Key, out GraphicsProfile profile))
            Persist(p => p.Graphics = profile);
    }

    partial void OnSelectedVersionChanged(string? value)
    {
        if (value is null) return;
        // Stores ChosenVersion rather than the raw value, so selecting the "Any" label saves null
        // instead of the label text.
        Persist(p => p.PreferredVersion = ChosenVersion);
    }

    partial void OnMinimapPrefChanged(bool value) => Persist(p => p.Minimap = value);
    partial void OnFullbrightPrefChanged(bool value) => Persist(p => p.Fullbright = value);
}
