using System.Net;
using Launcher.App.Services;
using Launcher.Core.Diagnostics;

namespace Launcher.Tests.Shell;

public class StartupServicesTests
{
    [Fact]
    public void Sanitizer_removes_the_profile_path_and_tokens()
    {
        var log = """
            at C:\Users\Jan\AppData\Roaming\PellaTiaLauncher\x.json and c:/users/jan/file
            Authorization: Bearer abc.def
            token eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.sig and refresh_token=M.C5_xyz key sk-ant-api03-xyz
            """;

        var clean = CrashReportSanitizer.Sanitize(log, @"C:\Users\Jan");

        Assert.DoesNotContain("Jan", clean, StringComparison.OrdinalIgnoreCase);
        Assert.Contains(@"%USERPROFILE%\AppData", clean);
        Assert.DoesNotContain("abc.def", clean);
        Assert.DoesNotContain("eyJhbGci", clean);
        Assert.DoesNotContain("M.C5_xyz", clean);
        Assert.DoesNotContain("sk-ant", clean);
    }

    [Theory]
    [InlineData("1.2.0", "1.3.0", true)]
    [InlineData("1.3.0", "1.3", false)]
    [InlineData("1.4.0-beta", "1.3.0", false)]
    [InlineData("1.3.0-beta", "1.3.0", true)]
    public async Task Minimum_version_gate_blocks_only_an_older_version(string current, string minimum, bool blocked)
    {
        var http = new FakeHttp(_ => FakeHttp.Json($$"""{"minimum":"{{minimum}}","message":"Update please"}"""));
        var gate = new MinimumVersionGate(new FixedVersion(current), http.Client(), "https://feed.test/releases");

        var verdict = await gate.CheckAsync();

        Assert.Equal(blocked, verdict.Blocked);
        Assert.Equal("https://feed.test/releases/minimum.json", http.Requests.Single().Request.RequestUri!.ToString());
        if (blocked)
        {
            Assert.Equal((minimum, "Update please"), (verdict.Minimum!, verdict.Message!));
        }
    }

    [Fact]
    public async Task Minimum_version_gate_fails_open_when_the_feed_is_unreachable()
    {
        var http = new FakeHttp(_ => throw new HttpRequestException("offline"));
        var gate = new MinimumVersionGate(new FixedVersion("0.1.0"), http.Client(), "https://feed.test");

        Assert.False((await gate.CheckAsync()).Blocked);
    }

    private sealed class FixedVersion(string version) : IUpdateService
    {
        public event EventHandler<UpdateFlowEventArgs>? FlowChanged { add { } remove { } }

        public bool IsInstalled => true;

        public string? CurrentVersion => version;

        public Task<UpdateCheckResult> CheckAsync() => Task.FromResult(UpdateCheckResult.UpToDate);

        public void RestartNow() { }

        public void ArmApplyOnExit() { }
    }
}
