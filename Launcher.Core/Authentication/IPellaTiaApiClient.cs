namespace Launcher.Core.Authentication;

/// <summary>The PellaTia backend's REST API. <c>jwt</c> is the backend token of the account the call is
/// made for. A non-success answer throws <see cref="PellaTiaApiException"/>; a nullable result is null when
/// the backend has nothing (404).</summary>
public interface IPellaTiaApiClient
{
    // Sign-in and activation
    Task<PellaTiaAuthResponse> LoginMinecraftAsync(string username, string password);

    Task RequestEmailLoginAsync(string username);

    Task<PellaTiaAuthResponse> VerifyEmailLoginAsync(string username, string code);

    /// <summary>How a profile without a backend session can get one; "verified" carries the session.</summary>
    Task<PellaTiaAuthStatus> BeginOfflineLoginAsync(string username, CancellationToken ct);

    /// <summary>The backend session of the Minecraft profile the access token proves.</summary>
    Task<PellaTiaAuthResponse> ClaimMicrosoftAccountAsync(string minecraftAccessToken, CancellationToken ct);

    Task<ClaimCodeIssued> RequestClaimCodeAsync(string username);

    Task<PellaTiaAuthStatus?> PollClaimCodeAsync(string claimId, CancellationToken ct);

    // Account
    Task<AccountSecurity?> GetAccountSecurityAsync(string jwt);

    Task AddAccountEmailAsync(string jwt, string email);

    Task VerifyAccountEmailAsync(string jwt, string code);

    Task<XboxLink?> LinkXboxIdentityAsync(string jwt, string xboxAuthHeader);

    Task RequestPremiumMigrationAsync(string newJwt, string oldJwt);

    Task<PremiumMigrationInfo?> GetPremiumMigrationStatusAsync(string jwt);

    // Friends, profiles, presence
    Task<FriendsResp?> GetFriendsAsync(string jwt);

    /// <summary>The Xbox suggestions and incoming Xbox friend requests of the player the Xbox auth header
    /// ("XBL3.0 x=uhs;token") signs in.</summary>
    Task<XboxSuggestionsResp?> GetXboxSuggestionsAsync(string jwt, string xboxAuthHeader);

    Task SendFriendRequestAsync(string jwt, string uuid);

    /// <summary>Accepts the friend request the player <paramref name="uuid"/> sent.</summary>
    Task AcceptFriendRequestAsync(string jwt, string uuid);

    Task<PlayerProfileResponse?> GetPlayerProfileAsync(string jwt, string uuid, int? limit = null);

    Task PostPresenceStatusAsync(
        string jwt, string status, string? serverAddress, string? serverName, string sessionId, CancellationToken ct);

    Task<ServerStatusResponse?> GetServerStatusAsync();

    // Direct messages
    Task<DmThreadsResponse?> GetDmThreadsAsync(string jwt, CancellationToken ct);

    Task<DmParticipant?> GetDmParticipantAsync(string jwt, string uuid, CancellationToken ct);

    Task MarkDmThreadReadAsync(string jwt, string otherAccountId, CancellationToken ct);

    /// <summary>A page of the conversation, older than <paramref name="before"/> (unix ms) when given.</summary>
    Task<DmHistoryResponse?> GetDmHistoryAsync(string jwt, string otherAccountId, long? before = null);

    Task<DmMessage> SendDmAsync(string jwt, string otherAccountId, string content);

    // Party
    Task<PartyMineResponse?> GetPartyAsync(string jwt, CancellationToken ct);

    Task<PartyView?> PartyInviteAsync(string jwt, string friendUuid, CancellationToken ct);

    Task<PartyView?> PartyAcceptAsync(string jwt, string partyId, CancellationToken ct);

    Task PartyDeclineAsync(string jwt, string partyId, CancellationToken ct);

    Task PartyLeaveAsync(string jwt, CancellationToken ct);

    Task PartyAnnounceJoinAsync(string jwt, string? serverAddress, string? serverName);

    // Skins
    Task UploadSkinAsync(string jwt, byte[] png, string variant, string username);

    Task<string?> GetSkinUrlAsync(string jwt);

    // Hub: news, leaderboard, quests, stats, shop
    Task<NewsResp?> GetNewsAsync();

    Task<LeaderboardResp?> GetLeaderboardAsync(string jwt, string metric);

    Task<QuestDefs> GetQuestsAsync();

    Task<QuestProgress?> GetQuestProgressAsync(string jwt);

    Task ClaimQuestAsync(string jwt, string questId);

    Task ClaimSeasonTierAsync(string jwt, string tierKey);

    Task<LevelingProfile?> GetLevelingProfileAsync(string username, CancellationToken ct);

    Task<ProfileExtras?> GetProfileExtrasAsync(string jwt, CancellationToken ct);

    Task<PlayerStatsDto?> GetPlayerStatsAsync(string jwt, CancellationToken ct);

    Task<PellaTiaBadgesCatalog?> GetBadgesCatalogAsync(string jwt, CancellationToken ct);

    Task<IEnumerable<CosmeticCatalogItem>> GetWardrobeCatalogAsync();

    Task<WardrobeResp?> GetWardrobeAsync(string mcUuid);

    Task<WardrobeResp> ToggleWardrobeEquipAsync(string jwt, string cosmeticId, string mcUuid);

    /// <summary>The checkout page's URL for a pearl package paid in <paramref name="currency"/>.</summary>
    Task<string?> CreatePearlCheckoutAsync(string jwt, string packageId, string currency);
}
