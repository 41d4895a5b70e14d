namespace Launcher.Core.Authentication;

/// <summary>The Windows account broker (WAM): a Microsoft token without a device code.</summary>
public interface IBrokerAuthService
{
    /// <exception cref="BrokerAuthException">The broker is unavailable, was cancelled or failed.</exception>
    Task<BrokerTokenResult?> AcquireTokenInteractiveAsync(CancellationToken ct);

    /// <summary>A new Microsoft access token for an account signed in through the broker, without a window.</summary>
    /// <exception cref="BrokerAuthException">The broker refused; the account must sign in again.</exception>
    Task<string> AcquireTokenSilentAsync(string homeAccountId, CancellationToken ct);
}

public sealed record BrokerTokenResult(string AccessToken, string HomeAccountId);

/// <summary>The broker gave no token; the device code takes over.</summary>
public sealed class BrokerAuthException : Exception
{
    public BrokerAuthException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
