// Stand-in for the PlayFab SDK's static API classes: each call goes to the in-memory backend and completes off the caller's thread.
using System.Threading.Tasks;
using PlayFab.AuthenticationModels;
using PlayFab.ClientModels;
using PlayFab.EconomyModels;
using PlayFab.MultiplayerModels;
using PlayFab.ProfilesModels;
using PlayFab.StandIn;

namespace PlayFab
{
    /// <summary>
    /// Requests without an AuthenticationContext fail with NotAuthenticated here, because the
    /// backend reads credentials only from the request, whereas the SDK falls back to the session
    /// it stored at its last login.
    /// </summary>
    public static class PlayFabClientAPI
    {
        private static Backend B => Backend.Instance;

        /// <summary>The SDK keeps no credentials of its own here; every request carries its context.</summary>
        public static void ForgetAllCredentials() { }

        public static Task<PlayFabResult<ClientModels.LoginResult>> LoginWithPlayFabAsync(LoginWithPlayFabRequest r) => B.Run(() => B.LoginWithPlayFab(r));
        public static Task<PlayFabResult<ClientModels.LoginResult>> LoginWithCustomIDAsync(LoginWithCustomIDRequest r) => B.Run(() => B.LoginWithCustomId(r));
        public static Task<PlayFabResult<RegisterPlayFabUserResult>> RegisterPlayFabUserAsync(RegisterPlayFabUserRequest r) => B.Run(() => B.Register(r));
        public static Task<PlayFabResult<SendAccountRecoveryEmailResult>> SendAccountRecoveryEmailAsync(SendAccountRecoveryEmailRequest r) => B.Run(() => B.SendAccountRecoveryEmail(r));
        /// <summary>
        /// Nothing is registered with a notification service here; the device token is only stored
        /// on the account.
        /// </summary>
        public static Task<PlayFabResult<AndroidDevicePushNotificationRegistrationResult>> AndroidDevicePushNotificationRegistrationAsync(AndroidDevicePushNotificationRegistrationRequest r) => B.Run(() => B.RegisterPush(r));
        public static Task<PlayFabResult<AddUsernamePasswordResult>> AddUsernamePasswordAsync(AddUsernamePasswordRequest r) => B.Run(() => B.AddUsernamePassword(r));
        public static Task<PlayFabResult<UpdateUserTitleDisplayNameResult>> UpdateUserTitleDisplayNameAsync(UpdateUserTitleDisplayNameRequest r) => B.Run(() => B.UpdateDisplayName(r));
        public static Task<PlayFabResult<EmptyResponse>> UpdateAvatarUrlAsync(UpdateAvatarUrlRequest r) => B.Run(() => B.UpdateAvatarUrl(r));
        public static Task<PlayFabResult<AddOrUpdateContactEmailResult>> AddOrUpdateContactEmailAsync(AddOrUpdateContactEmailRequest r) => B.Run(() => B.AddContactEmail(r));
        public static Task<PlayFabResult<GetPlayerProfileResult>> GetPlayerProfileAsync(GetPlayerProfileRequest r) => B.Run(() => B.GetPlayerProfile(r));
        public static Task<PlayFabResult<GetPlayerStatisticsResult>> GetPlayerStatisticsAsync(GetPlayerStatisticsRequest r) => B.Run(() => B.GetPlayerStatistics(r));
        public static Task<PlayFabResult<GetUserDataResult>> GetUserDataAsync(GetUserDataRequest r) => B.Run(() => B.GetUserData(r, false));
        public static Task<PlayFabResult<GetUserDataResult>> GetUserReadOnlyDataAsync(GetUserDataRequest r) => B.Run(() => B.GetUserData(r, true));
        public static Task<PlayFabResult<UpdateUserDataResult>> UpdateUserDataAsync(UpdateUserDataRequest r) => B.Run(() => B.UpdateUserData(r));
        public static Task<PlayFabResult<GetTitleDataResult>> GetTitleDataAsync(GetTitleDataRequest r) => B.Run(() => B.GetTitleData(r));
        public static Task<PlayFabResult<GetLeaderboardResult>> GetLeaderboardAsync(GetLeaderboardRequest r) => B.Run(() => B.GetLeaderboard(r));
        public static Task<PlayFabResult<GetLeaderboardAroundPlayerResult>> GetLeaderboardAroundPlayerAsync(GetLeaderboardAroundPlayerRequest r) => B.Run(() => B.GetLeaderboardAroundPlayer(r));
        public static Task<PlayFabResult<GetFriendsListResult>> GetFriendsListAsync(GetFriendsListRequest r) => B.Run(() => B.GetFriendsList(r));
        public static Task<PlayFabResult<AddFriendResult>> AddFriendAsync(AddFriendRequest r) => B.Run(() => B.AddFriend(r));
        public static Task<PlayFabResult<RemoveFriendResult>> RemoveFriendAsync(RemoveFriendRequest r) => B.Run(() => B.RemoveFriend(r));
        public static Task<PlayFabResult<SetFriendTagsResult>> SetFriendTagsAsync(SetFriendTagsRequest r) => B.Run(() => B.SetFriendTags(r));
    }

    public static class PlayFabEconomyAPI
    {
        private static Backend B => Backend.Instance;
        public static Task<PlayFabResult<SearchItemsResponse>> SearchItemsAsync(SearchItemsRequest r) => B.Run(() => B.SearchItems(r));
        public static Task<PlayFabResult<GetItemResponse>> GetItemAsync(GetItemRequest r) => B.Run(() => B.GetItem(r));
        public static Task<PlayFabResult<GetInventoryItemsResponse>> GetInventoryItemsAsync(GetInventoryItemsRequest r) => B.Run(() => B.GetInventoryItems(r));
        public static Task<PlayFabResult<PurchaseInventoryItemsResponse>> PurchaseInventoryItemsAsync(PurchaseInventoryItemsRequest r) => B.Run(() => B.Purchase(r));
    }

    public static class PlayFabProfilesAPI
    {
        public static Task<PlayFabResult<GetTitlePlayersFromMasterPlayerAccountIdsResponse>> GetTitlePlayersFromMasterPlayerAccountIdsAsync(GetTitlePlayersFromMasterPlayerAccountIdsRequest r) =>
            Backend.Instance.Run(() => Backend.Instance.GetTitlePlayers(r));
    }

    public static class PlayFabAuthenticationAPI
    {
        public static Task<PlayFabResult<GetEntityTokenResponse>> GetEntityTokenAsync(GetEntityTokenRequest r) => Backend.Instance.Run(() => Backend.Instance.GetEntityToken(r));
    }

    public static class PlayFabMultiplayerAPI
    {
        private static Backend B => Backend.Instance;
        public static Task<PlayFabResult<CreateMatchmakingTicketResult>> CreateMatchmakingTicketAsync(CreateMatchmakingTicketRequest r) => B.Run(() => B.CreateTicket(r));
        public static Task<PlayFabResult<GetMatchmakingTicketResult>> GetMatchmakingTicketAsync(GetMatchmakingTicketRequest r) => B.Run(() => B.GetTicket(r));
        public static Task<PlayFabResult<CancelAllMatchmakingTicketsForPlayerResult>> CancelAllMatchmakingTicketsForPlayerAsync(CancelAllMatchmakingTicketsForPlayerRequest r) => B.Run(() => B.CancelTickets(r));
    }
}
