/*
 * Thrown when adding an account would exceed the store's limit; carries that limit.
 */
namespace Launcher.Core.Accounts;

public sealed class AccountLimitReachedException : Exception
{
    public AccountLimitReachedException(int limit)
        : base($"At most {limit} accounts can be added.")
    {
        Limit = limit;
    }

    public int Limit { get; }
}
