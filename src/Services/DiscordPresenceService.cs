using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DiscordRPC;
using Launcher.Core.Authentication;
using Launcher.Core.Config;
using Launcher.Core.Instances;
using Launcher.Core.Minecraft;

namespace Launcher.App.Services;

/// <summary>
/// Shows the launcher (and running game) in the user's Discord profile via Rich Presence.
///
/// Behaviour:
/// - On launcher start, if the setting is on, we connect to the local Discord client and show an
///   idle presence naming the launcher section the user is on (logo + download button).
/// - While a Minecraft instance is running, the presence switches to that game (version, instance
///   name, loader, server) with a start timestamp, and reverts to the idle state when the game exits.
/// - Everything is best-effort behind try/catch: a missing Discord client or a failed call must never
///   throw or surface UI noise.
/// </summary>
public sealed class DiscordPresenceService : IDisposable
{
    private const string AppId = "YOUR_DISCORD_APPLICATION_ID";
    private const string DownloadLabel = "Download VelvoBex";
    private const string DownloadUrl = "https://velvobex.net";
    private const string LargeImageKey = "icon";
    private const string LargeImageText = "velvobex.net";

    /// <summary>How often the live server status (player count) is refreshed while a game that was
    /// launched with a server address runs.</summary>
    private static readonly TimeSpan LiveRefresh = TimeSpan.FromSeconds(60);

    /// <summary>One running game session.</summary>
    internal sealed class GameSession
    {
        public required Instance Instance { get; init; }
        public string? ServerAddress { get; init; }
        public DateTime StartedUtc { get; init; }     // → "elapsed" timer (Timestamps.Start)
        public int? ModCount { get; init; }           // counted once at game start
        public ServerLiveStatus? Live { get; set; }   // optional live overlay (player count)
    }

    private readonly IGameLauncher _launcher;
    private readonly IInstanceStore _instances;
    private readonly LauncherSettings _settings;
    private readonly INavigationService _navigation;
    private readonly IPellaTiaApiClient _api;

    // All client/state access is synchronized on _gate. SetEnabled is called from the UI thread,
    // the game Started/Exited events fire on background worker threads, and the live-status timer
    // ticks on a thread-pool thread.
    private readonly object _gate = new();
    private DiscordRpcClient? _client;          // null = disconnected / unavailable
    /// <summary>
    /// _enabled is volatile because OnGameStarted reads it before taking the lock.
    /// </summary>
    private volatile bool _enabled;
    private bool _started;
    private readonly DateTime _launcherStartUtc = DateTime.UtcNow;
    private string _idleSection = DefaultIdleSection;  // which launcher section the user is on
    private System.Threading.Timer? _liveTimer;        // drives the live status overlay while playing
    /// <summary>
    /// The newest session sits at the end of the list, and PushCurrentLocked shows that one.
    /// </summary>
    private readonly List<GameSession> _sessions = new();  // currently-running games, oldest first

    public DiscordPresenceService(
        IGameLauncher launcher,
        IInstanceStore instances,
        LauncherSettings settings,
        INavigationService navigation,
        IPellaTiaApiClient api)
    {
        _launcher = launcher;
        _instances = instances;
        _settings = settings;
        _navigation = navigation;
        _api = api;
    }

    /// <summary>Call once from App startup (after the DI host is built). Presence is connected only
    /// if the saved setting is on; the game-start/exit and navigation events are always wired.</summary>
    public void Start()
    {
        // The guard stops a second call from subscribing the handlers twice.
        if (_started) return;
        _started = true;

        _launcher.Started += OnGameStarted;
        _launcher.Exited += OnGameExited;
        _navigation.PropertyChanged += OnNavigationChanged;

        if (_settings.DiscordRichPresence)
            Connect();
    }

    /// <summary>Called by the settings save path when the toggle changes.</summary>
    public void SetEnabled(bool enabled)
    {
        if (enabled) Connect();
        else Teardown();
    }

    private void Connect()
    {
        lock (_gate)
        {
            // _enabled is set before connecting, so a failed connect still records that the
            // setting is on.
            _enabled = true;
            // Already connected → just (re)apply whatever the current state is.
            if (_client != null) { PushCurrentLocked(); return; }

            try
            {
                // If Initialize throws, the client is not kept, and the next SetEnabled(true)
                // tries again.
                var c = new DiscordRpcClient(AppId);
                c.Initialize();
                _client = c;
            }
            catch
            {
                _client = null;
                return;             // best-effort: keep launching, quietly
            }

            PushCurrentLocked();
        }
    }

    /// <summary>Clears the activity and closes the IPC connection. No-op when already torn down.</summary>
    private void Teardown()
    {
        lock (_gate)
        {
            _enabled = false;
            // _client is cleared before the calls to Discord, so no other thread can use a client
            // that is being disposed.
            var c = _client;
            _client = null;
            if (c == null) return;

            try { c.ClearPresence(); } catch { /* best-effort */ }
            try { c.Dispose(); } catch { /* best-effort */ }
        }
    }

    /// <summary>Tracks the launcher section the user is on; while nothing is running, the idle
    /// presence shows that section.</summary>
    private void OnNavigationChanged(object? sender, PropertyChangedEventArgs e)
    {
        try
        {
            // A null PropertyName means all properties changed, so it is handled too.
            if (e.PropertyName is not null && e.PropertyName != nameof(INavigationService.CurrentViewModel)) return;
            string section = IdleSectionLabel(_navigation.CurrentViewModel?.GetType().Name);
            lock (_gate)
            {
                if (section == _idleSection) return;
                _idleSection = section;
                // While a game is running the game presence owns it; just remember the section for
                // when we drop back to idle. PushCurrentLocked is a no-op once Teardown() has run.
                if (_sessions.Count == 0) PushCurrentLocked();
            }
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// async void is needed for the event handler, so the outer catch is the only thing keeping an
    /// exception from reaching the synchronization context.
    /// </summary>
    private async void OnGameStarted(object? sender, GameStartedEventArgs e)
    {
        try
        {
            // Games started while presence is off are never tracked, even if presence is turned on
            // before they exit.
            if (!_enabled) return;
            // This await runs outside the lock, so the session is built first and then added under
            // _gate.
            var instance = await _instances.GetAsync(e.InstanceId);
            if (instance is null) return;
            // The mod count is worked out once here, on the event thread, not on every refresh.
            var session = new GameSession
            {
                Instance = instance,
                ServerAddress = e.ServerAddress,
                StartedUtc = DateTime.UtcNow,
                ModCount = TryCountMods(instance.GameDir),
            };
            lock (_gate)
            {
                // Drop any stale session for the same instance so Started arriving twice never
                // double-counts.
                _sessions.RemoveAll(s => s.Instance.Id == instance.Id);
                _sessions.Add(session);
                PushCurrentLocked();
                EnsureLiveTimerLocked();
            }
        }
        catch { /* best-effort */ }
    }

    private void OnGameExited(object? sender, GameExitedEventArgs e)
    {
        try
        {
            lock (_gate)
            {
                _sessions.RemoveAll(s => s.Instance.Id == e.InstanceId);
                PushCurrentLocked();
                // Stops the live timer once no remaining session has a server address.
                EnsureLiveTimerLocked();
            }
        }
        catch { /* best-effort */ }
    }

    // ---- live status overlay ------------------------------------------------

    /// <summary>Starts the live-status refresh while a session has a server address and the setting
    /// is on; stops otherwise. Caller holds _gate.</summary>
    private void EnsureLiveTimerLocked()
    {
        bool anyOnServer = _enabled && _sessions.Any(s => !string.IsNullOrEmpty(s.ServerAddress));
        // Due time zero makes the first refresh fire at once; the timer callback drops the task,
        // and RefreshLiveStatusAsync catches its own errors.
        if (anyOnServer && _liveTimer == null)
        {
            // Fire immediately, then every LiveRefresh.
            _liveTimer = new System.Threading.Timer(_ => _ = RefreshLiveStatusAsync(), null,
                dueTime: TimeSpan.Zero, period: LiveRefresh);
        }
        else if (!anyOnServer && _liveTimer != null)
        {
            _liveTimer.Dispose();
            _liveTimer = null;
        }
    }

    private async Task RefreshLiveStatusAsync()
    {
        try
        {
            // The network call happens outside the lock so a slow API never blocks the UI or the
            // game-event threads.
            var status = await _api.GetServerStatusAsync().ConfigureAwait(false);
            lock (_gate)
            {
                bool changed = false;
                foreach (var s in _sessions)
                {
                    if (string.IsNullOrEmpty(s.ServerAddress)) continue;
                    var match = MatchServer(status, s.ServerAddress);
                    // Re-push the presence only when the overlay actually changed.
                    if (!ReferenceEquals(match, s.Live))
                    {
                        s.Live = match;
                        changed = true;
                    }
                }
                if (changed) PushCurrentLocked();
            }
        }
        catch { /* network/cancel — best-effort */ }
    }

    // ---- presence builders ---------------------------------------------------

    /// <summary>Rebuilds + applies whatever presence matches the current state and setting:
    /// nothing running → idle; one game → its presence; several → the most-recently-started one.
    /// Caller holds _gate.</summary>
    private void PushCurrentLocked()
    {
        // Does nothing while disabled or disconnected, which is why callers may invoke it without
        // checking first.
        if (!_enabled || _client == null) return;
        try
        {
            var presence = _sessions.Count > 0
                ? BuildGamePresence(_sessions[^1])
                : BuildIdlePresence(_idleSection, _launcherStartUtc);
            _client.SetPresence(presence);
        }
        catch { /* IPC gone — best-effort */ }
    }

    /// <summary>Idle section shown when the current launcher section is not mapped.</summary>
    internal const string DefaultIdleSection = "Browsing the launcher";

    /// <summary>Human label for the current launcher section, derived from the active view-model's class
    /// name. Unmapped/unknown sections fall back to the generic label.</summary>
    internal static string IdleSectionLabel(string? viewModelTypeName) => viewModelTypeName switch
    {
        "HomeViewModel" => "Browsing installations",
        "QuickSetupViewModel" => "Building a modpack with AI",
        "MinecraftProfileViewModel" => "Customizing their character",
        "FriendsViewModel" => "Catching up with friends",
        "PellaTiaViewModel" => "Checking out PellaTia",
        _ => DefaultIdleSection,
    };

    /// <summary>Idle presence: "In the launcher" with the current section as state, elapsed time since
    /// the launcher opened, the logo and the download button.</summary>
    internal static RichPresence BuildIdlePresence(string section, DateTime launcherStartUtc)
    {
        var presence = new RichPresence
        {
            Details = "In the launcher",
            State = Clamp(section, 128),
            Timestamps = new Timestamps(launcherStartUtc),
            Assets = new Assets
            {
                LargeImageKey = LargeImageKey,
                LargeImageText = LargeImageText,
            },
        };
        presence.Buttons = new[] { new Button { Label = DownloadLabel, Url = DownloadUrl } };
        return presence;
    }

    /// <summary>Game presence: "Minecraft {version}" as details, the logo as large image (hover text
    /// carries the mod count), the loader as small image, and a state line naming the server:
    /// the live server name with a player-count party when the server status is known, otherwise
    /// "{name} @ {host}" for a typed address, otherwise just the instance name.</summary>
    internal static RichPresence BuildGamePresence(GameSession session)
    {
        var instance = session.Instance;
        string version = string.IsNullOrWhiteSpace(instance.Version) ? "Unknown" : instance.Version;

        // Instance name shown to Discord; names shorter than two characters are left out.
        string? customName = instance.Name?.Trim();
        if (customName is null || customName.Length < 2) customName = null;

        var live = session.Live; // nullable

        var assets = new Assets { LargeImageKey = LargeImageKey };
        // The mod count is shown only when it is positive; zero or null leaves just the site text.
        assets.LargeImageText = Clamp(
            session.ModCount is int m and > 0 ? $"{m} mods • {LargeImageText}" : LargeImageText, 128);

        // Loader overlay on the small image, keyed by the lowercase loader name.
        string? loader = instance.Loader;
        if (loader is { Length: > 0 })
        {
            // The small image key is the lowercase loader name, so Discord needs an asset under
            // that exact key.
            assets.SmallImageKey = loader.ToLowerInvariant();
            string loaderLabel = Capitalize(loader);
            assets.SmallImageText = Clamp(
                instance.LoaderVersion is { Length: > 0 }
                    ? $"{loaderLabel} {instance.LoaderVersion}"
                    : loaderLabel,
                128);
        }

        // Party: when the game runs on a server with a live status entry, show its player count.
        var party = default(Party);
        string? serverName = live?.Name;

        string details;
        string? state;

        if (serverName is { Length: > 0 })
        {
            details = customName is null
                ? $"Minecraft {version}"
                : $"Minecraft {version} — {customName}";
            state = $"on {serverName}";

            // A party appears only when both counts are positive; Size is capped at Max, so a
            // reported 25 of 20 shows as 20/20.
            if (live!.PlayerCount is > 0 && live.MaxPlayers is > 0)
            {
                party = new Party
                {
                    ID = $"cc-{live.Id}",
                    Size = Math.Min(live.PlayerCount, live.MaxPlayers),
                    Max = live.MaxPlayers,
                };
            }
        }
        else if (session.ServerAddress is { Length: > 0 } addr)
        {
            details = $"Minecraft {version}";
            string host = HostOnly(addr);
            state = customName is null
                ? $"@ {host}"
                : $"{customName} @ {host}";
        }
        else
        {
            details = $"Minecraft {version}";
            state = customName;
        }

        var presence = new RichPresence
        {
            Details = Clamp(details, 128),
            State = state is null ? null : Clamp(state, 128),
            Party = party,
            Timestamps = new Timestamps(session.StartedUtc), // elapsed since the game started
            Assets = assets,
        };
        presence.Buttons = new[] { new Button { Label = DownloadLabel, Url = DownloadUrl } };
        return presence;
    }

    /// <summary>Finds the server status entry whose canonical host matches the canonical host of the
    /// address the game was launched with (e.g. "play.example.net").</summary>
    internal static ServerLiveStatus? MatchServer(ServerStatusResponse? status, string address)
    {
        var servers = status?.Servers;
        if (servers is null || servers.Count == 0) return null;
        // Both sides are canonicalised and stripped of the port before comparing, so
        // "Play.Example.net:25565" matches "play.example.net".
        var host = HostOnly(PellaTiaServerPolicy.CanonicalAddress(address));
        return servers.FirstOrDefault(s =>
            !string.IsNullOrEmpty(s.Address) &&
            string.Equals(HostOnly(PellaTiaServerPolicy.CanonicalAddress(s.Address)), host,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Number of .jar files in the instance's mods folder for the hover text; returns null
    /// when the folder is missing or cannot be read.</summary>
    internal static int? TryCountMods(string? gameDir)
    {
        try
        {
            if (string.IsNullOrEmpty(gameDir)) return null;
            var modsDir = Path.Combine(gameDir, "mods");
            return Directory.Exists(modsDir)
                ? Directory.EnumerateFiles(modsDir).Count(f => f.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
                : null;
        }
        catch { return null; }
    }

    /// <summary>Hostname only (hides any :port from the public presence).</summary>
    internal static string HostOnly(string address)
    {
        var t = address.Trim();
        int colon = t.IndexOf(':');
        // colon > 0 keeps an address that starts with ':' as it is; IPv6 literals would be cut at
        // their first colon.
        if (colon > 0) t = t[..colon];
        // A trailing dot is removed so "host." and "host" give the same result.
        return t.TrimEnd('.');
    }

    /// <summary>
    /// Discord fields are limited to 128 characters, so longer text is cut; surrogate pairs at the
    /// cut are not protected.
    /// </summary>
    private static string Clamp(string value, int max) =>
        value.Length <= max ? value : value[..max];

    private static string Capitalize(string value) =>
        value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];

    public void Dispose()
    {
        if (_started)
        {
            _launcher.Started -= OnGameStarted;
            _launcher.Exited -= OnGameExited;
            _navigation.PropertyChanged -= OnNavigationChanged;
        }
        // The timer is disposed under the lock so a concurrent EnsureLiveTimerLocked cannot bring
        // it back half-torn-down.
        lock (_gate) { _liveTimer?.Dispose(); _liveTimer = null; }
        Teardown();
    }
}
