namespace Launcher.Core.Instances;

public static class PathSafety
{
    private static readonly char[] Invalid = [.. "<>:\"/\\|?*", .. Enumerable.Range(0, 32).Select(c => (char)c)];

    /// <summary>True when the text can stand as one file or folder name on Windows: no separators or
    /// reserved characters, not "." or "..", no trailing dot or space, no device name.</summary>
    public static bool IsSafeSegment(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment) || segment.IndexOfAny(Invalid) >= 0 || segment.EndsWith('.') || segment.EndsWith(' '))
        {
            return false;
        }

        var stem = segment.Split('.')[0].ToUpperInvariant();
        return stem is not ("CON" or "PRN" or "AUX" or "NUL")
            && !(stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3]));
    }
}
