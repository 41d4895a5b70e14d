using System.Globalization;
using System.Net.Http;
using System.Windows;
using Launcher.App.Security;
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.Core.Accounts;
using Launcher.Core.Config;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Minecraft;
using Launcher.Core.Security;
using Microsoft.Extensions.DependencyInjection;
using Velopack;

namespace Launcher.App;

public partial class App : Application
{
    private ServiceProvider? _services;

    [STAThread]
    public static void Main(string[] args)
    {
        // Must be first: Velopack's install, update and uninstall hooks exit here.
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Closing a dialog shown before the main window must not end the program.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var settings = LauncherSettings.Load();
        _services = ConfigureServices(settings).BuildServiceProvider();

        // Before any view model is built: they read their texts in their constructors.
        var loc = _services.GetRequiredService<ILocalizationService>();
        if (!string.IsNullOrEmpty(settings.Language))
        {
            loc.SetCulture(CultureInfo.GetCultureInfo(settings.Language));
        }

        LocTable.Instance.Attach(loc);

        DefaultInstanceSeeder.SeedAsync(_services.GetRequiredService<IInstanceStore>(), _services.GetRequiredService<IVersionService>())
            .SafeFireAndForget(nameof(DefaultInstanceSeeder));
    }

    private static ServiceCollection ConfigureServices(LauncherSettings settings)
    {
        var services = new ServiceCollection();
        services.AddLogging();

        // Foundation
        services.AddSingleton(settings);
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<IAccountStore>(_ => new AccountStore());
        services.AddSingleton<ITokenStore, WindowsTokenStore>();
        services.AddSingleton<IAnthropicKeyStore, WindowsAnthropicKeyStore>();
        services.AddSingleton<INavigationService, NavigationService>();

        // Backend client and its services

        // Instances and the game launch
        services.AddSingleton<IInstanceStore>(_ => new InstanceStore());
        services.AddSingleton<IVersionService>(_ => new VersionService(new HttpClient()));
        services.AddSingleton<ILoaderService>(_ => new LoaderService(new HttpClient()));
        services.AddSingleton<IJavaLocator, WindowsJavaLocator>();
        services.AddSingleton<IJavaProvisioner>(_ => new JavaProvisioner(new HttpClient()));
        services.AddSingleton<ISystemSpecsProvider, SystemSpecsProvider>();
        services.AddSingleton<ICraftClientCdnClient>(_ => new CraftClientCdnClient(new HttpClient()));
        services.AddSingleton<IGameLauncher>(sp => new GameLauncher(
            sp.GetRequiredService<IInstanceStore>(), sp.GetRequiredService<IAccountStore>(), sp.GetRequiredService<ITokenStore>(),
            sp.GetRequiredService<IJavaLocator>(), sp.GetRequiredService<IVersionService>(), sp.GetRequiredService<ILoaderService>(),
            new HttpClient()));

        // Library screens

        // Mods

        // Sign-in

        // Account profile

        // Social

        // Server hub

        // AI quick setup

        // Worlds

        // Shell, settings, updates, crash report, onboarding
        services.AddSingleton<AmbientSceneService>();
        services.AddTransient<TextPromptViewModel>();

        return services;
    }
}
