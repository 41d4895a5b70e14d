using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Launcher.Core.MinecraftServices;

namespace Launcher.App.Services;

/// <summary>
/// Classify a skin PNG as classic or slim. A 64x64 skin counts as slim when the
/// two-pixel-wide strips at (50..51, 16..19) and (54..55, 20..31) are fully
/// transparent; otherwise it is classic.
/// </summary>
public static class SkinVariantDetector
{
    /// <returns>The detected variant, or <c>null</c> if the PNG isn't a recognisable skin.</returns>
    public static SkinVariant? Detect(byte[] png)
    {
        // 64x32 is the pre-1.8 legacy layout: there's no slim/classic encoding
        // possible, so default to classic without having to run the 64x64
        // transparency probe.
        if (SkinPng.TryReadDimensions(png) is (64, 32))
        {
            return SkinVariant.Classic;
        }

        if (SkinPng.TryReadDimensions(png) is not (64, 64))
        {
            return null;
        }

        try
        {
            // Converting to Bgra32 makes every pixel 4 bytes with alpha at offset 3, whatever the
            // source format was.
            var pixels = new FormatConvertedBitmap(
                BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad),
                PixelFormats.Bgra32, null, 0);
            // 64 × 64 × 4 = 16384 bytes, with a stride of 64 × 4 = 256 bytes per row.
            var buffer = new byte[64 * 64 * 4];
            pixels.CopyPixels(buffer, 64 * 4, 0);

            // A single pixel with non-zero alpha in either strip makes the skin classic.
            var slim = AreaTransparent(buffer, 50, 16, 2, 4) && AreaTransparent(buffer, 54, 20, 2, 12);
            return slim ? SkinVariant.Slim : SkinVariant.Classic;
        }
        catch
        {
            // A decode failure is reported as an unrecognisable skin rather than thrown.
            return null;
        }
    }

    private static bool AreaTransparent(byte[] bgra, int x, int y, int w, int h)
    {
        for (var py = y; py < y + h; py++)
        {
            for (var px = x; px < x + w; px++)
            {
                // Example: pixel (50, 16) has its alpha at (16 × 64 + 50) × 4 + 3 = 4299.
                if (bgra[(py * 64 + px) * 4 + 3] != 0) return false;
            }
        }

        return true;
    }
}
