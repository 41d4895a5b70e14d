using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Config;
using Launcher.Core.Instances;
using Launcher.Core.Migration;

namespace Launcher.App.Services;

/// <summary>
/// Outcome of an import run: the importer's result plus the accounts that
/// still need the user to sign in again.
/// </summary>
public sealed record MigrationResult(
    TauriImportResult Import,
    IReadOnlyList<Account> NeedingReauth);

/// <summary>
/// App-side wrapper around <see cref="TauriImporter"/> that handles the
/// one-off onboarding prompt flow: detect → offer to user → run import →
/// follow up with a silent re-auth pass for accounts that didn't transfer
/// cleanly.
/// </summary>
public sealed class MigrationService
{
    private readonly TauriImporter _importer;
    private readonly IAccountStore _accounts;
    private readonly IInstanceStore _instances;
    private readonly LauncherSettings _settings;
    private readonly IPellaTiaAuthService _pellaTiaAuth;

    public MigrationService(
        TauriImporter importer,
        IAccountStore accounts,
        IInstanceStore instances,
        LauncherSettings settings,
        IPellaTiaAuthService pellaTiaAuth)
    {
        _importer = importer;
        _accounts = accounts;
        _instances = instances;
        _settings = settings;
        _pellaTiaAuth = pellaTiaAuth;
    }

    /// <summary>Whether the source profile directory is present on disk.</summary>
    public bool DetectTauriInstall() => _importer.DetectTauriInstall();

    /// <summary>
    /// True when onboarding should surface the import offer: the user
    /// hasn't already answered the prompt (regardless of Import or Skip),
    /// no accounts exist yet, AND the source is detected.
    /// </summary>
    public bool ShouldOfferOnOnboarding() =>
        !_settings.TauriImportOffered
        && _accounts.GetAll().Count == 0
        && DetectTauriInstall();

    /// <summary>
    /// Marks the offer as handled. Called when the user accepts OR
    /// declines; once set, OnboardingViewModel won't re-prompt even
    /// if their accounts are still empty on the next launch.
    /// </summary>
    public void MarkOffered()
    {
        // Idempotent, so repeated calls don't rewrite settings.
        if (_settings.TauriImportOffered) return;
        _settings.TauriImportOffered = true;
        _settings.Save();
    }

    /// <summary>
    /// Runs the import and returns a friendlier shape the UI can act on.
    /// PellaTia accounts that need re-auth are first retried via silent
    /// auto-login; whatever still fails is returned for the UI to handle.
    /// </summary>
    public async Task<MigrationResult> RunImportAsync(
        IProgress<TauriImportProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Task.Run keeps any synchronous part of the import off the calling thread. Because the
        // token goes to Task.Run as well, a token cancelled before start means the importer never
        // runs. Importer exceptions propagate to the caller.
        var result = await Task.Run(
            () => _importer.RunAsync(_accounts, _instances, _settings, progress, ct),
            ct);

        // Walk every account that didn't transfer cleanly. PellaTia
        // accounts get a silent auto-login attempt; any account the silent
        // path can't recover is left for the user to re-authenticate.
        var stillNeedingReauth = new List<Account>();
        // Accounts are retried one at a time, in the importer's order.
        foreach (var account in result.Accounts.NeedingReauth)
        {
            if (account.AccountType == AccountType.PellaTia)
            {
                try
                {
                    // Success means no exception. Any exception, cancellation included, keeps the
                    // account for the user.
                    await _pellaTiaAuth.AutoLoginAsync(account.Username, ct);
                    continue; // silent re-auth succeeded, no user action needed
                }
                catch
                {
                    stillNeedingReauth.Add(account);
                }
            }
            else
            {
                // Non-PellaTia accounts have no silent path.
                stillNeedingReauth.Add(account);
            }
        }

        // Import still holds the importer's unfiltered NeedingReauth list. The UI should act on
        // the filtered second argument.
        return new MigrationResult(result, stillNeedingReauth);
    }
}
