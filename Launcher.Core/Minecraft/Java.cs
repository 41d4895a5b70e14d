using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Launcher.Core.Config;

namespace Launcher.Core.Minecraft;

/// <summary>A Java executable and its major version.</summary>
public sealed record JavaRuntime(string Path, int Major);

/// <summary>Finds a Java runtime for a required major version.</summary>
public interface IJavaLocator
{
    /// <summary>The pinned <paramref name="instanceJavaPath"/> when it fits, else the best one found; null when none fits.</summary>
    /// <exception cref="JavaOverrideIncompatibleException">The pinned Java runs but is the wrong version.</exception>
    Task<JavaRuntime?> FindAsync(int requiredMajor, string? instanceJavaPath = null, bool exactMajor = false, CancellationToken ct = default);
}

public static partial class JavaProbe
{
    /// <summary>Runs <c>java -version</c> and reads the major version ("1.8.0_392" is 8); null when it
    /// does not run or prints no version.</summary>
    public static async Task<int?> ProbeMajorAsync(string javaExe, CancellationToken ct)
    {
        if (!File.Exists(javaExe))
        {
            return null;
        }

        Process? process = null;
        try
        {
            process = Process.Start(new ProcessStartInfo(javaExe, "-version")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            var output = await process!.StandardError.ReadToEndAsync(timeout.Token) + await process.StandardOutput.ReadToEndAsync(timeout.Token);
            var match = VersionPattern().Match(output);
            if (!match.Success)
            {
                return null;
            }

            var first = int.Parse(match.Groups[1].Value);
            return first == 1 && match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : first;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        finally
        {
            if (process is { HasExited: false })
            {
                process.Kill();
            }

            process?.Dispose();
        }
    }

    [GeneratedRegex("""version "(\d+)(?:\.(\d+))?""")]
    private static partial Regex VersionPattern();
}

public static class JavaVersionPolicy
{
    /// <summary>Java 8 games (old LWJGL, old Forge) need exactly 8; newer ones run on their major or later.</summary>
    public static bool IsCompatible(int major, int requiredMajor) =>
        requiredMajor <= 8 ? major == 8 : major >= requiredMajor;
}

/// <summary>Downloads a managed Java runtime.</summary>
public interface IJavaProvisioner
{
    /// <summary>A runtime of exactly <paramref name="major"/> under <see cref="LauncherPaths.JavaDir"/>,
    /// downloaded when missing; null when none could be had.</summary>
    Task<JavaRuntime?> EnsureAsync(int major);
}

/// <summary>Eclipse Temurin JREs from the Adoptium API, unpacked to <c>JavaDir\temurin-&lt;major&gt;-jre\bin</c>.</summary>
public sealed class JavaProvisioner : IJavaProvisioner
{
    public const string AdoptiumApi = "https://api.adoptium.net/v3/";

    private readonly HttpClient _http;
    private readonly string _javaDir;

    public JavaProvisioner(HttpClient http, string? javaDir = null)
    {
        _http = http;
        _javaDir = javaDir ?? LauncherPaths.JavaDir;
    }

    public async Task<JavaRuntime?> EnsureAsync(int major)
    {
        var home = Path.Combine(_javaDir, $"temurin-{major}-jre");
        var javaw = Path.Combine(home, "bin", "javaw.exe");
        if (!File.Exists(javaw))
        {
            var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64" : "x64";
            var zip = await _http.GetByteArrayAsync($"{AdoptiumApi}binary/latest/{major}/ga/windows/{arch}/jre/hotspot/normal/eclipse");
            // The archive holds one top folder (e.g. "jdk-21.0.5+11-jre"); it becomes the runtime's folder.
            var unpacked = Path.Combine(_javaDir, $".unpack-{major}");
            if (Directory.Exists(unpacked))
            {
                Directory.Delete(unpacked, true);
            }

            ZipFile.ExtractToDirectory(new MemoryStream(zip), unpacked);
            if (Directory.Exists(home))
            {
                Directory.Delete(home, true);
            }

            Directory.Move(Directory.GetDirectories(unpacked).Single(), home);
            Directory.Delete(unpacked, true);
        }

        return File.Exists(javaw) ? new JavaRuntime(javaw, major) : null;
    }
}
