/*
 * Binds the settings page to LauncherSettings and to the services those settings control. The
 * constructor fills the backing fields directly from the saved settings and the current culture,
 * so the generated change hooks do not run and nothing is saved during construction. After that,
 * every property change writes its value into LauncherSettings and saves at once. The Discord and
 * ambient scene toggles also turn their service on or off. The update check and the Tauri import
 * commands report progress through localized status strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.Core.Config;
using Launcher.Core.Localization;

namespace Launcher.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ILocalizationService _loc;
    private readonly LauncherSettings _settings;
    private readonly DiscordPresenceService _discord;
    private readonly AmbientSceneService _scene;
    private readonly IUpdateService _updates;
    private readonly MigrationService _migration;
    private readonly IDialogService _dialogs;

    [ObservableProperty] private LanguageOption _selectedLanguage;
    [ObservableProperty] private bool _autoCloseOnLaunch;
    [ObservableProperty] private bool _reopenOnGameExit;
    [ObservableProperty] private bool _discordRichPresence;
    [ObservableProperty] private bool _ambientScene;
    [ObservableProperty] private string _statusText;
    [ObservableProperty] private string _importStatusText;

    public IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new("en", "English"),
        new("pl", "Polski"),
        new("de", "Deutsch"),
    ];

    public SettingsViewModel(
        ILocalizationService loc,
        LauncherSettings settings,
        DiscordPresenceService discord,
        AmbientSceneService scene,
        IUpdateService updates,
        MigrationService migration,
        IDialogService dialogs)
    {
        _loc = loc;
        _settings = settings;
        _discord = discord;
        _scene = scene;
        _updates = updates;
        _migration = migration;
        _dialogs = dialogs;

        // Matches on the two-letter ISO language name, ignoring case. For example, culture "de-DE"
        // gives "de" and selects Deutsch. An unlisted culture such as "fr" falls back to the first
        // entry, English.
        _selectedLanguage = Languages.FirstOrDefault(l =>
            string.Equals(l.Code, loc.CurrentCulture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
            ?? Languages[0];
        _autoCloseOnLaunch = settings.AutoCloseOnLaunch;
        _reopenOnGameExit = settings.ReopenOnGameExit;
        _discordRichPresence = settings.DiscordRichPresence;
        _ambientScene = settings.AmbientScene;
        // Detected once, here; the property has no setter and raises no change notification, so a
        // later install is not picked up.
        ShowTauriImport = _migration.DetectTauriInstall();
    }

    /// <summary>
    /// Strips build metadata after '+', so "1.2.3+abc" shows as "1.2.3". A missing or blank
    /// informational version shows "dev".
    /// </summary>
    public string VersionText =>
        string.Format(_loc["Settings.Updates.CurrentVersion"], string.IsNullOrWhiteSpace(FullVersionText) ? "dev" : FullVersionText.Split('+')[0]);

    public string? FullVersionText =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        StatusText = _loc["Settings.Updates.Status.Checking"];
        var result = await _updates.CheckAsync();
        // Any result not listed, including values added later, is reported as failed.
        StatusText = result switch
        {
            UpdateCheckResult.NotInstalled => _loc["Settings.Updates.Status.NotInstalled"],
            UpdateCheckResult.UpToDate => _loc["Settings.Updates.Status.UpToDate"],
            UpdateCheckResult.UpdateReadyOnExit => _loc["Settings.Updates.Status.ReadyOnExit"],
            _ => _loc["Settings.Updates.Status.Failed"],
        };
    }

    public bool ShowTauriImport { get; }

    [RelayCommand]
    private async Task ImportFromTauri()
    {
        ImportStatusText = _loc["Settings.Import.Status.Importing"];
        try
        {
            var result = await _migration.RunImportAsync();
            ImportStatusText = string.Format(_loc["Settings.Import.Status.Done"],
                result.Import.Accounts.Imported, result.Import.Instances.Imported);

            // The sign-in dialog opens once, however many Microsoft accounts need to sign in
            // again.
            if (result.NeedingReauth.Any(a => a.AccountType == Launcher.Core.Accounts.AccountType.Microsoft))
                _dialogs.ShowMicrosoftSignIn();
        }
        catch
        {
            ImportStatusText = _loc["Settings.Import.Status.Failed"];
        }
    }

    partial void OnSelectedLanguageChanged(LanguageOption value)
    {
        // Guards against a null selection before it reaches the culture lookup.
        if (value is null) return;
        _loc.SetCulture(CultureInfo.GetCultureInfo(value.Code));
        _settings.Language = value.Code;
        _settings.Save();
        // VersionText uses a localized template, so it must be raised again after the culture
        // changes.
        OnPropertyChanged(nameof(VersionText));
    }

    /// <summary>
    /// Each toggle is written and saved right away; there is no batching or undo.
    /// </summary>
    partial void OnAutoCloseOnLaunchChanged(bool value) { _settings.AutoCloseOnLaunch = value; _settings.Save(); }
    partial void OnReopenOnGameExitChanged(bool value) { _settings.ReopenOnGameExit = value; _settings.Save(); }

    partial void OnDiscordRichPresenceChanged(bool value)
    {
        _settings.DiscordRichPresence = value;
        // The service takes the new state before the settings are saved.
        _discord.SetEnabled(value);
        _settings.Save();
    }

    partial void OnAmbientSceneChanged(bool value)
    {
        _settings.AmbientScene = value;
        _scene.SetEnabled(value);
        _settings.Save();
    }
}
