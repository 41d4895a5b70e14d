/*
 * Finds a Java runtime whose major version meets a requirement, either exactly or through the
 * version policy. A per-instance path is probed first; when its version can be read, it is either
 * returned or rejected with an exception. Otherwise a lazy candidate sequence is deduplicated
 * case-insensitively and probed in order. A compatible candidate under the launcher's own Java
 * directory returns at once; failing that, the first compatible one found is returned. Each source
 * swallows its own I/O or registry errors, so one unreadable location does not end the search.
 */
using Launcher.Core.Config;
using Launcher.Core.Minecraft;
using Microsoft.Win32;

namespace Launcher.App.Services;

/// <summary>
/// Windows Java discovery. Every Java we can find is version-probed; a compatible runtime under
/// the launcher's managed Java directory wins, otherwise the first compatible one in search order.
/// </summary>
public sealed class WindowsJavaLocator : IJavaLocator
{
    // Vendor folders searched under Program Files, in preference order.
    private static readonly string[] VendorDirs =
    {
        "Java", "Eclipse Adoptium", "Eclipse Foundation", "Temurin", "AdoptOpenJDK", "Zulu",
        "Microsoft", "BellSoft", "Amazon Corretto",
    };

    /// <summary>
    /// Returns null when no candidate qualifies. It throws only for an override whose version is
    /// readable but rejected, and cancellation surfaces from the token checks and probes.
    /// </summary>
    public async Task<JavaRuntime?> FindAsync(
        int requiredMajor, string? instanceJavaPath = null, bool exactMajor = false, CancellationToken ct = default)
    {
        // Per-instance override: a bad override is an explicit, reportable error.
        if (!string.IsNullOrWhiteSpace(instanceJavaPath))
        {
            // A javaw.exe override is turned into its java.exe sibling before probing. The
            // returned runtime is switched back to javaw.exe when one exists.
            var javaExe = ToJavaExe(instanceJavaPath);
            var major = await JavaProbe.ProbeMajorAsync(javaExe, ct);
            if (major != null)
            {
                if (Accepts(major.Value))
                    return new JavaRuntime(ToJavaw(javaExe), major.Value);
                // With requiredMajor 21 and an override that probes as 17, a rejecting policy (or
                // exactMajor) ends discovery here, and the exception carries both majors.
                throw new JavaOverrideIncompatibleException(requiredMajor, major.Value, $"The Java at '{instanceJavaPath}' is version {major.Value}, but this instance requires Java {requiredMajor}.");
            }
            // Unprobeable override (vanished, no version banner): fall through to discovery.
        }

        // The single trailing separator makes the StartsWith test below match only paths inside
        // the directory. For example, with a root of C:\L\java\, a path under C:\L\javafx\ does
        // not match.
        var managedRoot = LauncherPaths.JavaDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        JavaRuntime? firstCompatible = null;

        // Distinct and the iterator are both streaming and keep the first occurrence. Preference
        // order survives, and sources after an early managed match are never scanned.
        foreach (var candidateExe in EnumerateCandidates().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Checked before every probe, so a long candidate list stops promptly between probes.
            ct.ThrowIfCancellationRequested();
            var major = await JavaProbe.ProbeMajorAsync(candidateExe, ct);
            if (major == null || !Accepts(major.Value))
                continue;
            var runtime = new JavaRuntime(ToJavaw(candidateExe), major.Value);
            // Any compatible java.exe under the managed root wins, whichever source reported it.
            if (candidateExe.StartsWith(managedRoot, StringComparison.OrdinalIgnoreCase))
                return runtime; // our own managed Java: best possible match
            firstCompatible ??= runtime; // remember, but keep hunting for a managed one
        }
        return firstCompatible;

        // Exact: only the required major counts. Otherwise the version policy decides.
        bool Accepts(int major) => exactMajor
            ? major == requiredMajor
            : JavaVersionPolicy.IsCompatible(major, requiredMajor);
    }

    /// <summary>Yields java.exe candidate paths in preference order (duplicates filtered by caller).</summary>
    private static IEnumerable<string> EnumerateCandidates()
    {
        // 1) Our own managed-Java home and any JDK laid out under LauncherPaths.JavaDir.
        foreach (var path in JdkHomesUnder(LauncherPaths.JavaDir)) yield return path;

        // 2) JAVA_HOME.
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        // An unset or blank JAVA_HOME is skipped. Otherwise only its bin\java.exe is considered.
        if (!string.IsNullOrWhiteSpace(javaHome))
        {
            var p = Path.Combine(javaHome, "bin", "java.exe");
            if (File.Exists(p)) yield return p;
        }

        // 3) Registry: JavaSoft/Eclipse Adoptium/Eclipse Foundation/BellSoft/Amazon Corretto entries.
        foreach (var path in RegistryJavaExes()) yield return path;

        // 4) Program Files{,(x86)}\{Java,Eclipse Adoptium,...}\<jdk>\bin\java.exe
        foreach (var root in ProgramFilesRoots())
            foreach (var vendor in VendorDirs)
                foreach (var path in JdkHomesUnder(Path.Combine(root, vendor)))
                    yield return path;

        // 5) %LOCALAPPDATA%\Programs\Eclipse Adoptium\<jdk>\bin\java.exe
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var path in JdkHomesUnder(Path.Combine(localAppData, "Programs", "Eclipse Adoptium")))
            yield return path;

        // 6) Other launchers'/vendor managed runtimes.
        foreach (var path in OtherLauncherJavas()) yield return path;

        // 7) PATH.
        foreach (var path in PathJavas()) yield return path;
    }

    /// <summary>
    /// Unlike the other sources, the registry results are collected into a list up front. Each root
    /// has its own try, so a failure on one hive or path drops only that root. The default view
    /// follows the process bitness, which is why the 32-bit node is listed explicitly.
    /// </summary>
    private static IEnumerable<string> RegistryJavaExes()
    {
        var results = new List<string>();
        var roots = new[]
        {
            (RegistryHive.LocalMachine, @"SOFTWARE\JavaSoft"),
            (RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\JavaSoft"),
            (RegistryHive.LocalMachine, @"SOFTWARE\Eclipse Adoptium"),
            (RegistryHive.LocalMachine, @"SOFTWARE\Eclipse Foundation"),
            (RegistryHive.LocalMachine, @"SOFTWARE\Azul Systems"),
            (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\JDK"),
            (RegistryHive.LocalMachine, @"SOFTWARE\BellSoft"),
            (RegistryHive.LocalMachine, @"SOFTWARE\Amazon Corretto"),
            (RegistryHive.CurrentUser, @"SOFTWARE\JavaSoft"),
            (RegistryHive.CurrentUser, @"SOFTWARE\Eclipse Adoptium"),
        };
        foreach (var (hive, path) in roots)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                using var key = baseKey.OpenSubKey(path);
                if (key is null) continue;
                // Depth 5 reads the root key plus up to five levels of subkeys below it.
                CollectJavaHomes(key, depth: 5, results);
            }
            catch
            {
                // best-effort
            }
        }
        return results;
    }

    private static void CollectJavaHomes(RegistryKey key, int depth, List<string> results)
    {
        try
        {
            // All three value names are tried at every level, so one key can add several paths.
            // Duplicates are removed later by Distinct.
            foreach (var name in new[] { "JavaHome", "Path", "InstallationPath" })
            {
                if (key.GetValue(name) is string home && !string.IsNullOrWhiteSpace(home))
                {
                    var exe = Path.Combine(home, "bin", "java.exe");
                    if (File.Exists(exe)) results.Add(exe);
                }
            }
            // At depth 0 the key's values are still read, but no subkeys are visited.
            if (depth <= 0) return;
            foreach (var childName in key.GetSubKeyNames())
            {
                try
                {
                    using var child = key.OpenSubKey(childName);
                    // A child that fails to open or read is skipped without abandoning its
                    // siblings.
                    if (child is not null) CollectJavaHomes(child, depth - 1, results);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>Runtimes other launchers/vendors keep their own roots for, laid either as the
    /// standard Mojang-style layout (&lt;component&gt;/&lt;arch&gt;/&lt;vendor&gt;/bin/java.exe) or a
    /// flat component/&lt;bin&gt; layout; bounded-depth scan finds java.exe either way.</summary>
    private static IEnumerable<string> OtherLauncherJavas()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        string[] roots =
        [
            Path.Combine(appData, ".minecraft", "runtime"), // vanilla launcher
            Path.Combine(localAppData, "Packages", "Microsoft.4297127D64EC6_8wekyb3d8bbwe", "LocalCache", "Local", "runtime"), // vanilla launcher (Store ver)
            Path.Combine(appData, "com.modrinth.theseus", "meta", "java_versions"), // Modrinth App
            Path.Combine(appData, "ModrinthApp", "meta", "java_versions"),
            Path.Combine(userProfile, "curseforge", "minecraft", "Install", "runtime"), // CurseForge
            Path.Combine(appData, "gdlauncher_next", "java"), // GDLauncher
            Path.Combine(userProfile, "ATLauncher", "runtimes"), // ATLauncher
            Path.Combine(userProfile, ".jdks"), // IntelliJ-style JDK provisioning
        ];
        // Each root is scanned up to five directory levels deep, roots in list order.
        foreach (var root in roots)
            foreach (var path in JavaExesUnder(root, maxDepth: 5))
                yield return path;
    }

    /// <summary>
    /// Breadth-first, so a shallow java.exe is yielded before deeper ones. Searching continues
    /// below a directory even after one is found there. The root is depth 0; directories at
    /// maxDepth are checked for bin\java.exe but not listed further.
    /// </summary>
    private static IEnumerable<string> JavaExesUnder(string root, int maxDepth)
    {
        if (!SafeExists(root)) yield break;
        var queue = new Queue<(string Dir, int Depth)>();
        queue.Enqueue((root, 0));
        while (queue.Count > 0)
        {
            var (dir, depth) = queue.Dequeue();
            var java = Path.Combine(dir, "bin", "java.exe");
            if (File.Exists(java)) yield return java;
            if (depth >= maxDepth) continue;
            string[] sub;
            // An unlistable directory is dropped and the rest of the queue continues.
            try { sub = Directory.GetDirectories(dir); } catch { continue; }
            foreach (var d in sub) queue.Enqueue((d, depth + 1));
        }
    }

    private static bool SafeExists(string dir)
    {
        try { return Directory.Exists(dir); } catch { return false; }
    }

    /// <summary>
    /// The x86 folder is skipped when it resolves to the same path as the main one, avoiding a
    /// duplicate scan.
    /// </summary>
    private static IEnumerable<string> ProgramFilesRoots()
    {
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (!string.IsNullOrEmpty(pf)) yield return pf;
        if (!string.IsNullOrEmpty(pf86) && !string.Equals(pf86, pf, StringComparison.OrdinalIgnoreCase))
            yield return pf86;
    }

    /// <summary>
    /// Only immediate children are treated as homes, e.g. parent\jdk-21\bin\java.exe. A deeper
    /// layout is not found here.
    /// </summary>
    private static IEnumerable<string> JdkHomesUnder(string parent)
    {
        try
        {
            if (!Directory.Exists(parent)) return Array.Empty<string>();
            // Each child is a JDK home: <home>/bin/java.exe.
            return Directory.EnumerateDirectories(parent)
                .Select(d => Path.Combine(d, "bin", "java.exe"))
                .Where(File.Exists);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Looks for java.exe directly inside each PATH entry, in PATH order. Entries are trimmed and
    /// blanks are dropped.
    /// </summary>
    private static IEnumerable<string> PathJavas()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path)) yield break;
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string exe;
            try { exe = Path.Combine(dir, "java.exe"); } catch { continue; }
            if (File.Exists(exe)) yield return exe;
        }
    }

    /// <summary>Normalize a user-provided Java path to its java.exe.</summary>
    private static string ToJavaExe(string path)
    {
        // For example, C:\jdk\bin\javaw.exe becomes C:\jdk\bin\java.exe. Anything not ending in
        // javaw.exe, such as a directory, passes through unchanged.
        if (path.EndsWith("javaw.exe", StringComparison.OrdinalIgnoreCase))
            return path[..^"javaw.exe".Length] + "java.exe";
        return path;
    }

    /// <summary>Prefer javaw.exe (no console window) when it sits next to java.exe.</summary>
    private static string ToJavaw(string javaExe)
    {
        // For example, C:\jdk\bin\java.exe becomes C:\jdk\bin\javaw.exe only when that file
        // exists. Paths not ending in java.exe are returned untouched.
        if (!javaExe.EndsWith("java.exe", StringComparison.OrdinalIgnoreCase)) return javaExe;
        var javaw = javaExe[..^"java.exe".Length] + "javaw.exe";
        return File.Exists(javaw) ? javaw : javaExe;
    }
}
