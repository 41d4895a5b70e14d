/*
 * Drives a pearl-purchase dialog. A fixed table of packages becomes per-package view models, and
 * each one's price text follows the selected currency, which starts as PLN for a Polish UI culture
 * and USD otherwise. Initialize must supply an account before buying. Buy looks up the stored
 * token for that account id, asks the API for a checkout URL and opens it in the browser. Progress
 * and errors appear through StatusText, while IsBusy blocks repeat purchases.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;
using Launcher.Core.Security;

namespace Launcher.App.ViewModels;

public sealed partial class BuyPearlsViewModel : ObservableObject
{
    private readonly IPellaTiaApiClient _api;
    private readonly ITokenStore _tokens;
    private readonly ILocalizationService _loc;
    /// <summary>
    /// Set only by Initialize; while it is null or empty, Buy stops with the sign-in message.
    /// </summary>
    private string? _pellaTiaAccountId;

    public IReadOnlyList<CurrencyOption> Currencies { get; } = new[]
    {
        new CurrencyOption("usd", "USD  $"),
        new CurrencyOption("pln", "PLN  zł"),
        new CurrencyOption("inr", "INR  ₹")
    };

    [ObservableProperty]
    private CurrencyOption _selectedCurrency;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    public BuyPearlsViewModel(IPellaTiaApiClient api, ITokenStore tokens, ILocalizationService loc)
    {
        _api = api;
        _tokens = tokens;
        _loc = loc;

        // Packages must exist before ApplyCurrency runs, because it iterates them.
        Packages = Defs.Select(d => new PearlPackageViewModel(d.Id, d.Pearls, d.Usd, d.Pln, d.Inr, d.Save)).ToList();
        // Assigning the field directly skips OnSelectedCurrencyChanged, hence the explicit
        // ApplyCurrency call below; an unmatched code falls back to the first option.
        _selectedCurrency = Currencies.FirstOrDefault(c => c.Code == DefaultCurrencyCode()) ?? Currencies[0];
        ApplyCurrency();
    }

    public IReadOnlyList<PearlPackageViewModel> Packages { get; }

    public void Initialize(Account account) => _pellaTiaAccountId = account.PellaTiaAccountId;

    private void ApplyCurrency()
    {
        // With no selection, prices fall back to USD.
        var code = SelectedCurrency?.Code ?? "usd";
        foreach (var pkg in Packages)
            pkg.SetCurrency(code);
    }

    partial void OnSelectedCurrencyChanged(CurrencyOption value) => ApplyCurrency();

    private string DefaultCurrencyCode()
    {
        return _loc.CurrentCulture.TwoLetterISOLanguageName.Equals("pl", StringComparison.OrdinalIgnoreCase)
            ? "pln"
            : "usd";
    }

    [RelayCommand]
    private async Task Buy(PearlPackageViewModel? pkg)
    {
        // IsBusy ignores further clicks while a checkout request is still pending.
        if (pkg is null || IsBusy) return;

        var ccToken = string.IsNullOrEmpty(_pellaTiaAccountId)
            ? null
            : _tokens.GetPellaTiaToken(_pellaTiaAccountId);
        if (string.IsNullOrEmpty(ccToken))
        {
            StatusText = _loc["Pearls.SignInRequired"];
            return;
        }

        IsBusy = true;
        StatusText = _loc["Pearls.Opening"];
        try
        {
            var url = await _api.CreatePearlCheckoutAsync(ccToken, pkg.Id, SelectedCurrency.Code);
            if (!string.IsNullOrEmpty(url))
            {
                OpenInBrowser(url);
                StatusText = _loc["Pearls.CheckoutOpened"];
            }
            else
            {
                StatusText = _loc["Pearls.CheckoutFailed"];
            }
        }
        catch (PellaTiaApiException ex)
        {
            // A body such as {"error":"text"} shows that text; a non-JSON body or one without
            // "error" shows the generic failure message.
            StatusText = ParseError(ex.Body) ?? _loc["Pearls.CheckoutFailed"];
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
        finally
        {
            // Cleared on success and on every caught exception, so buying is possible again.
            IsBusy = false;
        }
    }

    private static string? ParseError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A non-string "error" value makes GetString throw, which the catch below turns into
            // null.
            if (doc.RootElement.TryGetProperty("error", out var error))
                return error.GetString();
        }
        catch
        {
            // ignore
        }
        return null;
    }

    private static void OpenInBrowser(string url)
    {
        try
        {
            SafeBrowser.OpenHttpUrl(url);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Each row holds the id sent to the API, the pearl count, the USD, PLN and INR prices, and the
    /// percent saving; a saving of 0 hides the badge through HasSave.
    /// </summary>
    private static readonly (string Id, int Pearls, double Usd, double Pln, double Inr, int Save)[] Defs =
    {
        ("PEARL_1", 1, 1.99, 7.99, 169.0, 0),
        ("PEARL_3", 3, 4.99, 19.99, 429.0, 11),
        ("PEARL_5", 5, 7.99, 32.99, 679.0, 13),
        ("PEARL_10", 10, 14.99, 59.99, 1279.0, 16)
    };
}

public sealed record CurrencyOption(string Code, string Label);

public sealed partial class PearlPackageViewModel : ObservableObject
{
    private readonly double _usd;
    private readonly double _pln;
    private readonly double _inr;

    [ObservableProperty]
    private string _priceText = string.Empty;

    public PearlPackageViewModel(string id, int pearls, double usd, double pln, double inr, int save)
    {
        Id = id;
        Pearls = pearls;
        _usd = usd;
        _pln = pln;
        _inr = inr;
        Save = save;
    }

    public string Id { get; }
    public int Pearls { get; }
    public int Save { get; }
    public bool HasSave => Save > 0;
    /// <summary>
    /// For a saving of 11 this gives "-11%".
    /// </summary>
    public string SaveText => $"-{Save}%";

    public void SetCurrency(string code)
    {
        // Invariant culture keeps a dot decimal separator. For PEARL_3 this gives "19.99 zł" for
        // pln, "₹429" for inr, and "$4.99" for any other code.
        PriceText = code switch
        {
            "pln" => _pln.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " zł",
            "inr" => "₹" + _inr.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            _ => "$" + _usd.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
        };
    }
}

public sealed record StatDetailRow(string Label, string Value);
