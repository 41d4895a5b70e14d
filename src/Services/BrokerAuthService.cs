using System.Windows;
using System.Windows.Interop;
using Launcher.Core.Authentication;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;

namespace Launcher.App.Services;

/// <summary>
/// <see cref="IBrokerAuthService"/> on MSAL with the Windows broker (WAM), for the same app registration as the
/// device code. Every MSAL failure, the user's cancel in the broker included, is a <see cref="BrokerAuthException"/>.
/// </summary>
public sealed class BrokerAuthService : IBrokerAuthService
{
    private readonly IPublicClientApplication _app = PublicClientApplicationBuilder.Create(MicrosoftAuthService.ClientId)
        .WithAuthority(AadAuthorityAudience.PersonalMicrosoftAccount)
        .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows))
        .Build();

    public async Task<BrokerTokenResult?> AcquireTokenInteractiveAsync(CancellationToken ct)
    {
        // The broker's window sits on the active window (the sign-in dialog).
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
        try
        {
            var result = await _app.AcquireTokenInteractive([MicrosoftAuthService.XboxScope])
                .WithPrompt(Prompt.SelectAccount)
                .WithParentActivityOrWindow(new WindowInteropHelper(owner).Handle)
                .ExecuteAsync(ct);
            return new BrokerTokenResult(result.AccessToken, result.Account.HomeAccountId.Identifier);
        }
        catch (MsalException ex)
        {
            throw new BrokerAuthException(ex.Message, ex);
        }
    }

    public async Task<string> AcquireTokenSilentAsync(string homeAccountId, CancellationToken ct)
    {
        try
        {
            var account = await _app.GetAccountAsync(homeAccountId);
            return (await _app.AcquireTokenSilent([MicrosoftAuthService.XboxScope], account).ExecuteAsync(ct)).AccessToken;
        }
        catch (MsalException ex)
        {
            throw new BrokerAuthException(ex.Message, ex);
        }
    }
}
