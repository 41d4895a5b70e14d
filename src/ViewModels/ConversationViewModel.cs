using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;
using Launcher.Core.Security;

namespace Launcher.App.ViewModels;

/// <summary>
/// One direct-message conversation: the scroll, the composer and live
/// delivery over the DM socket, for the friend whose UUID the host passed
/// through <see cref="Load"/>.
///
/// Messages are oldest-first; <see cref="LoadOlderCommand"/> pages
/// backwards from the oldest loaded message. Read marking runs when
/// messages arrive while the thread is open.
/// </summary>
public sealed partial class ConversationViewModel : ObservableObject
{
    private readonly DmInboxService _inbox;
    private readonly IPellaTiaApiClient _api;
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly ILocalizationService _loc;
    private readonly INavigationService _navigation;

    private string? _friendUuid;
    private string? _otherAccountId;
    private long? _oldestSentAt;
    private int _loadGeneration;

    /// <summary>
    /// Whether this thread is the one on screen. The socket's push events
    /// arrive for every conversation — an inactive one must not append
    /// messages or mark them as read.
    /// </summary>
    private bool _isOnScreen;

    public ConversationViewModel(
        DmInboxService inbox,
        IPellaTiaApiClient api,
        IAccountStore accounts,
        ITokenStore tokens,
        ILocalizationService loc,
        INavigationService navigation)
    {
        _inbox = inbox;
        _api = api;
        _accounts = accounts;
        _tokens = tokens;
        _loc = loc;
        _navigation = navigation;

        // Every collection and UI touch hops back to the dispatcher.
        _inbox.MessageReceived += (_, msg) => RunOnUi(() => OnMessage(msg));
        _navigation.PropertyChanged += OnNavigationChanged;
    }

    public ObservableCollection<DmMessageItem> Messages { get; } = [];

    [ObservableProperty]
    public partial string Title { get; set; } = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    public partial string Input { get; set; } = "";

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    public partial bool IsSending { get; set; }

    [ObservableProperty]
    public partial bool HasMore { get; set; }

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    [ObservableProperty]
    public partial bool HasError { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    public partial bool NoPellaTiaAccount { get; set; }

    /// <summary>Empty state: the loaded thread has no messages.</summary>
    [ObservableProperty]
    public partial bool IsEmpty { get; set; }

    /// <summary>Composer placeholder, naming the recipient.</summary>
    public string ComposerPlaceholder => string.Format(_loc["Chat.Placeholder"], Title);

    /// <summary>Empty-state subtitle, naming the friend.</summary>
    public string EmptyText => string.Format(_loc["Chat.Empty"], Title);

    /// <summary>Opens the thread with the friend <paramref name="uuid"/>.</summary>
    public void Load(string uuid, string username)
    {
        _friendUuid = uuid;
        _otherAccountId = null;
        _oldestSentAt = null;
        // Set here so pushes for this thread are accepted right away. Later navigation changes
        // update it.
        _isOnScreen = true;
        Title = username;
        Messages.Clear();
        Input = "";
        ErrorText = null;
        HasError = false;
        NoPellaTiaAccount = false;
        HasMore = false;
        IsEmpty = false;
        OnPropertyChanged(nameof(ComposerPlaceholder));
        OnPropertyChanged(nameof(EmptyText));

        // Each Load bumps the generation, and every await below compares against it. Example:
        // opening friend A (generation 1) and then B (generation 2) before A's history returns
        // means A's page sees 1 != 2 and is dropped instead of landing in B's thread.
        int generation = ++_loadGeneration;
        LoadAsync(generation).SafeFireAndForget("LoadAsync");
    }

    /// <summary>The PellaTia JWT of the default account, if one is linked.</summary>
    private string? Jwt()
    {
        string? accountId = _accounts.GetDefault()?.PellaTiaAccountId;
        return string.IsNullOrEmpty(accountId) ? null : _tokens.GetPellaTiaToken(accountId);
    }

    private async Task LoadAsync(int generation)
    {
        IsLoading = true;
        try
        {
            DmParticipant? participant = await _inbox.ResolveParticipantAsync(_friendUuid!);
            if (generation != _loadGeneration) return;
            // A missing participant or account id leaves _otherAccountId null, which keeps sending
            // disabled.
            if (participant?.AccountId is null)
            {
                // No PellaTia account — the header says why.
                NoPellaTiaAccount = true;
                return;
            }

            _otherAccountId = participant.AccountId;
            // Registered only while on screen; navigating back registers it.
            if (_isOnScreen)
                _inbox.SetOpenConversation(_otherAccountId);
            // CanSend reads _otherAccountId, which raises no change notification, so the command
            // is refreshed by hand.
            SendCommand.NotifyCanExecuteChanged();

            string? jwt = Jwt();
            // Without a linked token the load ends silently. The finally block still clears
            // IsLoading.
            if (jwt is null) return;

            DmHistoryResponse? page = await _api.GetDmHistoryAsync(jwt, _otherAccountId);
            if (generation != _loadGeneration) return;

            IReadOnlyList<DmMessage> messages = page?.Messages ?? [];
            // The list is oldest-first, so the page is sorted before appending.
            foreach (DmMessage msg in messages.OrderBy(m => m.SentAt))
                AppendIfNew(msg);
            HasMore = page?.HasMore ?? false;
            if (messages.Count > 0)
                _oldestSentAt = messages.Min(m => m.SentAt);

            IsEmpty = Messages.Count == 0;
            // An off-screen thread is not read.
            if (_isOnScreen)
                await _inbox.MarkReadAsync(_otherAccountId);
        }
        catch
        {
            if (generation == _loadGeneration)
                SetError(_loc["Chat.Error.Load"]);
        }
        finally
        {
            // Only the current load clears the spinner, so a stale load finishing late cannot hide
            // the spinner of a newer one.
            if (generation == _loadGeneration)
                IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task LoadOlderAsync()
    {
        // Paging needs the cursor from the initial load. A thread that loaded no messages never
        // pages back.
        if (_otherAccountId is null || _oldestSentAt is null) return;
        string? jwt = Jwt();
        if (jwt is null) return;

        // The generation is captured before the request, so a page that returns after the thread
        // was reopened is discarded.
        int generation = _loadGeneration;
        try
        {
            DmHistoryResponse? page = await _api.GetDmHistoryAsync(jwt, _otherAccountId, _oldestSentAt);
            if (generation != _loadGeneration || page?.Messages is null) return;

            HashSet<string> known = Messages.Select(m => m.Id).ToHashSet();
            // Older messages go to the top in ascending order. Each insert advances the index, so
            // the page stays oldest-first ahead of what is already shown.
            int insertAt = 0;
            foreach (DmMessage msg in page.Messages.OrderBy(m => m.SentAt))
                if (msg.Id is null || !known.Contains(msg.Id))
                    Messages.Insert(insertAt++, ToItem(msg));
            HasMore = page.HasMore;
            if (page.Messages.Count > 0)
                _oldestSentAt = Math.Min(_oldestSentAt.Value, page.Messages.Min(m => m.SentAt));
        }
        catch
        {
            SetError(_loc["Chat.Error.Load"]);
        }
    }

    private bool CanSend() =>
        !IsSending && !NoPellaTiaAccount && _otherAccountId is not null
        && !string.IsNullOrWhiteSpace(Input);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // The trimmed text is what gets sent. A whitespace-only input is already blocked by
        // CanSend.
        string content = Input.Trim();
        if (content.Length == 0 || _otherAccountId is null) return;
        string? jwt = Jwt();
        if (jwt is null) return;

        IsSending = true;
        ErrorText = null;
        HasError = false;
        int generation = _loadGeneration;
        try
        {
            // No optimistic item: the sent message is appended once, and
            // the list de-duplicates by id if the socket echo races it.
            DmMessage sent = await _api.SendDmAsync(jwt, _otherAccountId, content);
            // A thread opened meanwhile keeps its own messages and input.
            if (generation != _loadGeneration) return;
            AppendIfNew(sent);
            // Input is cleared only on success, so the text survives a failed send for a retry.
            Input = "";
        }
        catch (PellaTiaApiException ex)
        {
            string text = ex.StatusCode switch
            {
                403 => _loc["Chat.Error.Blocked"],
                429 => _loc["Chat.Error.TooFast"],
                _ => _loc["Chat.Error.Send"],
            };
            SetError(text);
        }
        catch
        {
            SetError(_loc["Chat.Error.Send"]);
        }
        finally
        {
            IsSending = false;
        }
    }

    [RelayCommand]
    private void Back()
    {
        _navigation.NavigateTo<FriendsViewModel>();
    }

    private void OnMessage(DmMessage msg)
    {
        if (_otherAccountId is null || !_isOnScreen) return;
        string? own = _inbox.OwnAccountId;
        // A message we sent names the friend as recipient. One we received names the friend as
        // sender. Either way, "other" is the friend's account.
        string? other = string.Equals(msg.SenderAccountId, own, StringComparison.Ordinal)
            ? msg.RecipientAccountId
            : msg.SenderAccountId;
        if (!string.Equals(other, _otherAccountId, StringComparison.Ordinal)) return;

        AppendIfNew(msg);
        // The thread is open: an incoming message is read right away
        // (its own echo is never read).
        if (string.Equals(msg.SenderAccountId, _otherAccountId, StringComparison.Ordinal))
            _inbox.MarkReadAsync(_otherAccountId).SafeFireAndForget("MarkReadAsync");
    }

    /// <summary>Appends a message unless its id is already shown (echo vs history race).</summary>
    private void AppendIfNew(DmMessage msg)
    {
        // Messages without an id are never de-duplicated and are always appended.
        if (msg.Id is not null && Messages.Any(m => m.Id == msg.Id)) return;
        Messages.Add(ToItem(msg));
        IsEmpty = false;
    }

    private DmMessageItem ToItem(DmMessage m) => new(
        Id: m.Id,
        IsOwn: string.Equals(m.SenderAccountId, _inbox.OwnAccountId, StringComparison.Ordinal),
        Text: m.Content ?? "",
        Time: FormatTime(m.SentAt));

    /// <summary>Clock time for today's messages, date + time otherwise.</summary>
    private static string FormatTime(long unixMs)
    {
        DateTimeOffset t = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
        // Both sides are local time, so "today" follows the user's time zone.
        return t.Date == DateTime.Today ? t.ToString("HH:mm") : t.ToString("d MMM, HH:mm");
    }

    private void SetError(string text)
    {
        ErrorText = text;
        HasError = true;
    }

    /// <summary>
    /// Marks this thread as off-screen when navigation moves away, so
    /// pushes are no longer appended and never mark read.
    /// </summary>
    private void OnNavigationChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(INavigationService.CurrentViewModel)) return;

        // A different view model on screen, or none, counts as off-screen.
        _isOnScreen = ReferenceEquals(_navigation.CurrentViewModel, this);
        // Off-screen the open register releases — a later reopen re-registers.
        if (!_isOnScreen)
            _inbox.SetOpenConversation(null);
        else if (_otherAccountId is not null)
            _inbox.SetOpenConversation(_otherAccountId);
    }

    /// <summary>Dispatcher hop for socket events.</summary>
    private static void RunOnUi(Action action)
    {
        System.Windows.Threading.Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // Invoke blocks the socket thread until the UI has applied the change. Without an
        // application dispatcher, or when already on the UI thread, the action runs inline.
        if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Invoke(action);
        else action();
    }
}
