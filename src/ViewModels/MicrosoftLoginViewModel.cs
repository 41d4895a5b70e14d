using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Diagnostics;
using System.Windows;

namespace Launcher.App.ViewModels;

/// <summary>
/// Drives the Microsoft sign-in flow: the Windows broker sign-in (<see cref="IBrokerAuthService"/>)
/// first, and — when the broker is unavailable or fails — the interactive device-code flow.
/// The signed-in account is then confirmed with the PellaTia claim service.
/// </summary>
public sealed partial class MicrosoftLoginViewModel : ObservableObject
{
    private readonly IMicrosoftAuthService _auth;
    private readonly IBrokerAuthService _broker;
    private readonly ILocalizationService _loc;
    private readonly IPellaTiaClaimService _claimService;
    private readonly ILogger<MicrosoftLoginViewModel> _logger;
    private readonly Action<string> _copyToClipboard;
    private readonly Action<string> _openUrl;
    private readonly Func<DateTimeOffset> _now;

    private CancellationTokenSource? _cts;
    private DateTimeOffset _codeExpiresAtUtc;

    public MicrosoftLoginViewModel(
        IMicrosoftAuthService auth,
        IBrokerAuthService broker,
        ILocalizationService loc,
        IPellaTiaClaimService claimService,
        ILogger<MicrosoftLoginViewModel>? logger = null,
        Action<string>? copyToClipboard = null,
        Action<string>? openUrl = null,
        Func<DateTimeOffset>? now = null)
    {
        _auth = auth;
        _broker = broker;
        _loc = loc;
        _claimService = claimService;
        _logger = logger ?? NullLogger<MicrosoftLoginViewModel>.Instance;
        // Clipboard and browser failures are caught where these delegates are called, and only
        // downgrade the hint.
        _copyToClipboard = copyToClipboard ?? (text => Clipboard.SetDataObject(text));
        _openUrl = openUrl ?? (url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
        // The injectable clock drives the code-expiry countdown.
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Raised on success, carrying the signed-in account (parent persists + switches to it).</summary>
    public event EventHandler<Account>? Succeeded;

    /// <summary>Raised when the user cancels.</summary>
    public event EventHandler? Cancelled;

    // ---- Device-code fallback state ----

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CopyCodeCommand))] private string? _userCode;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenBrowserCommand)),
     NotifyPropertyChangedFor(nameof(VerificationUriDisplay))]
    private string? _verificationUri;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorText;
    /// <summary>The current sign-in step: BrokerSignIn (the no-code WAM attempt), FetchingCode
    /// (requesting the device code), WaitingForUser (polling while the player finishes the sign-in),
    /// then Completing (Xbox/Xsts/Minecraft/ownership/profile). Failed shows the error + retry;
    /// Done shows the success status.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenBrowserCommand), nameof(CopyCodeCommand)),
     NotifyPropertyChangedFor(nameof(ShowCodeUi))]
    private MicrosoftLoginPhase _phase;
    [ObservableProperty] private string? _codeHint;
    [ObservableProperty] private bool _showRetry;

    /// <summary><see cref="VerificationUri"/> shown the way microsoft.com writes it on the sign-in screen - no scheme, no trailing slash.</summary>
    public string? VerificationUriDisplay => VerificationUri is { Length: > 0 } uri ? ToDisplayUri(uri) : null;

    /// <summary>False only once the sign-in has failed.</summary>
    public bool ShowCodeUi => Phase != MicrosoftLoginPhase.Failed;

    [RelayCommand]
    private async Task StartAsync()
    {
        // Each start gets a fresh token source, so a retry after cancel is not born cancelled.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        ErrorText = null;
        ShowRetry = false;
        CodeHint = null;
        UserCode = null;
        VerificationUri = null;
        IsBusy = true;
        Account? account = null;
        // Only a cancel from this view's own token counts as user cancellation; any other
        // OperationCanceledException reaches the generic handler and shows retry. Succeeded fires
        // only after a full sign-in, one that reached Done.
        try
        {
            // 1) Try the Windows broker first.
            BrokerTokenResult? brokerToken = null;
            try
            {
                Phase = MicrosoftLoginPhase.BrokerSignIn;
                StatusText = _loc["Auth.Ms.Status.BrokerSignIn"];
                // Only BrokerAuthException falls back to the device code. Any other broker
                // exception goes to the outer handlers and ends the attempt.
                brokerToken = await _broker.AcquireTokenInteractiveAsync(_cts.Token);
            }
            catch (BrokerAuthException ex)
            {
                // Broker not available / cancelled / picked the wrong account: fall back to device code.
                _logger.LogInformation(ex, "Broker sign-in unavailable; falling back to device-code sign-in.");
            }

            if (brokerToken is not null)
            {
                Phase = MicrosoftLoginPhase.Completing;
                // Progress<T> captures the current synchronization context when it is built, so
                // StatusText updates are posted back to the thread that started the flow.
                var brokerProgress = new Progress<MicrosoftAuthStep>(step => StatusText = StepText(step));
                account = await _auth.CompleteWamAuthenticationAsync(
                    brokerToken.AccessToken, brokerToken.HomeAccountId, brokerProgress, _cts.Token);
            }
            else
            {
                // 2) Interactive device-code flow: surface the code, copy it, poll.
                Phase = MicrosoftLoginPhase.FetchingCode;
                StatusText = _loc["Auth.Ms.Status.GettingCode"];
                var device = await _auth.StartDeviceCodeFlowAsync(_cts.Token);
                UserCode = device.UserCode;
                VerificationUri = device.VerificationUri;
                // The expiry must be set before TryCopyCode, because the hint's minute count is
                // computed from it.
                _codeExpiresAtUtc = _now() + TimeSpan.FromSeconds(device.ExpiresIn);
                TryCopyCode();

                Phase = MicrosoftLoginPhase.WaitingForUser;
                StatusText = _loc["Auth.Ms.Waiting"];
                var token = await _auth.PollForTokenAsync(device, cancellationToken: _cts.Token);

                Phase = MicrosoftLoginPhase.Completing;
                var progress = new Progress<MicrosoftAuthStep>(step => StatusText = StepText(step));
                account = await _auth.CompleteAuthenticationAsync(token, progress, _cts.Token);
            }

            // 3) Confirm the launcher claim for the signed-in account.
            StatusText = _loc["Auth.Ms.Status.PellaTia"];
            var claimedAccount = await _claimService.EnsureClaimedAsync(account, _cts.Token);
            // A null result from the claim service keeps the account from sign-in.
            if (claimedAccount is not null)
            {
                account = claimedAccount;
            }

            Phase = MicrosoftLoginPhase.Done;
            StatusText = _loc["Auth.Ms.Success"];
        }
        catch (OperationCanceledException) when (_cts?.IsCancellationRequested == true)
        {
            // Fall through to finally so IsBusy clears before we notify.
        }
        catch (MicrosoftAuthException ex)
        {
            _logger.LogError(ex, "Microsoft sign-in failed ({ReasonKey})", ex.ReasonKey);
            Fail(_loc[ex.ReasonKey], ex.Retryable);
        }
        catch (AccountLimitReachedException)
        {
            Fail(string.Format(_loc["Login.Error.AccountLimit"], AccountStore.MaxAccounts), retryable: false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Microsoft sign-in failed unexpectedly");
            Fail(_loc["Auth.Ms.Error.Generic"], retryable: true);
        }
        finally
        {
            IsBusy = false;
        }

        // Notify success after `finally` so handlers observe IsBusy == false. Only a run that
        // reached Done succeeds: a failure or cancel after the account was made raises nothing.
        if (account is not null && Phase == MicrosoftLoginPhase.Done)
        {
            Succeeded?.Invoke(this, account);
        }
    }

    /// <summary>
    /// Clearing the code and URI disables Copy and Open through their CanExecute checks. The Failed
    /// phase also hides the code UI.
    /// </summary>
    private void Fail(string message, bool retryable)
    {
        Phase = MicrosoftLoginPhase.Failed;
        ErrorText = message;
        ShowRetry = retryable;
        UserCode = null;
        VerificationUri = null;
        CodeHint = null;
    }

    [RelayCommand(CanExecute = nameof(CanCopyCode))]
    private void CopyCode() => TryCopyCode();

    /// <summary>
    /// Enabled only while waiting for the user. The code already exists during FetchingCode but
    /// cannot be copied yet.
    /// </summary>
    private bool CanCopyCode() => !string.IsNullOrEmpty(UserCode) && Phase == MicrosoftLoginPhase.WaitingForUser;

    [RelayCommand(CanExecute = nameof(CanOpenBrowser))]
    private void OpenBrowser()
    {
        // Copying before opening puts the code on the clipboard by the time the page loads. A
        // browser failure then replaces the copy hint.
        TryCopyCode();
        if (VerificationUri is { Length: > 0 } uri)
        {
            try
            {
                _openUrl(uri);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not open the browser for the verification URL");
                CodeHint = _loc["Auth.Ms.OpenBrowserFailed"];
            }
        }
    }

    private bool CanOpenBrowser() => !string.IsNullOrEmpty(VerificationUri) && Phase == MicrosoftLoginPhase.WaitingForUser;

    [RelayCommand]
    private void Cancel()
    {
        // The event is raised at once, without waiting for StartAsync to unwind. That run then
        // ends quietly and never raises Succeeded.
        _cts?.Cancel();
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Stops any in-flight polling/command.</summary>
    public void CancelPolling() => _cts?.Cancel();

    private void TryCopyCode()
    {
        if (UserCode is not { Length: > 0 })
        {
            return;
        }

        bool copied;
        try
        {
            _copyToClipboard(UserCode);
            copied = true;
        }
        catch (Exception ex)
        {
            copied = false;
            _logger.LogWarning(ex, "Could not copy the device code to the clipboard");
        }

        // Whole minutes left on the code, rounded half away from zero and never below 1. For
        // example, a 900 s code gives 15, 14.5 minutes left also gives 15, and an already expired
        // code gives 1.
        var minutes = Math.Max(1, (int)Math.Round((_codeExpiresAtUtc - _now()).TotalMinutes, MidpointRounding.AwayFromZero));
        CodeHint = string.Format(_loc[copied ? "Auth.Ms.CodeHint.Copied" : "Auth.Ms.CodeHint"], minutes);
    }

    /// <summary>Microsoft shows its verification links without the scheme and without a trailing slash; match that on our card.</summary>
    private static string ToDisplayUri(string uri)
    {
        var display = uri;
        if (display.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            display = display["https://".Length..];
        }
        else if (display.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            display = display["http://".Length..];
        }

        if (display.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            display = display["www.".Length..];
        }

        return display.TrimEnd('/');
    }

    private string StepText(MicrosoftAuthStep step) => step switch
    {
        MicrosoftAuthStep.Xbox => _loc["Auth.Ms.Status.Xbox"],
        MicrosoftAuthStep.Xsts => _loc["Auth.Ms.Status.Xsts"],
        MicrosoftAuthStep.Minecraft => _loc["Auth.Ms.Status.Minecraft"],
        MicrosoftAuthStep.Ownership => _loc["Auth.Ms.Status.Ownership"],
        MicrosoftAuthStep.Profile => _loc["Auth.Ms.Status.Profile"],
        _ => ""
    };
}
