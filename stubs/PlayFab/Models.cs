// Stand-in for the PlayFab SDK's request and result models: only the members the client and the stand-in backend use.
using System.Collections.Generic;
using PlayFab.Internal;

namespace PlayFab.ClientModels
{
    public class EntityKey { public string Id { get; set; } public string Type { get; set; } }
    /// <summary>
    /// The SDK's EntityTokenResponse also has TokenExpiration; this stub has only the token and the
    /// entity.
    /// </summary>
    public class EntityTokenResponse { public string EntityToken { get; set; } public EntityKey Entity { get; set; } }
    /// <summary>
    /// The SDK's constraints have many more Show flags, such as ShowStatistics; this stub has only
    /// these two.
    /// </summary>
    public class PlayerProfileViewConstraints { public bool ShowAvatarUrl { get; set; } public bool ShowDisplayName { get; set; } }

    public class GetPlayerCombinedInfoRequestParams
    {
        public bool GetUserAccountInfo { get; set; }
        public bool GetPlayerProfile { get; set; }
        public bool GetPlayerStatistics { get; set; }
        public bool GetUserReadOnlyData { get; set; }
        public PlayerProfileViewConstraints ProfileConstraints { get; set; }
    }

    public class GetPlayerCombinedInfoResultPayload
    {
        public UserAccountInfo AccountInfo { get; set; }
        public PlayerProfileModel PlayerProfile { get; set; }
        public List<StatisticValue> PlayerStatistics { get; set; }
        public Dictionary<string, UserDataRecord> UserReadOnlyData { get; set; }
    }

    public class UserAccountInfo { public string Username { get; set; } public UserTitleInfo TitleInfo { get; set; } public UserPrivateAccountInfo PrivateInfo { get; set; } }
    public class UserTitleInfo { public string DisplayName { get; set; } }
    public class UserPrivateAccountInfo { public string Email { get; set; } }
    public class PlayerProfileModel { public string PlayerId { get; set; } public string DisplayName { get; set; } public string AvatarUrl { get; set; } }
    /// <summary>
    /// The SDK's StatisticValue also has a Version; this stub has only the name and the value.
    /// </summary>
    public class StatisticValue { public string StatisticName { get; set; } public int Value { get; set; } }
    /// <summary>
    /// The SDK's UserDataRecord also carries LastUpdated and Permission; this stub has only Value.
    /// </summary>
    public class UserDataRecord { public string Value { get; set; } }

    public class LoginResult : PlayFabLoginResultCommon
    {
        public string SessionTicket { get; set; }
        public string PlayFabId { get; set; }
        public bool NewlyCreated { get; set; }
        public EntityTokenResponse EntityToken { get; set; }
        public GetPlayerCombinedInfoResultPayload InfoResultPayload { get; set; }
    }

    public class RegisterPlayFabUserResult : PlayFabLoginResultCommon
    {
        public string SessionTicket { get; set; }
        public string PlayFabId { get; set; }
        public EntityTokenResponse EntityToken { get; set; }
        public string Username { get; set; }
    }

    public class LoginWithPlayFabRequest : PlayFabRequestCommon
    {
        public string TitleId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public GetPlayerCombinedInfoRequestParams InfoRequestParameters { get; set; }
    }

    public class LoginWithCustomIDRequest : PlayFabRequestCommon
    {
        public string TitleId { get; set; }
        public string CustomId { get; set; }
        public bool? CreateAccount { get; set; }
        public GetPlayerCombinedInfoRequestParams InfoRequestParameters { get; set; }
    }

    public class RegisterPlayFabUserRequest : PlayFabRequestCommon
    {
        public string TitleId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string DisplayName { get; set; }
        public bool? RequireBothUsernameAndEmail { get; set; }
    }

    public class SendAccountRecoveryEmailRequest : PlayFabRequestCommon { public string TitleId { get; set; } public string Email { get; set; } public string EmailTemplateId { get; set; } }
    public class SendAccountRecoveryEmailResult : PlayFabResultCommon { }
    public class AndroidDevicePushNotificationRegistrationRequest : PlayFabRequestCommon { public string DeviceToken { get; set; } }
    public class AndroidDevicePushNotificationRegistrationResult : PlayFabResultCommon { }
    public class UpdateUserTitleDisplayNameRequest : PlayFabRequestCommon { public string DisplayName { get; set; } }
    public class UpdateUserTitleDisplayNameResult : PlayFabResultCommon { }
    /// <summary>
    /// The SDK's GetPlayerProfileRequest takes PlayFabId and ProfileConstraints; this stub has
    /// neither, so it can't name another player or choose which profile fields come back.
    /// </summary>
    public class GetPlayerProfileRequest : PlayFabRequestCommon { }
    public class GetPlayerProfileResult : PlayFabResultCommon { public PlayerProfileModel PlayerProfile { get; set; } }
    public class GetPlayerStatisticsRequest : PlayFabRequestCommon { }
    public class GetPlayerStatisticsResult : PlayFabResultCommon { public List<StatisticValue> Statistics { get; set; } }
    public class UpdateAvatarUrlRequest : PlayFabRequestCommon { public string ImageUrl { get; set; } }
    public class EmptyResponse : PlayFabResultCommon { }
    public class AddUsernamePasswordRequest : PlayFabRequestCommon { public string Username { get; set; } public string Email { get; set; } public string Password { get; set; } }
    public class AddUsernamePasswordResult : PlayFabResultCommon { }
    /// <summary>
    /// The SDK's request also has KeysToRemove and Permission; this stub lets only Data be set.
    /// </summary>
    public class UpdateUserDataRequest : PlayFabRequestCommon { public Dictionary<string, string> Data { get; set; } }
    public class UpdateUserDataResult : PlayFabResultCommon { }
    public class GetUserDataRequest : PlayFabRequestCommon { public List<string> Keys { get; set; } }
    public class GetUserDataResult : PlayFabResultCommon { public Dictionary<string, UserDataRecord> Data { get; set; } }
    public class AddOrUpdateContactEmailRequest : PlayFabRequestCommon { public string EmailAddress { get; set; } }
    public class AddOrUpdateContactEmailResult : PlayFabResultCommon { }
    public class GetTitleDataRequest : PlayFabRequestCommon { }
    public class GetTitleDataResult : PlayFabResultCommon { public Dictionary<string, string> Data { get; set; } }
    public class GetFriendsListRequest : PlayFabRequestCommon { public PlayerProfileViewConstraints ProfileConstraints { get; set; } }
    public class GetFriendsListResult : PlayFabResultCommon { public List<FriendInfo> Friends { get; set; } }
    public class FriendInfo { public string FriendPlayFabId { get; set; } public string Username { get; set; } public PlayerProfileModel Profile { get; set; } public List<string> Tags { get; set; } }
    public class AddFriendRequest : PlayFabRequestCommon { public string FriendPlayFabId { get; set; } public string FriendUsername { get; set; } }
    public class AddFriendResult : PlayFabResultCommon { }
    public class RemoveFriendRequest : PlayFabRequestCommon { public string FriendPlayFabId { get; set; } }
    public class RemoveFriendResult : PlayFabResultCommon { }
    public class SetFriendTagsRequest : PlayFabRequestCommon { public string FriendPlayFabId { get; set; } public List<string> Tags { get; set; } }
    public class SetFriendTagsResult : PlayFabResultCommon { }
    public class PlayerLeaderboardEntry { public string PlayFabId { get; set; } public string DisplayName { get; set; } public PlayerProfileModel Profile { get; set; } public int Position { get; set; } public int StatValue { get; set; } }
    public class GetLeaderboardRequest : PlayFabRequestCommon { public string StatisticName { get; set; } public int StartPosition { get; set; } public int? MaxResultsCount { get; set; } }
    public class GetLeaderboardResult : PlayFabResultCommon { public List<PlayerLeaderboardEntry> Leaderboard { get; set; } }
    public class GetLeaderboardAroundPlayerRequest : PlayFabRequestCommon { public string StatisticName { get; set; } public int? MaxResultsCount { get; set; } }
    public class GetLeaderboardAroundPlayerResult : PlayFabResultCommon { public List<PlayerLeaderboardEntry> Leaderboard { get; set; } }
}

namespace PlayFab.EconomyModels
{
    public class CatalogAlternateId { public string Type { get; set; } public string Value { get; set; } }
    public class StoreReference { public CatalogAlternateId AlternateId { get; set; } }
    public class SearchItemsRequest : PlayFabRequestCommon { public int Count { get; set; } public string Filter { get; set; } public StoreReference Store { get; set; } }
    public class SearchItemsResponse : PlayFabResultCommon { public List<CatalogItem> Items { get; set; } }
    public class GetItemRequest : PlayFabRequestCommon { public string Id { get; set; } public CatalogAlternateId AlternateId { get; set; } }
    public class GetItemResponse : PlayFabResultCommon { public CatalogItem Item { get; set; } }

    /// <summary>A store lists its items in ItemReferences; a bundle lists its contents there.</summary>
    public class CatalogItem
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public List<CatalogAlternateId> AlternateIds { get; set; }
        public Dictionary<string, string> Title { get; set; }
        public Dictionary<string, string> Description { get; set; }
        public object DisplayProperties { get; set; }
        public CatalogPriceOptions PriceOptions { get; set; }
        public List<CatalogItemReference> ItemReferences { get; set; }
    }

    public class CatalogItemReference { public string Id { get; set; } public int? Amount { get; set; } }
    public class CatalogPriceOptions { public List<CatalogPrice> Prices { get; set; } }
    public class CatalogPrice { public List<CatalogPriceAmount> Amounts { get; set; } }
    public class CatalogPriceAmount { public string ItemId { get; set; } public int Amount { get; set; } }
    public class InventoryItemReference { public string Id { get; set; } }
    public class PurchasePriceAmount { public string ItemId { get; set; } public int Amount { get; set; } }

    /// <summary>
    /// The SDK's request also has Entity and ETag members, which this stub lacks.
    /// </summary>
    public class PurchaseInventoryItemsRequest : PlayFabRequestCommon
    {
        public InventoryItemReference Item { get; set; }
        public int? Amount { get; set; }
        public string CollectionId { get; set; }
        public string StoreId { get; set; }
        public bool DeleteEmptyStacks { get; set; }
        public string IdempotencyId { get; set; }
        public List<PurchasePriceAmount> PriceAmounts { get; set; }
    }

    public class PurchaseInventoryItemsResponse : PlayFabResultCommon { public List<string> TransactionIds { get; set; } }
    public class GetInventoryItemsRequest : PlayFabRequestCommon { public string Filter { get; set; } }
    public class GetInventoryItemsResponse : PlayFabResultCommon { public List<InventoryItem> Items { get; set; } }
    public class InventoryItem { public string Id { get; set; } public string Type { get; set; } public int? Amount { get; set; } public object DisplayProperties { get; set; } }
}

namespace PlayFab.ProfilesModels
{
    public class EntityKey { public string Id { get; set; } public string Type { get; set; } }
    public class GetTitlePlayersFromMasterPlayerAccountIdsRequest : PlayFabRequestCommon { public List<string> MasterPlayerAccountIds { get; set; } }
    public class GetTitlePlayersFromMasterPlayerAccountIdsResponse : PlayFabResultCommon { public Dictionary<string, EntityKey> TitlePlayerAccounts { get; set; } }
}

namespace PlayFab.AuthenticationModels
{
    public class EntityKey { public string Id { get; set; } public string Type { get; set; } }
    /// <summary>
    /// The SDK's request can name an Entity; this stub has no members.
    /// </summary>
    public class GetEntityTokenRequest : PlayFabRequestCommon { }
    public class GetEntityTokenResponse : PlayFabResultCommon { public string EntityToken { get; set; } public EntityKey Entity { get; set; } }
}

namespace PlayFab.MultiplayerModels
{
    public class EntityKey { public string Id { get; set; } public string Type { get; set; } }
    /// <summary>
    /// Empty in this stub; the SDK's class has DataObject and EscapedDataObject to carry a player's
    /// attributes.
    /// </summary>
    public class MatchmakingPlayerAttributes { }
    public class MatchmakingPlayer { public EntityKey Entity { get; set; } public MatchmakingPlayerAttributes Attributes { get; set; } }
    /// <summary>
    /// The SDK's request also requires GiveUpAfterSeconds and can list Members; this stub has only
    /// Creator and QueueName.
    /// </summary>
    public class CreateMatchmakingTicketRequest : PlayFabRequestCommon { public MatchmakingPlayer Creator { get; set; } public string QueueName { get; set; } }
    public class CreateMatchmakingTicketResult : PlayFabResultCommon { public string TicketId { get; set; } }
    public class GetMatchmakingTicketRequest : PlayFabRequestCommon { public string TicketId { get; set; } public string QueueName { get; set; } }
    public class GetMatchmakingTicketResult : PlayFabResultCommon { public string TicketId { get; set; } public string Status { get; set; } public string MatchId { get; set; } public string QueueName { get; set; } }
    /// <summary>
    /// The SDK's request also has an Entity naming whose tickets to cancel; this stub has only
    /// QueueName.
    /// </summary>
    public class CancelAllMatchmakingTicketsForPlayerRequest : PlayFabRequestCommon { public string QueueName { get; set; } }
    public class CancelAllMatchmakingTicketsForPlayerResult : PlayFabResultCommon { }
}

namespace PlayFab.CloudScriptModels
{
    /// <summary>The client only imports this namespace; no function is executed.</summary>
    public class ExecuteFunctionResult : PlayFabResultCommon { }
}
