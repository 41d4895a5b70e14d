using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher.App.Services;

/// <summary>A launcher version below the published minimum is blocked; the
/// update is mandatory, not accept-or-skip.</summary>
public sealed record MinimumVersionVerdict(bool Blocked, string? Minimum, string? Message)
{
    public static readonly MinimumVersionVerdict Open = new(false, null, null);
}

/// <summary>Fetches the release feed's <c>minimum.json</c> and compares it
/// with the running version using SemVer precedence. Fail-open: unreachable,
/// missing, or unparsable never blocks the launcher.</summary>
public sealed class MinimumVersionGate : IMinimumVersionGate
{
    /// <summary>
    /// Shared across instances that aren't given a client.
    /// </summary>
    private static readonly HttpClient DefaultHttp = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly IUpdateService _updates;
    private readonly HttpClient _http;
    private readonly string _minimumJsonUrl;

    public MinimumVersionGate(IUpdateService updates, HttpClient? http = null, string? feedUrl = null)
    {
        _updates = updates;
        _http = http ?? DefaultHttp;
        _minimumJsonUrl = (feedUrl ?? "https://cdn.launcher-service.example/releases-dotnet").TrimEnd('/') + "/minimum.json";
    }

    public async Task<MinimumVersionVerdict> CheckAsync(CancellationToken ct = default)
    {
        var current = _updates.CurrentVersion;
        // An unknown running version can't be compared, so it fails open.
        if (string.IsNullOrEmpty(current)) return MinimumVersionVerdict.Open;

        try
        {
            using var resp = await _http.GetAsync(_minimumJsonUrl, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return MinimumVersionVerdict.Open;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // A non-string "minimum" makes GetString throw. That lands in the catch and also fails
            // open.
            if (!doc.RootElement.TryGetProperty("minimum", out var minEl) ||
                minEl.GetString() is not { Length: > 0 } minimum)
            {
                return MinimumVersionVerdict.Open; // malformed policy file → fail open
            }
            // The message is optional, and a non-string value is ignored rather than thrown on, so
            // a bad message alone can't unblock the launcher.
            var message = doc.RootElement.TryGetProperty("message", out var messageEl) &&
                          messageEl.ValueKind == JsonValueKind.String
                ? messageEl.GetString()
                : null;
            return CompareSemVer(current, minimum) < 0
                ? new MinimumVersionVerdict(true, minimum, message)
                : MinimumVersionVerdict.Open;
        }
        catch
        {
            return MinimumVersionVerdict.Open; // fail open on any error
        }
    }

    /// <summary>SemVer 2.0.0 precedence; build metadata ignored. Unparsable
    /// versions compare equal (fail-open).</summary>
    internal static int CompareSemVer(string a, string b)
    {
        // Version.TryParse needs at least two components, so a bare "2" is unparsable and compares
        // equal.
        if (!TryParse(a, out var ac, out var ap) || !TryParse(b, out var bc, out var bp)) return 0;

        var core = ac.CompareTo(bc);
        if (core != 0) return core;

        var aPre = ap.Length > 0;
        var bPre = bp.Length > 0;
        if (!aPre && !bPre) return 0;
        if (!aPre) return 1; // a release outranks its own pre-releases
        if (!bPre) return -1;

        // Examples: "1.0.0-alpha" < "1.0.0-alpha.1" because it has fewer fields, and "1.0.0-1" <
        // "1.0.0-alpha" because numeric ranks lower.
        var aParts = ap.Split('.');
        var bParts = bp.Split('.');
        for (var i = 0; i < Math.Max(aParts.Length, bParts.Length); i++)
        {
            if (i >= aParts.Length) return -1; // a larger set of fields has higher precedence
            if (i >= bParts.Length) return 1;
            var aNumeric = long.TryParse(aParts[i], out var an);
            var bNumeric = long.TryParse(bParts[i], out var bn);
            int cmp;
            if (aNumeric && bNumeric) cmp = an.CompareTo(bn);
            else if (aNumeric) cmp = -1; // numeric identifiers have lower precedence
            else if (bNumeric) cmp = 1;
            else cmp = string.CompareOrdinal(aParts[i], bParts[i]);
            if (cmp != 0) return cmp;
        }
        return 0;
    }

    /// <summary><c>major.minor.patch[-pre][+build]</c>; leniently tolerates
    /// major.minor (patch 0).</summary>
    private static bool TryParse(string input, out Version core, out string prerelease)
    {
        core = new Version(0, 0);
        prerelease = "";
        var s = input;
        var plus = s.IndexOf('+');
        if (plus >= 0) s = s[..plus]; // build metadata has no precedence
        var dash = s.IndexOf('-');
        var corePart = dash >= 0 ? s[..dash] : s;
        prerelease = dash >= 0 ? s[(dash + 1)..] : "";
        // "1.2" becomes "1.2.0", so it equals "1.2.0".
        if (corePart.Split('.').Length == 2) corePart += ".0";
        return Version.TryParse(corePart, out core);
    }
}
