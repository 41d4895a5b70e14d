namespace Launcher.Core.Authentication;

/// <summary>The Windows account broker (WAM): a Microsoft token without a device code.</summary>
public interface IBrokerAuthService
{
    /// <exception cref="BrokerAuthException">The broker is unavailable, was cancelled or failed.</exception>
    Task<BrokerTokenResult?> AcquireTokenInteractiveAsync(CancellationToken ct);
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
