using System.Diagnostics;

namespace Launcher.App.Services;

/// <summary>Open a URL in the default browser, but ONLY when it's an absolute HTTP/HTTPS URI,
/// because shell-executing a <c>file://</c> / UNC / custom-protocol URI runs whatever handler
/// Windows has for it.</summary>
public static class SafeBrowser
{
    public static bool OpenHttpUrl(string? url)
    {
        // Null, relative strings and any scheme other than http or https return false without
        // launching anything.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }
        // The parsed, normalized URI is launched rather than the raw input string.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        return true;
    }
}
