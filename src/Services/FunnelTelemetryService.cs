using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Core.Config;
using Launcher.Core.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Launcher.App.Services;

/// <summary>
/// Desktop acquisition/activation funnel steps onto PellaTia' anonymous
/// telemetry ingest. Fire-and-forget, never queued across restarts: if a
/// step can't be sent right now the step is dropped -- telemetry loss is
/// acceptable, a screen waiting on its delivery is not, and a backlog
/// replayed later would distort the funnel timing.
/// </summary>
public sealed class FunnelTelemetryService : IFunnelTelemetry
{
    private const string SessionUrl = "https://api.launcher-service.example/api/telemetry/session";

    /// <summary>
    /// Schema version sent with every body.
    /// </summary>
    private const int Schema = 2;

    private readonly LauncherSettings _settings;
    private readonly HttpClient _http;
    private readonly ILogger<FunnelTelemetryService> _logger;

    public FunnelTelemetryService(
        LauncherSettings settings,
        HttpClient? http = null,
        ILogger<FunnelTelemetryService>? logger = null)
    {
        _settings = settings;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _logger = logger ?? NullLogger<FunnelTelemetryService>.Instance;
    }

    /// <summary>
    /// The task is discarded. SendAsync wraps its whole body in try/catch, so the task never
    /// faults.
    /// </summary>
    public void Track(FunnelStep step, string? detail = null) =>
        SendAsync(step, detail);

    internal async Task SendAsync(FunnelStep step, string? detail = null, CancellationToken ct = default)
    {
        try
        {
            var body = new
            {
                schema = Schema,
                sessionId = Guid.NewGuid().ToString("N"),
                installId = InstallId(),
                appId = "desktop-windows",
                step = FunnelStepNames.ToWire(step),
                ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                appVersion = AppVersion(),
                os = "Windows",
                osVer = Environment.OSVersion.VersionString,
                cores = Environment.ProcessorCount,
                detail = detail ?? ""
            };
            using var resp = await _http.PostAsJsonAsync(SessionUrl, body, ct)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogDebug("Funnel step {Step} rejected: {Status}.", step, (int)resp.StatusCode);
            }
        }
        catch (Exception ex)
        {
            // No queue, no retry, no crash: acquisition telemetry must never
            // surface in the product.
            _logger.LogDebug(ex, "Funnel step {Step} not sent.", step);
        }
    }

    /// <summary>
    /// Created lazily on first send. If saving fails, the id still lives in settings for this run,
    /// but the next launch mints a new one.
    /// </summary>
    private string InstallId()
    {
        var current = _settings.InstallId;
        if (!string.IsNullOrWhiteSpace(current)) return current!;

        var fresh = Guid.NewGuid().ToString("N");
        _settings.InstallId = fresh;
        try { _settings.Save(); }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not persist the install id."); }
        return fresh;
    }

    private static string AppVersion()
    {
        var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // Prefers the informational version, then the assembly version, then "unknown".
        return info ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
    }
}
