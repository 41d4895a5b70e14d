using Launcher.Core.Accounts;

namespace Launcher.App.Services;

/// <summary>Applies a skin PNG (file or URL) to an account: the local skin files, then the backend.</summary>
public interface ISkinService
{
    /// <summary>Raised once the local skin files changed.</summary>
    event EventHandler? SkinChanged;

    /// <summary>True when the backend took the skin too; false when it was saved locally only.</summary>
    Task<bool> ApplyAsync(Account account, string fileOrUrl, string variant = "classic");
}
