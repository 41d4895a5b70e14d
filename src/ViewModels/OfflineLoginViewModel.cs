/*
 * Adds a profile from a name. The name must be 3–16 letters, digits or underscores. A stored
 * non-Microsoft account with the same name (ignoring case) is reused; otherwise a new offline
 * account with the name-derived uuid is prepared. With a password, the backend signs in and the
 * account and session go to IOfflineProfileService. Without one, only a new account is stored. The
 * stored account is then read back by id, and Succeeded is raised only after IsBusy has been
 * cleared.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;

namespace Launcher.App.ViewModels;

/// <summary>
/// Adds a profile by name: without a password an offline account, with one the PellaTia account of that name
/// (signed in on the backend, its session kept through <see cref="IOfflineProfileService"/>). A profile of the
/// same name that is already stored is reused.
/// </summary>
public sealed partial class OfflineLoginViewModel : ObservableObject
{
    private readonly IAccountStore _accounts;
    private readonly IPellaTiaApiClient _api;
    private readonly IOfflineProfileService _offlineProfiles;
    private readonly ILocalizationService _loc;

    public OfflineLoginViewModel(IAccountStore accounts, IPellaTiaApiClient api, IOfflineProfileService offlineProfiles, ILocalizationService loc)
    {
        _accounts = accounts;
        _api = api;
        _offlineProfiles = offlineProfiles;
        _loc = loc;
    }

    /// <summary>Raised with the stored account.</summary>
    public event EventHandler<Account>? Succeeded;

    public event EventHandler? Cancelled;

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string? _errorText;
    [ObservableProperty] private bool _isBusy;

    /// <summary>Set by the dialog's PasswordBox; empty for an offline account.</summary>
    public string Password { get; set; } = "";

    [RelayCommand]
    private async Task SignInAsync()
    {
        // Surrounding spaces are dropped before the check, so " Steve " is accepted as "Steve".
        var name = Username.Trim();
        if (!NameRule().IsMatch(name))
        {
            ErrorText = _loc["Auth.Offline.BadName"];
            return;
        }

        ErrorText = null;
        IsBusy = true;
        Account? result = null;
        try
        {
            // Microsoft accounts are never reused here, even if their name matches.
            var existing = _accounts.GetAll().FirstOrDefault(a => a.AccountType != AccountType.Microsoft
                && string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase));
            // New accounts get a dashless Guid id and the uuid an offline-mode server would assign
            // to the name.
            var account = existing ?? new Account
            {
                Id = Guid.NewGuid().ToString("N"),
                Username = name,
                Uuid = OfflineUuid(name),
                AccountType = AccountType.Offline,
            };
            // An empty password selects the offline path. Any password means a backend sign-in.
            if (Password.Length > 0)
            {
                var session = await _api.LoginMinecraftAsync(name, Password);
                // The session's user name replaces the typed one on the account handed over with
                // the session.
                _offlineProfiles.ApplySession(account with { Username = session.Username }, session);
            }
            else if (existing is null)
            {
                _accounts.AddOrUpdate(account);
            }

            // Reads the account back from the store. If nothing is stored under that id, result
            // stays null and Succeeded is not raised.
            result = _accounts.GetById(account.Id);
        }
        catch (PellaTiaApiException ex) when (ex.StatusCode < 500)
        {
            // Only backend answers below 500 count as a bad name or password. A server error from
            // the backend falls through to the "unavailable" branch below.
            ErrorText = _loc["Auth.Offline.BadPassword"];
        }
        catch (AccountLimitReachedException ex)
        {
            // The store's account limit is shown in the message.
            ErrorText = string.Format(_loc["Login.Error.AccountLimit"], ex.Limit);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or PellaTiaApiException)
        {
            // Network failures, cancellations or timeouts, and backend server errors all show the
            // same "unavailable" text.
            ErrorText = _loc["Profile.Activate.Unavailable"];
        }
        finally
        {
            IsBusy = false;
        }

        // Raised outside the try, so an exception from a handler is not turned into error text.
        if (result is not null)
        {
            Succeeded?.Invoke(this, result);
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);

    /// <summary>The uuid an offline-mode server gives the name (name-based, version 3, of "OfflinePlayer:name").</summary>
    private static string OfflineUuid(string name)
    {
        // MD5 of the UTF-8 bytes of "OfflinePlayer:" followed by the name.
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        // Sets the high nibble of byte 6 to 3, the name-based MD5 version.
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
        // Sets the top two bits of byte 8 to 10, the RFC 4122 variant.
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        // bigEndian: true keeps the hash bytes in the order they appear in the formatted uuid
        // string.
        return new Guid(hash, bigEndian: true).ToString();
    }

    /// <summary>
    /// Matches 3 to 16 ASCII letters, digits or underscores, with nothing else.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_]{3,16}$")]
    private static partial Regex NameRule();
}
