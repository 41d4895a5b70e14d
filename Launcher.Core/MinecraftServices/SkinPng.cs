using System.Buffers.Binary;

namespace Launcher.Core.MinecraftServices;

/// <summary>Reads a PNG's size from its header without decoding it.</summary>
public static class SkinPng
{
    private static ReadOnlySpan<byte> Signature => [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>Width and height from the IHDR chunk, or null when the bytes are no PNG.</summary>
    public static (int Width, int Height)? TryReadDimensions(byte[] png) =>
        png.Length >= 24 && png.AsSpan(0, 8).SequenceEqual(Signature) && png.AsSpan(12, 4).SequenceEqual("IHDR"u8)
            ? (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)))
            : null;
}
