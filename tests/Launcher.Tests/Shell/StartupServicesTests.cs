using System.Globalization;
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Config;
using Launcher.Core.Diagnostics;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Migration;
using Launcher.Core.Minecraft;
using Launcher.Core.Mods.Modrinth;
using Launcher.Tests.Backend;
using Microsoft.Extensions.DependencyInjection;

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

    [Fact]
    public async Task Settings_switch_the_language_save_the_toggles_and_report_the_import()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.File("old"));
        File.WriteAllText(dir.File("old/accounts.json"), """[{"username":"Alex","uuid":"u2","type":"offline"}]""");
        var loc = new LocalizationService(CultureInfo.GetCultureInfo("en"));
        var settings = LauncherSettings.Load(dir.File("settings.json"));
        var accounts = new AccountStore(dir.File("accounts.json"));
        var instances = new InstanceStore(dir.File("instances"));
        var tokens = new MemoryTokenStore();
        var api = new FakeBackend().Client();
        var http = new HttpClient(new FakeBackend());
        var launcher = new GameLauncher(instances, accounts, tokens, new WindowsJavaLocator(), new VersionService(http),
            new LoaderService(http), new ModrinthClient(http), http);
        var navigation = new NavigationService(new ServiceCollection().BuildServiceProvider());
        var migration = new MigrationService(new TauriImporter(dir.File("old")), accounts, instances, settings,
            new PellaTiaSessionService(api, accounts, tokens));
        var vm = new SettingsViewModel(loc, settings, new DiscordPresenceService(launcher, instances, settings, navigation, api),
            new AmbientSceneService(), new FixedVersion("1.0.0"), migration, null!);
        var cultureChanged = false;
        loc.CultureChanged += (_, _) => cultureChanged = true;

        vm.SelectedLanguage = vm.Languages.Single(l => l.Code == "de");
        vm.AutoCloseOnLaunch = true;
        await vm.ImportFromTauriCommand.ExecuteAsync(null);

        Assert.True(cultureChanged);
        Assert.Equal("de", loc.CurrentCulture.TwoLetterISOLanguageName);
        var saved = LauncherSettings.Load(dir.File("settings.json"));
        Assert.Equal(("de", true), (saved.Language, saved.AutoCloseOnLaunch));
        Assert.True(vm.ShowTauriImport);
        Assert.Equal(string.Format(loc["Settings.Import.Status.Done"], 1, 0), vm.ImportStatusText);
        Assert.Equal("Alex", accounts.GetDefault()?.Username);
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
