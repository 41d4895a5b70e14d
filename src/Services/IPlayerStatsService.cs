using Launcher.Core.Accounts;

namespace Launcher.App.Services;

/// <summary>The player's hub stats and earned badges; null when the account has none to show.</summary>
public interface IPlayerStatsService
{
    Task<PlayerProfileStats?> GetStatsAsync(Account account, CancellationToken ct = default);
}
