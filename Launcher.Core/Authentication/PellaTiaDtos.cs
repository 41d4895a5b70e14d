using System.Text.Json.Serialization;

namespace Launcher.Core.Authentication;

// The backend's answers and the socket's payloads, read through LauncherJson.Wire (camelCase).

/// <summary>A backend session: the token and the backend account it belongs to.</summary>
public sealed record PellaTiaAuthResponse(string Token, string AccountId, string Username, string? LinkedMcUuid);

/// <summary>Where a sign-in without a password stands: "verified" (with a session), "password",
/// "email", "microsoft", "claim" (activation); "pending", "confirmed", "expired" (claim code poll).</summary>
public sealed record PellaTiaAuthStatus(string Status, string? Token, string? AccountId, string? Username);

public sealed record ClaimCodeIssued(string ClaimId, string Code, int ExpiresInSec);

public sealed record AccountSecurity(bool EmailSet, bool EmailVerified, bool XboxLinked, string? Gamertag);

public sealed record XboxLink(string? Gamertag);

/// <summary>Status "pending", "done", "failed" or "failed_cosmos"; Error "conflict", "new_name_taken"...</summary>
public sealed record PremiumMigrationInfo(string Status, string? OldName, string? NewName, string? Error);

public sealed record CosmeticCatalogItem(
    string CosmeticId, string Name, string Type, string? Description, string? Rarity, string? TextureUrl);

public sealed record WardrobeResp(IReadOnlyList<string>? Equipped);

public sealed record LeaderboardEntry(int Rank, string Name, long Value);

public sealed record LeaderboardResp(IReadOnlyList<LeaderboardEntry>? Entries, LeaderboardEntry? You);

/// <summary>A post; <see cref="CreatedAt"/> in unix seconds.</summary>
public sealed record NewsItem(string Title, string Body, long CreatedAt);

/// <summary>The pinned event; <see cref="ExpiresAt"/> in unix seconds.</summary>
public sealed record NewsEvent(string Title, string Body, long? ExpiresAt);

public sealed record NewsResp(NewsEvent? Event, IReadOnlyList<NewsItem>? News);

/// <summary>One quest tier. Tiers of one quest share its <see cref="Group"/> and its counter.</summary>
public sealed record QuestDef(string Id, string Title, string Cadence, string? Group, int Goal, int RewardXp, int RewardEggs);

public sealed record QuestDefs(IReadOnlyList<QuestDef>? Quests);

/// <summary>Counters by quest group (or id), the claimed quest ids and the running season.</summary>
public sealed record QuestProgress(
    IReadOnlyDictionary<string, int>? Counters, IReadOnlyList<string>? Claimed, SeasonInfo? Season);

public sealed record SeasonInfo(
    string Name, int Completed, int Total, DateTimeOffset EndAt,
    IReadOnlyList<SeasonTierInfo>? Tiers, IReadOnlyList<string>? ClaimedTiers);

/// <summary>A season tier, reached at <see cref="Threshold"/> completed quests.</summary>
public sealed record SeasonTierInfo(int N, string Key, int Threshold, string? Reward);

/// <summary>A friend with the flags and presence the friends list shows.</summary>
public sealed record FriendEntry(
    string Uuid, string Username, string? CreatedAt, string? Xuid, bool IsPremium, bool IsCracked,
    string? Status, FriendGameInfo? GameInfo, long? LastOnlineAt);

public sealed record FriendsResp(IReadOnlyList<FriendEntry>? Friends);

/// <summary>Players found through the signed-in player's Xbox identity and the Xbox friend requests waiting
/// for them.</summary>
public sealed record XboxSuggestionsResp(IReadOnlyList<XboxSuggestion>? Suggestions, IReadOnlyList<XboxIncomingRequest>? Incoming);

/// <summary>A suggested player; <see cref="Relationship"/> "none", "pending_out", "pending_in" or "friends".</summary>
public sealed record XboxSuggestion(string Xuid, string Uuid, string Username, string? Gamertag, bool IsPremium, string Relationship);

public sealed record XboxIncomingRequest(string Xuid, [property: JsonPropertyName("display_name")] string? DisplayName);

/// <summary>What a player is playing; <see cref="Launcher"/> "craft-client", "legacy" or another id.</summary>
public sealed record FriendGameInfo(string? Server, string? ServerName, string? ServerAddress, string? Launcher);

public sealed record PlayerRef(string? Uuid, string? Username);

public sealed record MutualFriends(int Count, IReadOnlyList<PlayerRef>? Sample);

/// <summary>A launch session; times in unix ms. <see cref="Kind"/> "pellatia" can be replayed.</summary>
public sealed record PlayerSessionEntry(
    long StartedAt, long? EndedAt, long DurationSec, string? Server, string? ServerName, bool Open, string? Kind);

public sealed record PlayerServerTotal(string? Server, string? ServerName, long TotalSec, int Sessions, long? LastAt);

/// <summary>A player's profile; <see cref="RecentSessions"/> newest first, times in unix ms.</summary>
public sealed record PlayerProfileResponse(
    string? Username, bool IsPremium, string? Status, FriendGameInfo? GameInfo, long? LastOnlineAt,
    int FriendsCount, MutualFriends? Mutual, IReadOnlyList<PlayerSessionEntry>? RecentSessions,
    IReadOnlyList<PlayerServerTotal>? Servers);

/// <summary>A direct message; <see cref="SentAt"/> in unix ms.</summary>
public sealed record DmMessage(
    string? Id, string? SenderAccountId, string? SenderUsername, string? RecipientAccountId,
    string? RecipientUsername, string? Content, long SentAt);

public sealed record DmThread(
    string OtherAccountId, string? OtherUsername, long LastMessageAt, string? LastMessagePreview,
    string? LastSenderAccountId, int UnreadCount);

public sealed record DmThreadsResponse(IReadOnlyList<DmThread>? Threads);

public sealed record DmParticipant(string? AccountId);

public sealed record DmHistoryResponse(IReadOnlyList<DmMessage>? Messages, bool HasMore);

public sealed record ServerRosterPlayer(string? Username);

public sealed record ServerLiveStatus(
    string? Id, string? Name, string? Address, bool Online, int PlayerCount, int MaxPlayers, double? Tps,
    IReadOnlyList<ServerRosterPlayer>? Players);

public sealed record ServerStatusResponse(IReadOnlyList<ServerLiveStatus>? Servers);

public sealed record PartyMemberView(string? AccountId, string? Username);

public sealed record PartyView(string? Id, string? LeaderAccountId, IReadOnlyList<PartyMemberView>? Members);

public sealed record PartyInviteInfo(string? PartyId, string? FromUsername, IReadOnlyList<string?>? Members);

public sealed record PartyMineResponse(PartyView? Party, IReadOnlyList<PartyInviteInfo>? Invites);

/// <summary>A party member asks the others to join the server at <see cref="Address"/> (socket only).</summary>
public sealed record PartyJoinPush(string? Address, string? ServerName, string? FromUsername);

public sealed record LevelingProfile(int Level, long Xp, long XpForLevel, long TotalXp, long PlaytimeSec, int Advancements);

public sealed record PellaTiaBadges(int Bronze, int Silver, int Gold, int Diamond);

/// <summary>The player's own hub figures.</summary>
public sealed record ProfileExtras(
    int Level, long Xp, long XpForNext, long PlaytimeTotalSec, long PlaytimeTodaySec, long PlaytimeWeekSec,
    PellaTiaBadges? Badges, string? District, long? JoinedAt);

public sealed record PlayerStatsDto(int Matches, int Wins, int Kills);

public sealed record BadgeInfo(string Name, int HighestTier);

public sealed record BadgeCategory(string? Icon, IReadOnlyList<BadgeInfo>? Badges);

public sealed record PellaTiaBadgesCatalog(IReadOnlyDictionary<string, BadgeCategory?>? Categories);
