/*
 * Keeps the account list in memory behind one lock, read once from the JSON file and rewritten
 * whole after every change. Each mutator edits the list under the lock, then calls Write, which
 * saves the file and raises Changed. Changed is posted to the creating thread's context when the
 * write came from another thread. The store assigns IsDefault itself rather than trusting the
 * caller's flag: the first account added gets it, removal hands it on, and SetDefault moves it.
 */
using System.Text.Json;
using Launcher.Core.Config;
using Launcher.Core.Json;

namespace Launcher.Core.Accounts;

/// <summary>The accounts in one JSON file in the data folder.</summary>
public sealed class AccountStore : IAccountStore
{
    public const int MaxAccounts = 20;

    private readonly string _path;
    private readonly object _gate = new();
    // Where Changed is raised for a write from another thread: the context (the UI thread) the store was created on.
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly int _threadId = Environment.CurrentManagedThreadId;
    private List<Account> _accounts;

    public AccountStore(string? path = null)
    {
        _path = path ?? LauncherPaths.AccountsFile;
        // A missing file means no accounts, and a file holding JSON null also gives an empty list.
        _accounts = File.Exists(_path)
            ? JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(_path), LauncherJson.File) ?? []
            : [];
    }

    public event EventHandler? Changed;

    public IReadOnlyList<Account> GetAll()
    {
        lock (_gate)
        {
            // Returns a copy, so callers can enumerate it while other threads change the list.
            return _accounts.ToList();
        }
    }

    public Account? GetDefault()
    {
        lock (_gate)
        {
            return _accounts.FirstOrDefault(a => a.IsDefault);
        }
    }

    public Account? GetById(string id)
    {
        lock (_gate)
        {
            return _accounts.FirstOrDefault(a => a.Id == id);
        }
    }

    public Account? GetByUuid(string uuid)
    {
        lock (_gate)
        {
            return _accounts.FirstOrDefault(a => string.Equals(a.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
        }
    }

    public Account AddOrUpdate(Account account)
    {
        lock (_gate)
        {
            var index = _accounts.FindIndex(a => a.Id == account.Id);
            // Only a new id counts against the limit, so updating one of 20 stored accounts still
            // succeeds.
            if (index < 0 && _accounts.Count >= MaxAccounts)
            {
                throw new AccountLimitReachedException(MaxAccounts);
            }

            // The caller's IsDefault is ignored: a new account is default only if the list was
            // empty, and an update keeps the stored flag.
            var isDefault = index < 0 ? _accounts.Count == 0 : _accounts[index].IsDefault;
            account = account with { IsDefault = isDefault };
            if (index < 0)
            {
                _accounts.Add(account);
            }
            else
            {
                _accounts[index] = account;
            }
        }

        Write();
        return account;
    }

    public void Remove(string id)
    {
        lock (_gate)
        {
            var removed = _accounts.RemoveAll(a => a.Id == id);
            if (removed == 0)
            {
                return;
            }

            // If the removed account was the default, the first remaining one inherits the flag,
            // so a non-empty list keeps a default.
            if (_accounts.Count > 0 && !_accounts.Any(a => a.IsDefault))
            {
                _accounts[0] = _accounts[0] with { IsDefault = true };
            }
        }

        Write();
    }

    public void SetDefault(string id)
    {
        lock (_gate)
        {
            if (!_accounts.Any(a => a.Id == id))
            {
                return;
            }

            // Rebuilds the list so that the chosen id is the only default.
            _accounts = _accounts.Select(a => a with { IsDefault = a.Id == id }).ToList();
        }

        Write();
    }

    public void SetHideGamertag(string id, bool hide) => Change(id, a => a with { HideGamertag = hide });

    public void SetLinkedMicrosoft(string accountId, string msAccountId) =>
        Change(accountId, a => a with { LinkedMicrosoftAccountId = msAccountId });

    private void Change(string id, Func<Account, Account> change)
    {
        lock (_gate)
        {
            var index = _accounts.FindIndex(a => a.Id == id);
            if (index < 0)
            {
                return;
            }

            _accounts[index] = change(_accounts[index]);
        }

        Write();
    }

    private void Write()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_accounts, LauncherJson.File));
        }

        if (_context is null || Environment.CurrentManagedThreadId == _threadId)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            _context.Post(_ => Changed?.Invoke(this, EventArgs.Empty), null);
        }
    }
}
