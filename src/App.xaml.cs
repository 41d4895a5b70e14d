using System.Globalization;
using System.Net.Http;
using System.Windows;
using Launcher.App.Security;
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Config;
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
        services.AddSingleton<IPellaTiaApiClient>(_ => new PellaTiaApiClient(new HttpClient()));
        services.AddSingleton<PellaTiaSessionService>();
        services.AddSingleton<IPellaTiaAuthService>(sp => sp.GetRequiredService<PellaTiaSessionService>());
        services.AddSingleton<IPellaTiaClaimService>(sp => sp.GetRequiredService<PellaTiaSessionService>());
        services.AddSingleton<IOfflineProfileService>(sp => sp.GetRequiredService<PellaTiaSessionService>());
        services.AddSingleton<IServerStatusService, ServerStatusService>();

        // Instances and the game launch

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
