using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.Core.Authentication;

namespace Launcher.App.Views;

/// <summary>
/// The One Ambient Scene — the home surface's circadian world:
/// sky, aurora, stars, skyline, lit windows and distance rungs are one composition, and every
/// one of them follows the physical clock so the user's day is always what this surface says
/// it is. The hour palette is a pure function (AmbientScene.PaletteAt); this controller is the
/// part that owns timers and applies colours — recomputed every minute, with the skyline
/// rebuilt whenever the day changes.
///
/// Performance (the launcher idles resident — no constant animation loops when nothing is
/// happening): colour changes are multi-second animations on timing timers, the only
/// continuous drivers are the aurora translate animation (scene motion, slow and
/// non-critical, suppressed by Windows' client-animation setting), cloud drift started once
/// per surface size, and everything else is static.
///
/// The only live signal is the player count, shown as lit windows.
/// </summary>
internal sealed class AmbientSceneController
{
    private static readonly TimeSpan ClockTick = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ServerTick = TimeSpan.FromSeconds(150);
    private static readonly Duration PaletteFade = new(TimeSpan.FromSeconds(4));
    private static readonly Duration AccentFade = new(TimeSpan.FromMilliseconds(1500));
    private static readonly Color WindowLight = Color.FromRgb(255, 185, 96);

    private readonly ShellWindow _window;
    private readonly IPellaTiaApiClient _api;
    private readonly INavigationService _navigation;
    private readonly DispatcherTimer _clock;
    private readonly DispatcherTimer _server;
    private readonly TimeSpan? _forcedTime;
    private readonly int? _forcedPlayers;
    private bool _enabled;
    private bool _appliedOnce;
    private int? _players;
    private Color? _accent;
    private ScenePalette _current = AmbientScene.Dusk;
    private AmbientScene.Terrain? _terrain;
    private int _terrainSeed = -1;
    private bool _auroraDrifting;

    public AmbientSceneController(
        ShellWindow window,
        IPellaTiaApiClient api,
        INavigationService navigation,
        bool enabled)
    {
        _window = window;
        _api = api;
        _navigation = navigation;
        _enabled = enabled;

        (_forcedTime, _forcedPlayers) = ParseTestHook(
            Environment.GetEnvironmentVariable("CC_TEST_SCENE"));

        _clock = new DispatcherTimer { Interval = ClockTick };
        _clock.Tick += (_, _) => ApplyPalette(animate: true);
        _server = new DispatcherTimer { Interval = ServerTick };
        _server.Tick += (_, _) => RefreshServerAsync();

        _navigation.PropertyChanged += OnNavigationChanged;
        _window.SizeChanged += (_, _) => OnSurfaceChanged();
        _window.NearTerrain.SizeChanged += (_, _) => RebuildTerrain();
        // This detaches from the navigation service, which can outlive the window.
        _window.Closed += (_, _) => Stop();

        BuildClouds();
        // initial: true makes the first palette snap rather than fade in.
        SetEnabled(enabled, initial: true);
    }

    /// <summary>Enabling starts the clock and server timers and applies the hour's palette;
    /// disabling stops them and shows the static look.</summary>
    public void SetEnabled(bool enabled, bool initial = false)
    {
        _enabled = enabled;
        if (enabled)
        {
            _clock.Start();
            _server.Start();
            ApplyPalette(animate: !initial);
            RefreshServerAsync();
        }
        else
        {
            _clock.Stop();
            _server.Stop();
            // Clearing the player count means re-enabling shows no stale count until the refresh
            // completes.
            _players = null;
            ApplyDisabledLook();
        }
    }

    private void Stop()
    {
        _clock.Stop();
        _server.Stop();
        _navigation.PropertyChanged -= OnNavigationChanged;
    }

    private TimeSpan Now() => _forcedTime ?? DateTime.Now.TimeOfDay;

    // Windows' client-area animation setting is the reduced-motion signal.
    private static bool MotionAllowed => SystemParameters.ClientAreaAnimation;

    /// <summary>Test hook parsing. Values are separated by ';': a clock time ("H:mm"
    /// / "HH:mm" or anything TimeSpan parses) and/or "players=N".
    /// Garbage values are ignored without crashing: an unparseable token simply
    /// falls back to the real clock / live server.</summary>
    internal static (TimeSpan? Time, int? Players) ParseTestHook(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        TimeSpan? time = null;
        int? players = null;
        // Tokens are read left to right, and a later time or player count replaces an earlier one.
        foreach (var part in value.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // The players prefix is checked first. A token like "players=x" fails both parses and
            // is ignored.
            if (part.StartsWith("players=", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(part.AsSpan("players=".Length), out var n))
            {
                players = n;
            }
            else if (TimeSpan.TryParse(part, out var t))
            {
                time = t;
            }
        }
        return (time, players);
    }

    private void ApplyPalette(bool animate)
    {
        if (!_enabled) return;
        // The terrain seed is the local day number, so the first tick after midnight builds a new
        // skyline before the new colours are applied.
        if (DaySeed() != _terrainSeed) RebuildTerrain();
        var p = AmbientScene.PaletteAt(Now());
        _current = p;
        // The first application after construction or enabling always snaps. Fades happen only on
        // later ticks, and only when Windows' client-area animation setting allows motion.
        animate = animate && MotionAllowed && _appliedOnce;
        _appliedOnce = true;

        Animate(_window.SkyTopStop, p.SkyTop, animate);
        Animate(_window.SkyBottomStop, p.SkyBottom, animate);
        ApplyHorizon(animate ? PaletteFade : null);
        AnimateOpacity(_window.StarLayer, p.Stars, animate);
        AnimateOpacity(_window.AuroraBand, p.Aurora, animate);
        AnimateOpacity(_window.CloudLayer, p.Clouds, animate);
        // Lit windows get brighter as stars come out, with opacity going from 0.4 to 1. For
        // example, stars at 0.5 give 0.4 + 0.6 × 0.6 = 0.76, and any star value from about 0.834
        // up gives 1.
        AnimateOpacity(_window.LitWindowLayer, 0.4 + 0.6 * Math.Clamp(p.Stars * 1.2, 0, 1), animate);
        // Aurora values at or below 0.005 count as invisible, so the drift is stopped rather than
        // running for nothing.
        SetAuroraDrift(p.Aurora > 0.005);
    }

    private void ApplyDisabledLook()
    {
        var p = AmbientScene.Disabled;
        _current = p;
        _accent = null;
        _appliedOnce = true;
        Animate(_window.SkyTopStop, p.SkyTop, false);
        Animate(_window.SkyBottomStop, p.SkyBottom, false);
        Animate(_window.HorizonStop, p.Horizon, false);
        AnimateOpacity(_window.HorizonGlow, p.HorizonOpacity, false);
        AnimateOpacity(_window.StarLayer, 0, false);
        AnimateOpacity(_window.AuroraBand, 0, false);
        AnimateOpacity(_window.CloudLayer, 0, false);
        AnimateOpacity(_window.LitWindowLayer, 0, false);
        // Lit window rectangles are removed as well as hidden.
        _window.LitWindowLayer.Children.Clear();
        SetAuroraDrift(false);
    }

    private void OnNavigationChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so that case is handled like a
        // CurrentViewModel change.
        if (e.PropertyName is not (null or nameof(INavigationService.CurrentViewModel))) return;
        if (!_enabled) return;
        var accent = AmbientScene.AccentFor(_navigation.CurrentViewModel?.GetType().Name);
        // When the view maps to the same accent, no new fade is started.
        if (accent == _accent) return;
        _accent = accent;
        ApplyHorizon(MotionAllowed ? AccentFade : null);
    }

    private void ApplyHorizon(Duration? fade)
    {
        // A page accent overrides the hour's horizon colour, and its opacity is derived from the
        // hour's horizon opacity.
        Color color = _accent ?? _current.Horizon;
        double opacity = _accent is null
            ? _current.HorizonOpacity
            : AmbientScene.AccentOpacity(_current.HorizonOpacity);
        // A null fade means snap. PaletteFade is passed only to fill the parameter and has no
        // effect when animate is false.
        Animate(_window.HorizonStop, color, fade != null, fade ?? PaletteFade);
        AnimateOpacity(_window.HorizonGlow, opacity, fade != null, fade ?? PaletteFade);
    }

    private async Task RefreshServerAsync()
    {
        try
        {
            // Only servers marked online are counted. A null status or server list gives null
            // players, the same as a failed request.
            _players = _forcedPlayers ?? (await _api.GetServerStatusAsync())?.Servers?
                .Where(s => s.Online).Sum(s => s.PlayerCount);
        }
        catch { _players = null; }
        // While disabled, lights are not rebuilt, so a late response cannot refill the layer that
        // ApplyDisabledLook cleared.
        if (_enabled) RebuildLights();
    }

    /// <summary>
    /// This counts whole local days since DateTime.MinValue. It changes at local midnight and is
    /// the same for every call during that day.
    /// </summary>
    private static int DaySeed() => (int)(DateTime.Today.Ticks / TimeSpan.TicksPerDay);

    private void RebuildTerrain()
    {
        double width = _window.NearTerrain.ActualWidth;
        // When the near terrain is narrower than 60 it is left unbuilt and _terrainSeed stays
        // unchanged. The next size change or clock tick tries again.
        if (width < 60) return;
        _terrainSeed = DaySeed();
        _terrain = AmbientScene.TerrainFor(_terrainSeed, width);
        _window.FarTerrain.Data = BuildBandGeometry(_terrain.FarHeights, 12, 90);
        _window.NearTerrain.Data = BuildBandGeometry(_terrain.NearHeights, 10, 70,
            _terrain.Houses.SelectMany(RoofedHouse).Concat(_terrain.TorchPoles));
        RebuildLights();
    }

    /// <summary>Body + pitched roof polygons for one skyline house — still read as a house,
    /// roof a quantised wedge above the body top.</summary>
    private static IEnumerable<Rect> RoofedHouse(Rect body)
    {
        // The body is followed by three 4-high roof steps, each 4 narrower on both sides. For
        // example, a 24-wide body gives steps 24, 16 and 8 wide.
        yield return body;
        yield return new Rect(body.X, body.Y - 4, body.Width, 4);
        yield return new Rect(body.X + 4, body.Y - 8, body.Width - 8, 4);
        yield return new Rect(body.X + 8, body.Y - 12, body.Width - 16, 4);
    }

    /// <summary>Box-rectangle band silhouette from column heights (PellaTia idiom: no
    /// curved shapes; every corner a right angle).</summary>
    private static StreamGeometry BuildBandGeometry(
        IReadOnlyList<double> heights, double columnWidth, double bandHeight,
        IEnumerable<Rect>? extras = null)
    {
        var g = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (var ctx = g.Open())
        {
            if (heights.Count > 0)
            {
                // The figure starts at the bottom-left, traces each column top as a flat step, and
                // closes back along the base. Only right-angle corners are produced.
                ctx.BeginFigure(new Point(0, bandHeight), true, true);
                for (int i = 0; i < heights.Count; i++)
                {
                    double x = i * columnWidth;
                    double y = bandHeight - heights[i];
                    ctx.LineTo(new Point(x, y), false, false);
                    ctx.LineTo(new Point(x + columnWidth, y), false, false);
                }
                ctx.LineTo(new Point(heights.Count * columnWidth, bandHeight), false, false);
            }
            // Extras (houses/poles) join the silhouette as additional filled figures.
            if (extras != null)
                foreach (var r in extras)
                {
                    ctx.BeginFigure(r.TopLeft, true, true);
                    ctx.LineTo(r.TopRight, false, false);
                    ctx.LineTo(r.BottomRight, false, false);
                    ctx.LineTo(r.BottomLeft, false, false);
                }
        }
        // The geometry is frozen once built because it is never changed afterwards; a rebuild
        // replaces it.
        g.Freeze();
        return g;
    }

    private void RebuildLights()
    {
        var layer = _window.LitWindowLayer;
        layer.Children.Clear();
        var terrain = _terrain;
        if (terrain == null) return;

        foreach (var flame in terrain.TorchFlames)
        {
            var r = new Rectangle { Width = 3, Height = 3, Fill = new SolidColorBrush(WindowLight), Opacity = 0.55 };
            // Flames are stored as centre points, so each 3×3 block is offset by half its size.
            Canvas.SetLeft(r, flame.X - 1.5);
            Canvas.SetTop(r, flame.Y - 1.5);
            layer.Children.Add(r);
        }

        var slots = terrain.WindowSlots;
        int count = AmbientScene.LitWindowCount(_players);
        // PickLit is seeded with the day seed, so the same set of windows is chosen on each
        // rebuild until the day or player count changes.
        foreach (int i in AmbientScene.PickLit(slots.Count, count, _terrainSeed))
        {
            var slot = slots[i];
            var r = new Rectangle
            {
                Width = slot.Width,
                Height = slot.Height,
                Fill = new SolidColorBrush(WindowLight),
                Opacity = 0.5 + 0.35 * ((uint)(unchecked((_terrainSeed * 31 + i) * (int)0x9E3779B1) >>> 8) % 100u) / 100.0
            };
            Canvas.SetLeft(r, slot.X);
            Canvas.SetTop(r, slot.Y);
            layer.Children.Add(r);
        }
    }

    private void RebuildStars()
    {
        var layer = _window.StarLayer;
        double w = _window.ActualWidth, h = _window.ActualHeight * 0.42;
        layer.Children.Clear();
        if (w < 100 || h < 60) return;
        // Deterministic layout from the surface size — no Random, same stars every time.
        uint s = 2463534242;
        uint Next() { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return s; }
        const int n = 16;
        for (int i = 0; i < n; i++)
        {
            // Stars stay at least 24 from the top of the star band. Math.Max(1, …) keeps the
            // modulus from being zero.
            double x = Next() % (uint)w, y = 24 + Next() % (uint)Math.Max(1, h - 24);
            // About one star in five is drawn as a 2×2 dot.
            bool bright = Next() % 5 == 0;
            var dot = new Rectangle
            {
                Width = bright ? 2 : 1, Height = bright ? 2 : 1,
                Fill = Brushes.White,
                Opacity = 0.35 + (Next() % 50) / 100.0
            };
            Canvas.SetLeft(dot, x);
            Canvas.SetTop(dot, y);
            layer.Children.Add(dot);
        }
    }

    private void SetAuroraDrift(bool on)
    {
        // With reduced motion the drift is never started, even when the aurora is visible.
        on &= MotionAllowed;
        if (on == _auroraDrifting) return;
        _auroraDrifting = on;
        if (on)
        {
            var a = new DoubleAnimation(-40, 40, new Duration(TimeSpan.FromSeconds(60)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            // Four frames a second is enough for a 60 s sine sway and keeps the only continuous
            // loop cheap.
            Timeline.SetDesiredFrameRate(a, 4);
            _window.AuroraDrift.BeginAnimation(TranslateTransform.XProperty, a);
        }
        else
        {
            _window.AuroraDrift.BeginAnimation(TranslateTransform.XProperty, null);
        }
    }

    private readonly List<(FrameworkElement Cloud, double Speed, double Phase)> _clouds = [];

    private void BuildClouds()
    {
        // Three cloud groups at different scales, heights, opacities and drift speeds.
        // Pixel blocks only.
        var groups = new[]
        {
            (Scale: 1.0, Top: 44d, Opacity: 0.62, Speed: 200d, Phase: 0.15),
            (Scale: 1.45, Top: 98d, Opacity: 0.42, Speed: 265d, Phase: 0.55),
            (Scale: 0.75, Top: 148d, Opacity: 0.52, Speed: 165d, Phase: 0.85)
        };
        var blocks = new[] { new Rect(0, 6, 64, 10), new Rect(14, 0, 30, 6), new Rect(70, 8, 22, 8) };
        foreach (var g in groups)
        {
            var cloud = new Canvas { Width = 96 * g.Scale, Height = 16 * g.Scale, Opacity = g.Opacity };
            foreach (var b in blocks)
            {
                var r = new Rectangle { Width = b.Width * g.Scale, Height = b.Height * g.Scale, Fill = Brushes.White };
                Canvas.SetLeft(r, b.X * g.Scale);
                Canvas.SetTop(r, b.Y * g.Scale);
                cloud.Children.Add(r);
            }
            Canvas.SetTop(cloud, g.Top);
            _window.CloudLayer.Children.Add(cloud);
            _clouds.Add((cloud, g.Speed, g.Phase));
        }
    }

    private void RestartCloudDrift()
    {
        double w = _window.ActualWidth;
        if (w < 200) return;
        foreach (var (cloud, speed, phase) in _clouds)
        {
            // Clearing the old animation first keeps a resize from stacking drifts built for the
            // previous width.
            cloud.BeginAnimation(Canvas.LeftProperty, null);
            if (!MotionAllowed)
            {
                // With motion off, each cloud is parked at its phase fraction of the width. For
                // example, 0.55 on a 1000-wide window puts it at 550.
                Canvas.SetLeft(cloud, w * phase);
                continue;
            }
            // Each pass starts fully off the left edge and ends 20 past the right edge, so the
            // wrap back to the start is never visible.
            double from = -cloud.Width - 20, to = w + 20;
            var a = new DoubleAnimation(from, to, new Duration(TimeSpan.FromSeconds(speed)))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(-speed * phase) // stagger into the scene
            };
            Timeline.SetDesiredFrameRate(a, 8); // pixel blocks, near-imperceptible motion
            cloud.BeginAnimation(Canvas.LeftProperty, a);
        }
    }

    private void OnSurfaceChanged()
    {
        // The aurora band is 55% of the window width, but never narrower than 500.
        _window.AuroraBand.Width = Math.Max(500, _window.ActualWidth * 0.55);
        RebuildStars();
        RestartCloudDrift();
    }

    private static void Animate(GradientStop stop, Color to, bool animate, Duration? duration = null)
    {
        if (!animate)
        {
            stop.BeginAnimation(GradientStop.ColorProperty, null);
            stop.Color = to;
            return;
        }
        // The fade starts from the colour shown now; the base value takes the target, so the
        // stop keeps it once the fade ends and lets go.
        var a = new ColorAnimation(stop.Color, to, duration ?? PaletteFade) { FillBehavior = FillBehavior.Stop };
        stop.Color = to;
        // Colour fades are capped at 20 frames a second.
        Timeline.SetDesiredFrameRate(a, 20);
        stop.BeginAnimation(GradientStop.ColorProperty, a);
    }

    private static void AnimateOpacity(UIElement element, double to, bool animate, Duration? duration = null)
    {
        if (!animate)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = to;
            return;
        }
        var a = new DoubleAnimation(element.Opacity, to, duration ?? PaletteFade) { FillBehavior = FillBehavior.Stop };
        element.Opacity = to;
        Timeline.SetDesiredFrameRate(a, 20);
        element.BeginAnimation(UIElement.OpacityProperty, a);
    }
}
