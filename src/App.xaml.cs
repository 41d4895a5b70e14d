/*
 * Starts the WPF launcher. A hand-written Main runs the Velopack hooks and then the WPF app.
 * OnStartup builds the dependency-injection container, sets up localization and starts the
 * background services, then shows the crash-report offer, onboarding and the shell window in that
 * order. ConfigureServices registers almost everything as singletons, gives each HTTP-based client
 * its own HttpClient, and forwards several interfaces to one shared instance. OnExit arms the
 * update, pushes an offline presence beat and disposes the container, each with a bounded wait so
 * shutdown cannot hang.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using Launcher.App.Security;
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.App.Views;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Config;
using Launcher.Core.Diagnostics;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Migration;
using Launcher.Core.Minecraft;
using Launcher.Core.MinecraftServices;
using Launcher.Core.Mods;
using Launcher.Core.Mods.Modrinth;
using Launcher.Core.Security;
using Launcher.Core.Worlds;
using Microsoft.Extensions.DependencyInjection;
using Velopack;

namespace Launcher.App;

public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup builds it; OnExit checks for that, and CheckMinimumVersionAsync assumes
    /// it is set.
    /// </summary>
    private ServiceProvider? _services;

    [STAThread]
    public static void Main(string[] args)
    {
        // Must be first: Velopack's install, update and uninstall hooks exit here.
        VelopackApp.Build().Run();
        // Because Main is hand-written, InitializeComponent has to be called here so App.xaml's
        // resources are loaded before Run.
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    /// <summary>
    /// Because this is async void, an exception after the first await is not returned to any
    /// caller; only the handlers registered below see it.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Closing a dialog shown before the main window must not end the program.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The handlers are hooked first so that failures during the rest of startup are logged
        // too.
        DispatcherUnhandledException += (_, args) => CrashLog.Write(args.Exception, "UI thread");
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            CrashLog.Write(args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject?.ToString()), "AppDomain");
        TaskScheduler.UnobservedTaskException += (_, args) => CrashLog.Write(args.Exception, "Unobserved task");

        // Settings are loaded once and registered as that same instance, so every consumer and
        // FollowGame share one object.
        var settings = LauncherSettings.Load();
        _services = ConfigureServices(settings).BuildServiceProvider();

        // Before any view model is built: they read their texts in their constructors.
        var loc = _services.GetRequiredService<ILocalizationService>();
        if (!string.IsNullOrEmpty(settings.Language))
        {
            loc.SetCulture(CultureInfo.GetCultureInfo(settings.Language));
        }

        LocTable.Instance.Attach(loc);

        // Startup does not wait for the seeding to finish.
        DefaultInstanceSeeder.SeedAsync(_services.GetRequiredService<IInstanceStore>(), _services.GetRequiredService<IVersionService>())
            .SafeFireAndForget(nameof(DefaultInstanceSeeder));

        // The background services start their work in their constructors; Discord's presence follows
        // the navigation from here on.
        _services.GetRequiredService<PresenceHeartbeatService>();
        // Singletons are built on their first resolution, so resolving them here is what starts
        // them; the returned instances are not kept.
        _services.GetRequiredService<RealtimeSocketService>();
        _services.GetRequiredService<DmInboxService>();
        _services.GetRequiredService<PartyService>();
        _services.GetRequiredService<DiscordPresenceService>().Start();

        // Awaited, so the crash-report offer is settled before onboarding or the shell appears.
        await _services.GetRequiredService<CrashReportService>().OfferIfCrashedAsync();

        // With no stored account, onboarding is shown modally and the shell is not created until
        // it closes.
        if (_services.GetRequiredService<IAccountStore>().GetAll().Count == 0)
        {
            _services.GetRequiredService<OnboardingWindow>().ShowDialog();
        }

        // Made the main window explicitly: the dialogs above were created first, and dialogs are owned by it.
        var shell = _services.GetRequiredService<ShellWindow>();
        MainWindow = shell;
        shell.Show();
        // Switched back only once the shell is MainWindow, so from here on closing the shell ends
        // the program.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        FollowGame(settings, _services.GetRequiredService<IGameLauncher>());

        // The update check is not awaited and its result is discarded.
        _ = _services.GetRequiredService<IUpdateService>().CheckAsync();
        CheckMinimumVersionAsync().SafeFireAndForget(nameof(CheckMinimumVersionAsync));
        _services.GetRequiredService<IFunnelTelemetry>().Track(FunnelStep.AppStarted);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_services is not null)
        {
            // Called before the bounded waits below, so it runs even if they time out.
            _services.GetRequiredService<IUpdateService>().ArmApplyOnExit();
            // The "offline" beat runs off the UI thread; it caps itself at 3 s.
            Task.Run(_services.GetRequiredService<PresenceHeartbeatService>().PushOfflineAsync).Wait(TimeSpan.FromSeconds(3));
            // RealtimeSocketService is only IAsyncDisposable, so the container is disposed asynchronously.
            _services.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
        }

        base.OnExit(e);
    }

    /// <summary>Hides the launcher while the game runs and brings it back afterwards, as the settings say.</summary>
    private void FollowGame(LauncherSettings settings, IGameLauncher launcher)
    {
        // Window work is queued on the dispatcher so it runs on the UI thread whichever thread
        // raises the event. The settings flags are read when each event fires, not when the
        // handler is attached.
        launcher.Started += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (settings.AutoCloseOnLaunch)
            {
                MainWindow?.Hide();
            }
        });
        launcher.Exited += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            // Only a hidden window is shown again, so a window the user left open is not
            // re-activated.
            if (settings.ReopenOnGameExit && MainWindow is { IsVisible: false } window)
            {
                window.Show();
                window.Activate();
            }
        });
    }

    private async Task CheckMinimumVersionAsync()
    {
        // This runs only after OnStartup has built the container, so the null-forgiving read
        // holds.
        var services = _services!;
        var verdict = await services.GetRequiredService<IMinimumVersionGate>().CheckAsync();
        if (verdict.Blocked)
        {
            // The banner view model is changed on the UI thread through the dispatcher.
            await Dispatcher.InvokeAsync(() =>
                services.GetRequiredService<UpdateBannerViewModel>().EnterBlockedState(verdict.Minimum, verdict.Message));
        }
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
        // One session service instance stands behind all three interfaces, so they share its
        // state.
        services.AddSingleton<IPellaTiaAuthService>(sp => sp.GetRequiredService<PellaTiaSessionService>());
        services.AddSingleton<IPellaTiaClaimService>(sp => sp.GetRequiredService<PellaTiaSessionService>());
        services.AddSingleton<IOfflineProfileService>(sp => sp.GetRequiredService<PellaTiaSessionService>());
        services.AddSingleton<IServerStatusService, ServerStatusService>();
        services.AddSingleton<IPlayerSkinResolver, PlayerSkinResolver>();

        // Instances and the game launch
        services.AddSingleton<IInstanceStore>(_ => new InstanceStore());
        services.AddSingleton<IVersionService>(_ => new VersionService(new HttpClient()));
        services.AddSingleton<ILoaderService>(_ => new LoaderService(new HttpClient()));
        services.AddSingleton<IJavaLocator, WindowsJavaLocator>();
        services.AddSingleton<IJavaProvisioner>(_ => new JavaProvisioner(new HttpClient()));
        services.AddSingleton<ISystemSpecsProvider, SystemSpecsProvider>();
        services.AddSingleton<ICraftClientCdnClient>(_ => new CraftClientCdnClient(new HttpClient()));
        // The factory runs on first resolution, so IModrinthClient and IMicrosoftAuthService,
        // registered further down, are available by then. The launcher also gets its own
        // HttpClient.
        services.AddSingleton<IGameLauncher>(sp => new GameLauncher(
            sp.GetRequiredService<IInstanceStore>(), sp.GetRequiredService<IAccountStore>(), sp.GetRequiredService<ITokenStore>(),
            sp.GetRequiredService<IJavaLocator>(), sp.GetRequiredService<IVersionService>(), sp.GetRequiredService<ILoaderService>(),
            sp.GetRequiredService<IModrinthClient>(), new HttpClient(), microsoftAuth: sp.GetRequiredService<IMicrosoftAuthService>()));

        // Library screens
        services.AddSingleton<InstallationsViewModel>();
        services.AddSingleton<HomeViewModel>();
        services.AddSingleton<ISmpQuickJoinService, SmpQuickJoinService>();
        // Transient dialogs and their view models are built fresh on every resolution, so each
        // dialog opens with new state.
        services.AddTransient<CreateInstanceViewModel>();
        services.AddTransient<CreateInstanceDialog>();

        // Mods
        services.AddSingleton<IModManager>(_ => new ModManager());
        services.AddSingleton<IModrinthClient>(_ => new ModrinthClient(new HttpClient()));
        services.AddSingleton<IMrpackExporter, MrpackExporter>();
        services.AddTransient<InstanceModsViewModel>();
        services.AddTransient<InstanceModsDialog>();

        // Sign-in
        services.AddSingleton<LoginViewModel>();
        services.AddSingleton<IDialogService, DialogService>();
        // ActivatorUtilities supplies the given HttpClient and fills the remaining constructor
        // parameters from the container.
        services.AddSingleton<IMicrosoftAuthService>(sp => ActivatorUtilities.CreateInstance<MicrosoftAuthService>(sp, new HttpClient()));
        services.AddSingleton<IBrokerAuthService, BrokerAuthService>();
        services.AddTransient<MicrosoftLoginViewModel>();
        services.AddTransient<OfflineLoginViewModel>();
        services.AddTransient<MicrosoftLoginDialog>();
        services.AddTransient<OfflineLoginDialog>();

        // Account profile
        services.AddSingleton<ISkinService, SkinService>();
        // Registered as the concrete type and forwarded for the interface, so both resolve to the
        // same instance and share its profile and ownership caches.
        services.AddSingleton(sp => new MinecraftServicesClient(new HttpClient(), sp.GetRequiredService<IMicrosoftAuthService>()));
        services.AddSingleton<IMinecraftServicesClient>(sp => sp.GetRequiredService<MinecraftServicesClient>());
        services.AddSingleton<ISkinLibraryStore>(_ => new SkinLibraryStore());
        services.AddSingleton<IMinecraftProfileService, MinecraftProfileService>();
        services.AddSingleton<MinecraftProfileViewModel>();
        services.AddSingleton<AccountProfileViewModel>();

        // Social
        services.AddSingleton<RealtimeSocketService>();
        services.AddSingleton(_ => new XboxSocialClient(new HttpClient()));
        services.AddSingleton<DmInboxService>();
        services.AddSingleton<PartyService>();
        services.AddSingleton<DiscordPresenceService>();
        services.AddSingleton<PresenceHeartbeatService>();
        // The heartbeat singleton also serves IOwnPresence, so there is only one presence state.
        services.AddSingleton<IOwnPresence>(sp => sp.GetRequiredService<PresenceHeartbeatService>());
        services.AddSingleton<PartyViewModel>();
        services.AddSingleton<ConversationViewModel>();
        services.AddSingleton<PlayerProfileViewModel>();
        services.AddSingleton<FriendsViewModel>();

        // Server hub
        services.AddSingleton<IPlayerStatsService, PlayerStatsService>();
        services.AddSingleton<ServerNewsViewModel>();
        services.AddSingleton<ServerLeaderboardViewModel>();
        services.AddSingleton<ServerQuestsViewModel>();
        services.AddSingleton<ShopViewModel>();
        services.AddSingleton<PellaTiaViewModel>();
        services.AddSingleton<RankingsPageViewModel>();
        services.AddSingleton<ShopPageViewModel>();
        services.AddSingleton<StatsPageViewModel>();
        services.AddSingleton<QuestsPageViewModel>();
        services.AddTransient<BuyPearlsViewModel>();
        services.AddTransient<BuyPearlsDialog>();

        // AI quick setup
        services.AddSingleton<Launcher.Core.Ai.IAiChatService>(sp =>
            ActivatorUtilities.CreateInstance<Launcher.Core.Ai.AiChatService>(sp, new HttpClient()));
        services.AddSingleton<IModpackReviewPrompt, ModpackReviewPrompt>();
        services.AddSingleton<GamePreferencesFormViewModel>();
        services.AddSingleton<QuickSetupViewModel>();

        // Worlds
        services.AddSingleton<IWorldsClient>(_ => new WorldsClient(new HttpClient()));
        services.AddSingleton<IWorldsJavaIdentityProofService>(sp =>
            ActivatorUtilities.CreateInstance<WorldsJavaIdentityProofService>(sp, new HttpClient()));
        services.AddSingleton<WorldsAccountSession>();
        services.AddSingleton<WorldsLaunchCoordinator>();
        services.AddSingleton<WorldsViewModel>();
        services.AddSingleton<WorldsGameLaunchService>();
        services.AddSingleton<IWorldsLaunchPreparation>(sp => sp.GetRequiredService<WorldsGameLaunchService>());
        services.AddSingleton<IWorldsGameStarter>(sp => sp.GetRequiredService<WorldsGameLaunchService>());

        // Shell, settings, updates, crash report, onboarding
        services.AddSingleton<IUpdateService>(_ => new UpdateService(UpdateService.DefaultFeedUrl));
        // Uses the same update service singleton and the same feed as the update check.
        services.AddSingleton<IMinimumVersionGate>(sp =>
            new MinimumVersionGate(sp.GetRequiredService<IUpdateService>(), null, UpdateService.DefaultFeedUrl));
        services.AddSingleton<UpdateBannerViewModel>();
        services.AddSingleton<ICrashConsentPrompt, CrashConsentPrompt>();
        services.AddSingleton<CrashReportService>();
        services.AddSingleton<IFunnelTelemetry, FunnelTelemetryService>();
        services.AddSingleton<AmbientSceneService>();
        services.AddTransient<TextPromptViewModel>();
        services.AddTransient<TextPromptDialog>();
        services.AddSingleton(_ => new TauriImporter());
        services.AddSingleton<MigrationService>();
        services.AddSingleton<SettingsViewModel>();
        services.AddTransient<OnboardingViewModel>();
        services.AddTransient<OnboardingWindow>();
        services.AddSingleton<ShellViewModel>();
        // Transient, but OnStartup resolves it once and keeps that instance as MainWindow.
        services.AddTransient<ShellWindow>();

        return services;
    }
}
