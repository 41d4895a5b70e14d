/*
 * Computes an ambient scene: a sky palette blended between time-of-day anchors, and terrain built
 * from a seed and a pixel width. PaletteAt finds the two anchors around the hour, wrapping past
 * midnight, and mixes them with Lerp. TerrainFor turns two seeded height walks into far and near
 * ridgelines. It flattens near ground under each house and places torch posts away from houses.
 * Every random choice comes from Hash, so the same seed and width give the same layout. PickLit
 * and LitWindowCount choose how many windows glow and which ones, and AccentFor maps view-model
 * type names to colors.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Launcher.App.Services;

internal sealed record ScenePalette(
    Color SkyTop,
    Color SkyBottom,
    Color Horizon,
    double HorizonOpacity,
    double Stars,
    double Aurora,
    double Clouds);

internal static class AmbientScene
{
    internal const double FarBand = 90;
    internal const double FarColumnWidth = 12;
    internal const double FarUnit = 8;
    private const int FarMinUnits = 2;
    private const int FarMaxUnits = 9;

    internal const double NearBand = 70;
    internal const double NearColumnWidth = 10;
    internal const double NearUnit = 10;
    private const int NearMinUnits = 1;
    private const int NearMaxUnits = 4;

    private const double HouseWidth = 26;
    private const double HouseBodyHeight = 16;
    private const double HouseRoofHeight = 12;
    private const double HouseSpacing = 310;
    private const double HouseFirstX = 140;

    internal static ScenePalette PaletteAt(TimeSpan localTime)
    {
        // For non-negative times the modulo folds the value into a single day, so 25h becomes 1h.
        double hours = localTime.TotalHours % 24.0;
        (double at, ScenePalette palette)[] curve = Anchors;
        // Starting from the last anchor shifted back a day (21.5 - 24 = -2.5) lets hours before
        // 4.5 blend from that anchor.
        double prevAt = curve[^1].at - 24.0;
        ScenePalette prev = curve[^1].palette;
        foreach ((double at, ScenePalette palette) in curve)
        {
            if (hours < at)
            {
                // For example, 7.0h lies between Dawn at 6.0 and Day at 8.0, so u = 0.5.
                return Lerp(prev, palette, (hours - prevAt) / (at - prevAt));
            }
            (prevAt, prev) = (at, palette);
        }
        // Hours at or after the last anchor wrap forward to the first anchor plus 24 (28.5); 23.0h
        // gives u = 1.5 / 7.
        return Lerp(prev, Anchors[0].palette, (hours - prevAt) / ((Anchors[0].at + 24.0) - prevAt));
    }

    internal static ScenePalette Lerp(ScenePalette a, ScenePalette b, double u)
    {
        // Clamping pins out-of-range factors to an endpoint and keeps LerpColor's byte casts in
        // range.
        u = Math.Clamp(u, 0.0, 1.0);
        return new(
            LerpColor(a.SkyTop, b.SkyTop, u),
            LerpColor(a.SkyBottom, b.SkyBottom, u),
            LerpColor(a.Horizon, b.Horizon, u),
            a.HorizonOpacity + ((b.HorizonOpacity - a.HorizonOpacity) * u),
            a.Stars + ((b.Stars - a.Stars) * u),
            a.Aurora + ((b.Aurora - a.Aurora) * u),
            a.Clouds + ((b.Clouds - a.Clouds) * u));
    }

    /// <summary>
    /// Each channel is mixed and rounded separately; FromRgb yields an opaque color, so alpha is
    /// not blended.
    /// </summary>
    internal static Color LerpColor(Color a, Color b, double u)
    {
        return Color.FromRgb(
            (byte)Math.Round(a.R + ((b.R - a.R) * u)),
            (byte)Math.Round(a.G + ((b.G - a.G) * u)),
            (byte)Math.Round(a.B + ((b.B - a.B) * u)));
    }

    internal static double Luminance(Color c)
    {
        // The weights sum to 1, so white gives 1.0 and black gives 0.
        return ((0.2126 * c.R) + (0.7152 * c.G) + (0.0722 * c.B)) / 255.0;
    }

    /// <summary>
    /// Heights are pixels per column above the band's bottom; rectangles and points use y measured
    /// down from the band's top.
    /// </summary>
    internal sealed record Terrain(
        IReadOnlyList<double> FarHeights,
        IReadOnlyList<double> NearHeights,
        IReadOnlyList<Rect> Houses,
        IReadOnlyList<Rect> WindowSlots,
        IReadOnlyList<Rect> TorchPoles,
        IReadOnlyList<Point> TorchFlames);

    /// <summary>
    /// Unknown count lights 2 and zero lights 1; otherwise 1 + ceil(p/8), clamped to 2..12, so 20
    /// players light 4.
    /// </summary>
    internal static int LitWindowCount(int? players) => players switch
    {
        null => 2,
        <= 0 => 1,
        _ => Math.Clamp(1 + (int)Math.Ceiling(players.Value / 8.0), 2, 12),
    };

    internal static Terrain TerrainFor(int seed, double width)
    {
        // Odd and even derived seeds keep the far and near walks on different hash sequences.
        List<double> far = HeightWalk(seed * 2 + 1, Columns(width, FarColumnWidth), FarUnit, FarMinUnits, FarMaxUnits);
        List<double> near = HeightWalk(seed * 2, Columns(width, NearColumnWidth), NearUnit, NearMinUnits, NearMaxUnits);
        List<Rect> houses = [];
        List<Rect> windows = [];
        List<Rect> torchPoles = [];
        List<Point> torchFlames = [];

        int house = 0;
        while (true)
        {
            // Hash % 121 is 0..120, so jitter spans -60..60.
            int jitter = (int)(Hash(seed, 1000 + house) % 121) - 60;
            // With no jitter, house 1 sits at 140 + 310 = 450.
            double left = Math.Round(HouseFirstX + (house * HouseSpacing) + jitter);
            // Houses stop once one, plus an 8px margin, would pass the right edge.
            if (left + HouseWidth + 8 > width)
            {
                break;
            }
            int c0 = (int)(left / NearColumnWidth);
            int c1 = (int)((left + HouseWidth) / NearColumnWidth);
            // Stop if the house's right edge falls past the last near column.
            if (c1 >= near.Count)
            {
                break;
            }
            // Ground is the lowest column under the house, raised to at least one unit. Those
            // columns are then set to it so the house sits level and later torches read the
            // flattened heights.
            double ground = near[c0];
            for (int c = c0; c <= c1; c++)
            {
                ground = Math.Min(ground, near[c]);
            }
            ground = Math.Max(ground, NearUnit);
            for (int c = c0; c <= c1; c++)
            {
                near[c] = ground;
            }
            // NearBand - ground is the surface y, and the body rises HouseBodyHeight above it.
            double top = NearBand - ground - HouseBodyHeight;
            Rect body = new(left, top, HouseWidth, HouseBodyHeight);
            houses.Add(body);
            // Four 4x5 windows form two rows and two columns inside the 26x16 body.
            windows.Add(new Rect(left + 5, top + 4, 4, 5));
            windows.Add(new Rect(left + 17, top + 4, 4, 5));
            windows.Add(new Rect(left + 5, top + 10, 4, 5));
            windows.Add(new Rect(left + 17, top + 10, 4, 5));
            house++;
        }

        int post = 0;
        while (true)
        {
            // Posts start at 320 and repeat every 640, each shifted by -40..40.
            int jitter = (int)(Hash(seed, 2000 + post) % 81) - 40;
            double x = Math.Round(320.0 + (post * 640.0) + jitter);
            if (x + 2 > width)
            {
                break;
            }
            // Posts within 34px left or 8px right of a house are skipped, but the index still
            // advances so later positions don't shift.
            if (!houses.Any(h => x >= h.X - 34 && x <= h.Right + 8))
            {
                int column = Math.Min((int)(x / NearColumnWidth), near.Count - 1);
                double ground = near[column];
                torchPoles.Add(new Rect(x, NearBand - ground - 8, 2, 8));
                // The flame point is centered on the 2px pole, 2px above its top.
                torchFlames.Add(new Point(x + 1, NearBand - ground - 10));
            }
            post++;
        }

        return new Terrain(far, near, houses, windows, torchPoles, torchFlames);
    }

    private static int Columns(double width, double columnWidth)
    {
        // Ceiling gives a partial right-edge column its own height; zero or negative width yields
        // no columns.
        return Math.Max(0, (int)Math.Ceiling(width / columnWidth));
    }

    private static List<double> HeightWalk(int seed, int columns, double unit, int minUnits, int maxUnits)
    {
        List<double> heights = new(columns);
        // The walk starts mid-range: (2+9+1)/2 = 6 far units, (1+4+1)/2 = 3 near units.
        int units = (minUnits + maxUnits + 1) / 2;
        for (int c = 0; c < columns; c++)
        {
            // Of the 20 rolls, 9 hold, 4 step up, 4 step down, 1 climbs two and 2 drop two.
            uint roll = Hash(seed, c) % 20;
            int delta = roll switch
            {
                < 9 => 0,
                < 13 => 1,
                < 17 => -1,
                < 18 => 2,
                _ => -2,
            };
            // Clamping bounds the walk, so near heights stay within 10..40 and far within 16..72.
            units = Math.Clamp(units + delta, minUnits, maxUnits);
            heights.Add(units * unit);
        }
        return heights;
    }

    private static uint Hash(int seed, int index)
    {
        unchecked
        {
            // Unchecked arithmetic lets the multiply wrap; the shifts that follow mix the bits.
            int state = seed * unchecked((int)0x9E3779B1) + (index * 40503) + 1;
            state ^= state << 13;
            // The unsigned cast makes this a logical shift, so the sign bit is not copied in.
            state ^= (int)((uint)state >> 17);
            state ^= state << 5;
            return (uint)state;
        }
    }

    /// <summary>
    /// A Fisher–Yates shuffle driven by a seeded linear congruential step returns count distinct
    /// indices in 0..total-1. Count is clamped to 0..total.
    /// </summary>
    internal static IReadOnlyList<int> PickLit(int total, int count, int seed)
    {
        count = Math.Clamp(count, 0, total);
        int[] slots = [.. Enumerable.Range(0, total)];
        unchecked
        {
            uint state = (uint)(seed * unchecked((int)0x9E3779B1)) + 1;
            for (int i = total - 1; i >= 1; i--)
            {
                state = state * 1664525u + 1013904223u;
                // j lies in 0..i, the range the shuffle needs at this step.
                int j = (int)(state % (uint)(i + 1));
                (slots[i], slots[j]) = (slots[j], slots[i]);
            }
        }
        return [.. slots.Take(count)];
    }

    /// <summary>
    /// Unlisted type names get no accent.
    /// </summary>
    internal static Color? AccentFor(string viewModelTypeName) => viewModelTypeName switch
    {
        "QuickSetupViewModel" => Rgb(183, 140, 255),
        "FriendsViewModel" => Rgb(255, 185, 96),
        "PellaTiaViewModel" => Rgb(74, 222, 128),
        "MinecraftProfileViewModel" => Rgb(85, 255, 255),
        _ => null,
    };

    internal static double AccentOpacity(double phaseHorizonOpacity)
    {
        // Night's 0.02 gives 0.036; Dawn's 0.10 would give 0.18 but is capped at 0.12.
        return Math.Min(phaseHorizonOpacity * 1.8, 0.12);
    }

    private static Color Rgb(byte r, byte g, byte b)
    {
        return Color.FromRgb(r, g, b);
    }

    internal static readonly ScenePalette Night = new(
        Rgb(10, 15, 28), Rgb(7, 7, 13), Rgb(232, 184, 75), 0.02, 0.85, 0.08, 0.05);

    internal static readonly ScenePalette Dawn = new(
        Rgb(26, 35, 56), Rgb(10, 10, 18), Rgb(232, 149, 92), 0.10, 0.25, 0.00, 0.12);

    internal static readonly ScenePalette Day = new(
        Rgb(34, 50, 80), Rgb(11, 13, 22), Rgb(159, 182, 220), 0.03, 0.00, 0.00, 0.15);

    internal static readonly ScenePalette Dusk = new(
        Rgb(13, 20, 32), Rgb(8, 8, 15), Rgb(232, 184, 75), 0.05, 0.10, 0.00, 0.10);

    /// <summary>
    /// Dusk's colors with stars, aurora and clouds turned off.
    /// </summary>
    internal static ScenePalette Disabled { get; } = Dusk with { Stars = 0, Aurora = 0, Clouds = 0 };

    /// <summary>
    /// PaletteAt needs ascending hours; Day listed twice keeps the palette constant from 8.0 to
    /// 16.5.
    /// </summary>
    private static readonly (double at, ScenePalette palette)[] Anchors =
    [
        (4.5, Night),
        (6.0, Dawn),
        (8.0, Day),
        (16.5, Day),
        (18.5, Dusk),
        (21.5, Night),
    ];
}
