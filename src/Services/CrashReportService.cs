/*
 * Offers to upload the crash log left by an earlier run. It first checks for a crash marker file,
 * then reads the crash log and asks the user for consent. If the user agrees, it sanitizes the log
 * against the user-profile path and posts it as JSON, with a bearer token when the default account
 * has one. Once the marker has been found, both files are deleted whatever the outcome, so the
 * offer is made only once per crash. Upload failures are logged at debug level and never thrown.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using Launcher.Core.Accounts;
using Launcher.Core.Diagnostics;
using Launcher.Core.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Launcher.App.Services;

public sealed class CrashReportService
{
    private const string UploadUrl = "https://api.pellatia.net/api/crashes/launcher-log";

    private readonly ICrashConsentPrompt _prompt;
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly HttpClient _http;
    private readonly ILogger<CrashReportService> _logger;
    private readonly string _crashLogPath;
    private readonly string _crashMarkerPath;
    private readonly Func<string> _readUserProfile;

    public CrashReportService(
        ICrashConsentPrompt prompt,
        IAccountStore accounts,
        ITokenStore tokens,
        HttpClient? http = null,
        ILogger<CrashReportService>? logger = null,
        string? crashLogPath = null,
        string? crashMarkerPath = null)
    {
        _prompt = prompt;
        _accounts = accounts;
        _tokens = tokens;
        // A caller-supplied HttpClient is used as given; otherwise a new one is created with a
        // 20-second timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _logger = logger ?? NullLogger<CrashReportService>.Instance;
        _crashLogPath = crashLogPath ?? CrashLog.Path;
        _crashMarkerPath = crashMarkerPath ?? CrashLog.MarkerPath;
        // The profile path is read lazily, only when the user has agreed to send.
        _readUserProfile = () => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    public async Task OfferIfCrashedAsync(CancellationToken ct = default)
    {
        bool crashed;
        // An error while checking for the marker counts as no crash; returning here, outside the
        // try, leaves both files in place.
        try { crashed = File.Exists(_crashMarkerPath); }
        catch { return; }
        if (!crashed) return;

        try
        {
            // This sits inside the try, so the finally still deletes the marker even when the log
            // is missing, unreadable or blank.
            if (!File.Exists(_crashLogPath)) return;

            string text;
            try { text = await File.ReadAllTextAsync(_crashLogPath, ct).ConfigureAwait(false); }
            catch { return; }

            if (string.IsNullOrWhiteSpace(text)) return;

            // Any choice other than Send ends the method without an upload, and the files are
            // still deleted.
            var choice = _prompt.Ask(_crashLogPath);
            if (choice != CrashConsentChoice.Send) return;

            var sanitized = CrashReportSanitizer.Sanitize(text, _readUserProfile());
            await UploadAsync(sanitized, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Crash-report offer failed.");
        }
        finally
        {
            // Deletion runs after a send, a decline or a failure.
            TryDelete();
        }
    }

    private async Task UploadAsync(string sanitizedLog, CancellationToken ct)
    {
        // The property names of this anonymous object become the JSON field names.
        var payload = new
        {
            logText = sanitizedLog,
            appVersion = AppVersion(),
            os = "windows",
            osVersion = Environment.OSVersion.VersionString,
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, UploadUrl)
        {
            Content = JsonContent.Create(payload),
        };

        // Without a token the request is sent with no Authorization header.
        var jwt = CurrentJwt();
        if (jwt is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // A non-success status is only logged; there is no retry.
            if (!response.IsSuccessStatusCode)
                _logger.LogDebug("Crash-report upload returned {Status}.", (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Crash-report upload failed (best-effort).");
        }
    }

    private string? CurrentJwt()
    {
        // A missing default account or an empty account id gives null, so no token lookup is made.
        var activeId = _accounts.GetDefault()?.PellaTiaAccountId;
        return string.IsNullOrEmpty(activeId) ? null : _tokens.GetPellaTiaToken(activeId);
    }

    /// <summary>
    /// Fallback order: the informational version, then the assembly version, then "unknown".
    /// </summary>
    private static string AppVersion() =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "unknown";

    private void TryDelete()
    {
        // Each delete has its own try, so a failure on the marker does not stop the log from being
        // deleted.
        try { if (File.Exists(_crashMarkerPath)) File.Delete(_crashMarkerPath); } catch { }
        try { if (File.Exists(_crashLogPath)) File.Delete(_crashLogPath); } catch { }
    }
}
