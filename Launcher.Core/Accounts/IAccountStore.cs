namespace Launcher.Core.Accounts;

/// <summary>The stored accounts, exactly one of them the default while any exist.</summary>
public interface IAccountStore
{
    /// <summary>Raised after every write.</summary>
    event EventHandler? Changed;

    IReadOnlyList<Account> GetAll();

    Account? GetDefault();

    Account? GetById(string id);

    Account? GetByUuid(string uuid);

    /// <summary>Adds the account, or replaces the one with its id; the first account becomes the default.
    /// Returns the stored snapshot.</summary>
    /// <exception cref="AccountLimitReachedException">A new account past the limit.</exception>
    Account AddOrUpdate(Account account);

    void Remove(string id);

    void SetDefault(string id);

    void SetHideGamertag(string id, bool hide);

    void SetLinkedMicrosoft(string accountId, string msAccountId);
}
