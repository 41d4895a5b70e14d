using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.Core.Accounts;
using Launcher.Core.Ai;
using Launcher.Core.Config;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Mods;
using Launcher.Core.Minecraft;
using Launcher.Core.Security;

namespace Launcher.App.ViewModels;

public sealed partial class QuickSetupViewModel : ObservableObject
{
    private readonly IAiChatService _chat;
    private readonly IAnthropicKeyStore _keys;
    private readonly ILocalizationService _loc;
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly IInstanceStore _instances;
    private readonly ILoaderService _loaders;
    private readonly ICraftClientCdnClient _cdn;
    private readonly IGameLauncher _launcher;
    private readonly INavigationService _navigation;
    private readonly LauncherSettings _settings;
    private readonly ISystemSpecsProvider _specs;
    private readonly IModpackReviewPrompt _reviewPrompt;
    private AssistantMessageViewModel? _streaming;
    private CancellationTokenSource? _cts;

    // The instance currently being modified, if any (null = build a new modpack), and a flag
    // that mutes the selection-changed side effects while we repopulate the list.
    private string? _activeModifyId;
    private bool _suppressSelectionSideEffects;

    // Bumped on every send so a superseded run's cleanup can't clobber a newer run.
    private int _sendGeneration;

    // Guards the pref-driven auto-build: set only after construction completes, so a culture
    // change that replaces the starter-prompt list can't trigger a build at app startup.
    private readonly bool _initialized;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isConfigured;

    [ObservableProperty]
    private InstanceOption? _selectedInstance;

    [ObservableProperty]
    private bool _prefsCollapsed;

    [ObservableProperty]
    private string _keyInput = "";

    public QuickSetupViewModel(IAiChatService chat, IAnthropicKeyStore keys, ILocalizationService loc,
                               IAccountStore accounts, ITokenStore tokens,
                               IInstanceStore instances, ILoaderService loaders, ICraftClientCdnClient cdn,
                               IGameLauncher launcher, INavigationService navigation,
                               LauncherSettings settings, ISystemSpecsProvider specs,
                               GamePreferencesFormViewModel prefsForm, IModpackReviewPrompt reviewPrompt)
    {
        _chat = chat;
        _keys = keys;
        _loc = loc;
        _accounts = accounts;
        _tokens = tokens;
        _instances = instances;
        _loaders = loaders;
        _cdn = cdn;
        _launcher = launcher;
        _navigation = navigation;
        _settings = settings;
        _specs = specs;
        _reviewPrompt = reviewPrompt;

        Prefs = prefsForm;

        _chat.TextDelta += OnTextDelta;
        _chat.ReviewRequested += OnReviewRequested;
        _chat.ApprovalRequested += OnApprovalRequested;
        // A PellaTia login can land after this view is already mounted; update live + kick off the
        // pref-driven first build once a session shows up (no-op unless FirstBuildPending is set).
        _accounts.Changed += (_, _) => RunOnUi(() =>
        {
            RefreshConfigured();
            TryAutoStartFirstBuild();
        });
        _instances.Changed += (_, _) => RunOnUi(() => _ = LoadInstancesAsync());

        // HasConversation is computed, so it is re-raised on every change to the transcript.
        Messages.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasConversation));
        // The instance list is rebuilt because the "create new" label is localized. The Build
        // button's text depends on the culture too.
        _loc.CultureChanged += (_, _) =>
        {
            _ = LoadInstancesAsync();
            OnPropertyChanged(nameof(BuildButtonText));
        };

        // The backing field is written directly, so loading the saved state doesn't run
        // OnPrefsCollapsedChanged and save it straight back.
        _prefsCollapsed = settings.QuickSetupPrefsCollapsed;
        RefreshConfigured();
        _ = LoadInstancesAsync();
        _initialized = true;
        // A session that existed before this view model was built starts the primed build here.
        TryAutoStartFirstBuild();
    }

    public ObservableCollection<ChatMessageViewModel> Messages { get; } = new();
    public ObservableCollection<string> Suggestions { get; } = new();
    public ObservableCollection<InstanceOption> ModifiableInstances { get; } = new();

    /// <summary>Editable game setup (name + Minecraft version), shared with the Create screen.</summary>
    public GamePreferencesFormViewModel Prefs { get; }

    /// <summary>One-shot "my first build" tour: if the tour left a first-build prime, start the
    /// build automatically once a PellaTia account exists. Launch is still the user's call.</summary>
    public void TryAutoStartFirstBuild()
    {
        if (!_initialized || !_settings.FirstBuildPending)
        {
            return;
        }
        // Never starts over an existing conversation or a running turn, and waits until a key or
        // session exists.
        if (!IsConfigured || IsBusy || HasConversation)
        {
            return;
        }
        // The prime is cleared and saved before the build starts, so the auto-build fires at most
        // once even if the build fails.
        _settings.FirstBuildPending = false;
        _settings.Save();
        _ = BuildModpackAsync();
    }

    public bool HasConversation => Messages.Count > 0;

    /// <summary>True when the selected instance is a real existing instance (modify, not create).</summary>
    private bool IsModifying => !string.IsNullOrEmpty(SelectedInstance?.Id);

    /// <summary>The Minecraft-version picker only applies when building a brand-new modpack.</summary>
    public bool CanPickVersion => !IsModifying;

    /// <summary>True when the selected instance is a real existing instance (modify, not create).</summary>
    public bool IsModifyTargetSelected => IsModifying;

    public bool PrefsExpanded => !PrefsCollapsed;

    private IReadOnlyList<string> StarterPrompts =>
        new[] { _loc["QuickSetup.Starter.Specs"], _loc["QuickSetup.Starter.Performance"],
                _loc["QuickSetup.Starter.Shaders"], _loc["QuickSetup.Starter.Updates"] };

    private IReadOnlyList<string> ModifyPrompts => new[]
    {
        _loc["QuickSetup.Modify.AddShaders"],
        _loc["QuickSetup.Modify.AddMods"],
        _loc["QuickSetup.Quick.OptimizeJvm"],
        _loc["QuickSetup.Quick.Minimap"],
        _loc["QuickSetup.Quick.VoiceChat"],
        _loc["QuickSetup.Quick.Recipes"],
        _loc["QuickSetup.Quick.Jade"],
        _loc["QuickSetup.Quick.AppleSkin"]
    };

    private IReadOnlyList<string> CurrentStarters => IsModifying ? ModifyPrompts : StarterPrompts;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private Task SendPromptAsync(string? prompt)
    {
        // A null or whitespace-only prompt sends nothing.
        var text = (prompt ?? "").Trim();
        if (text.Length == 0)
        {
            return Task.CompletedTask;
        }
        // The transcript shows only the trimmed text. The model receives it with the instance
        // context added.
        return SendCoreAsync(text, BuildSendText(text));
    }

    [RelayCommand(CanExecute = nameof(CanSend))]
    private Task BuildModpackAsync()
    {
        var kickoff = _loc[IsModifying ? "QuickSetup.Build.KickoffImprove" : "QuickSetup.Build.KickoffNew"];
        return SendPromptAsync(kickoff);
    }

    public string BuildButtonText => _loc[IsModifying ? "QuickSetup.Build.ButtonImprove" : "QuickSetup.Build.Button"];

    /// <summary>Appends the displayed question, streams the model's reply, then produces suggestions
    /// (concrete ones parsed from the reply · generic starters · ready-to-build after a ready state).
    /// Shared by the prompt box, the Build-Mods buttons, and the post-install chips.</summary>
    private async Task SendCoreAsync(string visibleText, string modelText)
    {
        // This path is also reached from StartMatchSetup and StartCrashDiagnosis, which bypass the
        // commands' CanSend check. So the busy guard has to live here as well.
        if (IsBusy)
        {
            return;
        }
        // Each send takes a new generation number. ClearChat and StartCrashDiagnosis force IsBusy
        // off while an older send may still be unwinding. The checks below let only the latest run
        // show errors, clear IsBusy and rebuild the chips.
        var generation = ++_sendGeneration;
        Messages.Add(new UserMessageViewModel(visibleText));
        Suggestions.Clear();
        _streaming = null;
        IsBusy = true;

        // The local copy lets the catch filter test this run's own token. Only a cancellation that
        // was actually requested is swallowed silently. Any other OperationCanceledException falls
        // through to the generic error.
        var cts = _cts = new CancellationTokenSource();
        try
        {
            await _chat.SendAsync(modelText, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Cancelled by the user or by clearing the chat — nothing more to show.
        }
        catch (AiTransportException ex)
        {
            if (generation == _sendGeneration)
            {
                AppendError(MapError(ex.Reason));
            }
        }
        catch
        {
            if (generation == _sendGeneration)
            {
                AppendError("QuickSetup.Error.Generic");
            }
        }
        finally
        {
            // A newer send owns the chat now — don't let this superseded run clobber it.
            if (generation == _sendGeneration)
            {
                IsBusy = false;
                ProcessSuggestions();
                _streaming = null;
            }
        }
    }

    public void StartMatchSetup(string friendName)
    {
        ClearChat();
        // The chat is already cleared. An invalid name only shows a notice and sends nothing.
        if (!QuickSetupPrompts.TryBuildMatchSetupContext(friendName, out var context))
        {
            AddInfo(_loc["QuickSetup.MatchSetup.InvalidName"]);
            return;
        }

        var visible = string.Format(_loc["QuickSetup.MatchSetup.User"], friendName);
        // A match setup always carries the saved preferences, like a new build.
        _ = SendCoreAsync(visible, context + PreferencesContext());
    }

    /// <summary>Opens the assistant primed to diagnose an instance that just crashed. Resets the
    /// chat, selects the instance in the picker, then sends a context snippet with the log tail.
    /// The user can continue the conversation manually afterwards.</summary>
    public void StartCrashDiagnosis(string instanceId, int exitCode)
    {
        // Cancel any in-flight send and force-clear IsBusy directly, so the diagnosis starts
        // right away instead of waiting for the prior turn to wind down.
        _cts?.Cancel();
        // IsBusy must be false before SendCoreAsync below, which returns without sending while
        // busy.
        IsBusy = false;
        _streaming = null;
        Messages.Clear();
        _chat.Reset();

        // Pick the crashed instance in the modify-target dropdown without firing the usual
        // selection-changed side effects. Look up the option by id; if it isn't loaded yet
        // we still build the context from the id.
        var option = ModifiableInstances.FirstOrDefault(o => o.Id == instanceId);
        if (option != null)
        {
            _suppressSelectionSideEffects = true;
            SelectedInstance = option;
            _activeModifyId = instanceId;
            _suppressSelectionSideEffects = false;
        }

        if (!IsConfigured)
        {
            // Not configured: the snippet is never sent — just clear the chips so the user
            // sees the setup card instead of stale starters.
            SetSuggestions(Array.Empty<string>());
            return;
        }

        // If the instance isn't loaded in the picker yet, its id stands in for the name.
        var name = option?.Name ?? instanceId;
        var visible = string.Format(_loc["QuickSetup.Crash.Kickoff"], name);
        var context = QuickSetupPrompts.BuildCrashDiagnosisContext(name, instanceId, exitCode);
        _ = SendCoreAsync(visible, context);
    }

    private bool CanSend() => !IsBusy;

    [RelayCommand]
    private void Cancel()
    {
        _cts?.Cancel();
        _reviewPrompt.CloseOpen();
    }

    [RelayCommand]
    private void GoToAccounts() => _navigation.NavigateTo<LoginViewModel>();

    [RelayCommand]
    private void ClearChat()
    {
        _cts?.Cancel();               // stop any in-flight turn, even before its first token
        _reviewPrompt.CloseOpen();
        IsBusy = false;
        _streaming = null;
        Messages.Clear();
        _chat.Reset();
        _activeModifyId = null;
        // Resets the picker to the "create new" option, or to null while the list is still empty.
        SelectedInstance = ModifiableInstances.FirstOrDefault();
        Suggestions.Clear();
    }

    [RelayCommand]
    private void SaveKey()
    {
        var key = KeyInput.Trim();
        if (key.Length == 0)
        {
            return;
        }
        _keys.SetKey(key);
        KeyInput = "";
        RefreshConfigured();
    }

    [RelayCommand]
    private void ClearKey()
    {
        _keys.ClearKey();
        RefreshConfigured();
    }

    /// <summary>
    /// Any one of three sources enables the assistant: a PellaTia session, a stored key, or the
    /// ANTHROPIC_API_KEY environment variable. The variable is re-read on every refresh.
    /// </summary>
    private void RefreshConfigured() =>
        IsConfigured = HasPellaTiaSession()
                       || _keys.HasKey
                       || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"));

    private bool HasPellaTiaSession()
    {
        // A session needs both a linked account id on the default account and a stored token for
        // it.
        var id = _accounts.GetDefault()?.PellaTiaAccountId;
        return !string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(_tokens.GetPellaTiaToken(id!));
    }

    private AssistantMessageViewModel AddAssistant()
    {
        var message = new AssistantMessageViewModel();
        Messages.Add(message);
        _streaming = message;
        return message;
    }

    /// <summary>
    /// The first delta of a turn creates the assistant bubble. Later deltas append to it until
    /// _streaming is reset.
    /// </summary>
    private void OnTextDelta(object? sender, string delta) =>
        (_streaming ?? AddAssistant()).Append(delta);

    /// <summary>
    /// An error is appended under any partially streamed text, on its own line. If nothing streamed
    /// yet, it gets a fresh bubble.
    /// </summary>
    private void AppendError(string key) =>
        (_streaming ?? AddAssistant()).Append("\n" + _loc[key]);

    private static string MapError(AiErrorReason reason) => reason switch
    {
        AiErrorReason.RateLimited => "QuickSetup.Error.RateLimited",
        AiErrorReason.NotSignedIn => "QuickSetup.Error.NotSignedIn",
        AiErrorReason.Unavailable => "QuickSetup.Error.Unavailable",
        AiErrorReason.TimedOut => "QuickSetup.Error.TimedOut",
        AiErrorReason.Offline => "QuickSetup.Error.Offline",
        AiErrorReason.BadResponse => "QuickSetup.Error.BadResponse",
        _ => "QuickSetup.Error.Generic"
    };

    private void ProcessSuggestions()
    {
        if (_streaming is { } msg)
        {
            // The suggestion markup is stripped from the displayed reply once streaming ends.
            var (cleaned, extracted) = SuggestionParser.Extract(msg.Text);
            msg.Text = cleaned;
            // The model's own concrete suggestions (if any) win over the generic starters.
            SetSuggestions(extracted.Count > 0 ? extracted : CurrentStarters);
        }
        else
        {
            SetSuggestions(CurrentStarters);
        }
    }

    private void SetSuggestions(IEnumerable<string> items)
    {
        Suggestions.Clear();
        foreach (var item in items)
        {
            Suggestions.Add(item);
        }
    }

    /// <summary>The text sent to the model: the user's message plus the selected instance's context.</summary>
    private string BuildSendText(string userText) =>
        QuickSetupPrompts.BuildModifyContext(userText, SelectedInstance?.Id, SelectedInstance?.Name,
                           SelectedInstance?.Descriptor, Prefs.ChosenVersion)
        // New modpacks carry the saved game preferences; an existing instance keeps its own
        // settings — preferences only apply to installs created here.
        + (IsModifying ? "" : PreferencesContext());

    /// <summary>The saved preferences (minimap, brightness, language, music, required mods) as a
    /// fixed-schema line for the model. Required mods and applicable category conflicts resolve
    /// here, so the model receives names, not project ids.</summary>
    private string PreferencesContext()
    {
        // With no game language set, the language is derived from the launcher's own culture.
        var p = _settings.GamePreferences;
        return QuickSetupPrompts.BuildPreferencesContext(
            p.Minimap, p.Fullbright,
            p.GameLanguage ?? MinecraftLocales.FromLauncherCulture(_settings.Language),
            p.Music,
            RequiredModCatalog.Resolve(p.RequiredMods),
            RequiredModCatalog.FindConflicts(p));
    }

    /// <summary>Picks up instance changes (install landed, removed, …) and keeps the selection.</summary>
    private async Task LoadInstancesAsync()
    {
        // If listing fails, the current picker contents stay as they are.
        IReadOnlyList<Instance> list;
        try
        {
            list = await _instances.ListAsync();
        }
        catch
        {
            return;
        }

        // Capture the selection before the list is cleared. Clearing can reset the bound
        // selection, and with the flag set that reset leaves _activeModifyId untouched, so the
        // kept id survives.
        var keepId = _activeModifyId;

        _suppressSelectionSideEffects = true;
        ModifiableInstances.Clear();
        // The "create new" option has a null Id, which makes IsModifying false. ClearChat relies
        // on it being first.
        ModifiableInstances.Add(new InstanceOption(null, "", "", _loc["QuickSetup.Modify.CreateNew"]));
        foreach (var instance in list)
        {
            var descriptor = Describe(instance.Loader, instance.Version);
            ModifiableInstances.Add(new InstanceOption(instance.Id, instance.Name, descriptor,
                $"{instance.Name} — {descriptor}"));
        }
        // If the kept instance no longer exists, fall back to the first entry, which is always the
        // "create new" option.
        var selected = ModifiableInstances.FirstOrDefault(o => o.Id == keepId) ?? ModifiableInstances[0];
        _suppressSelectionSideEffects = false;

        // Assigned after the flag is lifted, so _activeModifyId follows the final selection.
        // Re-selecting the same id is a no-op.
        SelectedInstance = selected;
    }

    private static string Describe(string? loader, string version) =>
        string.IsNullOrEmpty(loader) ? version : char.ToUpperInvariant(loader[0]) + loader[1..] + " " + version;

    private static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application, or already on the UI thread, the action runs inline. Otherwise
        // Invoke blocks the caller until the UI thread has run it.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Invoke(action);
        }
    }

    /// <summary>Resolves the tool call's wait once the player acts — and, on approve, installs the
    /// modpack and shows a launch step: confirmed and built from one place.</summary>
    private void OnReviewRequested(object? sender, ModpackReviewRequest request) =>
        _ = HandleReviewAsync(request);

    private async Task HandleReviewAsync(ModpackReviewRequest request)
    {
        try
        {
            // Text streamed after the review card starts a new assistant bubble below it, instead
            // of extending the one above.
            _streaming = null;
            var proposal = request.Proposal;
            // New modpacks always carry the saved game preferences — the model proposes mods by
            // semantic need, so launch facts like audio (each missing sound library → ~2s lag
            // spikes) must be enforced here. Existing instances keep their own setup.
            if (IsNewBuild(proposal))
            {
                proposal = GameConfigPlanner.EnsurePreferredMods(proposal, _settings.GamePreferences,
                    _loc["QuickSetup.Prefs.FromPreferences"]);
            }

            var outcome = await _reviewPrompt.ReviewAsync(proposal);
            if (!outcome.Approved)
            {
                request.Complete(ModpackReviewOutcome.Declined);
                return;
            }

            // Install exactly what the player reviewed and approved.
            var final = proposal with { Mods = outcome.Mods };

            // The review may finish off the UI thread; the transcript is only touched there.
            RunOnUi(() => Messages.Add(new ApprovalCardViewModel(final, _loc, null)));

            // Build failures are caught inside BuildInstanceAsync and reported as false. The model
            // therefore learns whether the install landed, not just whether it was approved.
            var built = await BuildInstanceAsync(final);
            request.Complete(outcome with { BuildSucceeded = built });
        }
        catch
        {
            // Any failure still completes the request as declined, so the tool call's wait never
            // hangs.
            request.Complete(ModpackReviewOutcome.Declined);
        }
    }

    /// <summary>True when the proposal targets a brand-new modpack — no instance selected and
    /// the model didn't name an existing one.</summary>
    private bool IsNewBuild(ModpackProposal proposal)
    {
        // The picker's instance id wins over the model's target. Only when "create new" is
        // selected (null Id) does an "existing_instance" target from the model count. The same
        // rule is repeated in BuildInstanceAsync. If the two disagree, preferred mods could be
        // added to an existing instance, or withheld from a new one.
        var modifyId = SelectedInstance?.Id
                       ?? (string.Equals(proposal.Target.Mode, "existing_instance", StringComparison.OrdinalIgnoreCase)
                           ? proposal.Target.InstanceId
                           : null);
        return string.IsNullOrEmpty(modifyId);
    }

    private void OnApprovalRequested(object? sender, AiApprovalRequest request)
    {
        _streaming = null;
        Messages.Add(new ApprovalCardViewModel(request, _loc));
    }

    /// <summary>Build what the player just confirmed: a fresh instance for new modpacks, pending
    /// mods (the next launch installs them) for an existing instance.</summary>
    private async Task<bool> BuildInstanceAsync(ModpackProposal proposal)
    {
        try
        {
            var target = proposal.Target;
            // A mod with a blank source is treated as a Modrinth project.
            var mods = proposal.Mods.Select(m => new PendingMod
            {
                Source = string.IsNullOrWhiteSpace(m.Source) ? "modrinth" : m.Source,
                ProjectId = m.ProjectId,
                VersionId = m.VersionId,
                Name = m.Title,
                IconUrl = m.IconUrl,
                Kind = m.Kind
            }).ToList();

            var modifyId = SelectedInstance?.Id
                           ?? (string.Equals(target.Mode, "existing_instance", StringComparison.OrdinalIgnoreCase)
                               ? target.InstanceId
                               : null);

            if (!string.IsNullOrEmpty(modifyId))
            {
                var existing = await _instances.GetAsync(modifyId!);
                if (existing is null)
                {
                    AddInfo(_loc["QuickSetup.Error.Generic"]);
                    return false;
                }

                // Mods queue for the next launch; controlled game settings are written on the
                // same launch, just before the game process starts.
                var merged = existing.PendingInstall ?? new PendingInstall { Source = "scratch", CreatedAt = NowRfc3339() };
                foreach (var mod in mods)
                {
                    // Deduplicated by ProjectId: the first queued entry for a project is kept. A
                    // later proposal with a different VersionId for the same project does not
                    // replace it.
                    if (!merged.Mods.Any(x => x.ProjectId == mod.ProjectId))
                    {
                        merged.Mods.Add(mod);
                    }
                }
                var gamePlan = GameConfigPlanner.ComposeForExistingInstance(proposal);
                if (gamePlan is not null)
                {
                    merged.GameConfig = MergePlans(merged.GameConfig, gamePlan);
                }
                // With no mods and no config left to apply, the pending install is cleared rather
                // than stored empty.
                var anything = merged.Mods.Count > 0 || merged.GameConfig is not null;
                await _instances.SetPendingInstallAsync(modifyId!, anything ? merged : null);
                AddInfo(string.Format(_loc["QuickSetup.Built.Existing"], existing.Name));
                SetSuggestions(CurrentStarters);
                return true;
            }

            // New modpack: the Create screen's flow — PellaTia targets get the pinned server
            // pack; everything else starts from the picked Minecraft version.
            var version = Prefs.ChosenVersion ?? target.GameVersion;
            // "vanilla" in any casing means no loader. This also skips the loader-version lookup
            // below.
            var loader = string.Equals(target.Loader, "vanilla", StringComparison.OrdinalIgnoreCase) ? null : target.Loader;
            var loaderVersion = target.LoaderVersion;
            string? packUrl = null;
            string? packVersion = null;
            string? packSha1 = null;
            var source = "scratch";

            if (target.CraftClient)
            {
                CraftClientManifest? manifest = null;
                try
                {
                    manifest = await _cdn.GetManifestAsync();
                }
                catch
                {
                    // Offline / CDN hiccup → fall back to a vanilla target, as the Create screen does.
                }
                // Each manifest field falls back to the value already chosen. The pack URL,
                // version and SHA-1 stay null and the source stays "scratch" when no manifest was
                // fetched.
                if (manifest is not null)
                {
                    version = manifest.MinecraftVersion ?? version;
                    loader = manifest.Loader ?? loader;
                    loaderVersion = manifest.LoaderVersion ?? loaderVersion;
                    packUrl = manifest.DownloadUrl;
                    packVersion = manifest.Version;
                    packSha1 = manifest.Sha1;
                    source = "pellatia-cdn";
                }
            }

            // Pin the recommended loader build (the Create screen's ResolveLoaderVersionAsync).
            if (loader is not null && string.IsNullOrEmpty(loaderVersion))
            {
                loaderVersion = await ResolveLoaderVersionAsync(loader, version);
            }

            // Name priority: the target's name, then "Craft Client" for server-pack builds, then
            // the proposal title, then "New Modpack".
            var name = string.IsNullOrWhiteSpace(target.Name)
                ? (target.CraftClient ? "Craft Client"
                    : string.IsNullOrWhiteSpace(proposal.Title) ? "New Modpack" : proposal.Title)
                : target.Name;

            SystemSpecs? specs = null;
            // Specs are optional: on failure the config plan is composed with null specs.
            try { specs = await _specs.GetAsync(); } catch { }
            var configPlan = GameConfigPlanner.ComposeForNewInstance(_settings.GamePreferences, _settings.Language, specs,
                proposal);

            var instance = await _instances.CreateAsync(new CreateInstanceRequest
            {
                Name = name,
                Version = version,
                Loader = loader,
                LoaderVersion = loaderVersion,
                MemoryMax = target.MemoryMaxMb,
                JoinServer = target.CraftClient ? "play.modserver.example" : null,
                PendingInstall = new PendingInstall
                {
                    Source = source,
                    CreatedAt = NowRfc3339(),
                    PackUrl = packUrl,
                    PackVersion = packVersion,
                    PackSha1 = packSha1,
                    Mods = mods,
                    GameConfig = configPlan
                }
            });

            AddInfo(string.Format(_loc["QuickSetup.Built.New"], instance.Name));

            // Offer a launch step for the new instance, joining the server for server-pack builds.
            var joinAddress = target.CraftClient ? "play.modserver.example" : null;
            Messages.Add(new LaunchCardViewModel(instance.Name, () => LaunchInstanceAsync(instance.Id, joinAddress)));

            // The launch card replaces the chips for a new build. An existing instance gets the
            // starters again instead.
            SetSuggestions(Array.Empty<string>());
            return true;
        }
        catch
        {
            AddInfo(_loc["QuickSetup.Error.Generic"]);
            return false;
        }
    }

    /// <summary>The reviewed pack stays put; launch failures land in the transcript.</summary>
    private async Task LaunchInstanceAsync(string instanceId, string? serverAddress = null)
    {
        try
        {
            await _launcher.LaunchAsync(instanceId, serverAddress: serverAddress);
        }
        catch (OperationCanceledException)
        {
            AddInfo(_loc["Play.Status.Cancelled"]);
        }
        catch (LaunchException ex)
        {
            AddInfo(ex.Localize(_loc));
        }
        catch
        {
            AddInfo(_loc["QuickSetup.Error.Generic"]);
        }
    }

    private void AddInfo(string text) => Messages.Add(new AssistantMessageViewModel { Text = text });

    /// <summary>The recommended loader build for the chosen game version (the Create flow's pin).</summary>
    private async Task<string?> ResolveLoaderVersionAsync(string loaderName, string gameVersion)
    {
        // Only these three loader names are looked up. Any other name yields null and leaves the
        // loader version unset.
        var kind = loaderName.ToLowerInvariant() switch
        {
            "fabric" => LoaderKind.Fabric,
            "quilt" => LoaderKind.Quilt,
            "forge" => LoaderKind.Forge,
            _ => (LoaderKind?)null
        };
        if (kind is null)
        {
            return null;
        }

        try
        {
            var loaders = await _loaders.GetLoadersAsync(gameVersion, kind.Value);
            // The first stable build is preferred, else the first listed. The result is null for
            // an empty list or a failed lookup.
            return loaders.FirstOrDefault(l => l.Stable)?.Version ?? loaders.FirstOrDefault()?.Version;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Round-trip ("O") format of the UTC time, ending in +00:00.
    /// </summary>
    private static string NowRfc3339() => DateTimeOffset.UtcNow.ToString("O");

    /// <summary>Merges plans for the same instance: per-mod requests (Jade → JadeVanilla) compose
    /// into one plan, with fresh settings winning per field and curated recommendations staying.</summary>
    private static GameConfigPlan? MergePlans(GameConfigPlan? current, GameConfigPlan addition)
    {
        // The existing plan is changed in place. A non-null field in the addition overrides; a
        // null one keeps the current value. For example, current Gamma 1.0 with a null addition
        // Gamma stays 1.0, while an addition RenderDistance of 12 replaces the current one. The
        // flags are OR-ed, so once set they stay set.
        if (current is null)
        {
            return addition;
        }
        current.Language = addition.Language ?? current.Language;
        current.GuiScale = addition.GuiScale ?? current.GuiScale;
        current.Gamma = addition.Gamma ?? current.Gamma;
        current.RenderDistance = addition.RenderDistance ?? current.RenderDistance;
        current.SimulationDistance = addition.SimulationDistance ?? current.SimulationDistance;
        current.MaxFps = addition.MaxFps ?? current.MaxFps;
        current.VSync = addition.VSync ?? current.VSync;
        current.Graphics = addition.Graphics ?? current.Graphics;
        current.Particles = addition.Particles ?? current.Particles;
        current.EntityDistanceScaling = addition.EntityDistanceScaling ?? current.EntityDistanceScaling;
        current.MusicVolume = addition.MusicVolume ?? current.MusicVolume;
        current.SkipFirstRunScreens |= addition.SkipFirstRunScreens;
        current.EnableShaders |= addition.EnableShaders;
        return current;
    }

    /// <summary>
    /// Both commands' CanExecute reads IsBusy, so they must be re-queried whenever it flips.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        SendPromptCommand.NotifyCanExecuteChanged();
        BuildModpackCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The derived properties are raised even while side effects are suppressed, so the UI stays in
    /// step during repopulation.
    /// </summary>
    partial void OnSelectedInstanceChanged(InstanceOption? value)
    {
        OnPropertyChanged(nameof(IsModifyTargetSelected));
        OnPropertyChanged(nameof(CanPickVersion));
        OnPropertyChanged(nameof(BuildButtonText));
        if (_suppressSelectionSideEffects)
        {
            return;
        }
        var id = value?.Id;
        if (id == _activeModifyId)
        {
            return;
        }
        _activeModifyId = id;
    }

    partial void OnPrefsCollapsedChanged(bool value)
    {
        OnPropertyChanged(nameof(PrefsExpanded));
        // The collapse state is persisted on every toggle.
        _settings.QuickSetupPrefsCollapsed = value;
        _settings.Save();
    }
}

/// <summary>An item in the "Modify" target dropdown — a real instance, or "create new".</summary>
public sealed record InstanceOption(string? Id, string Name, string Descriptor, string DisplayName)
{
    /// <summary>
    /// The dropdown shows this text for each option.
    /// </summary>
    public override string ToString() => DisplayName;
}
