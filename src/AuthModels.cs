/*
 * Turns PlayFab login and registration responses into one LoginResult whose strings are never
 * null, using an empty string for any missing value. One From overload reads a login response,
 * including optional account details; the other reads a registration response, marks the player as
 * new and leaves display name and email empty.
 */
namespace Calbemex;

using PlayFab.ClientModels;

public static class AuthModels
{
    public class LoginResult
    {
        public string PlayFabId { get; set; } = "";
        public string SessionTicket { get; set; } = "";
        public string EntityId { get; set; } = "";
        public string EntityType { get; set; } = "";
        public string EntityToken { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Username { get; set; } = "";
        public string Email { get; set; } = "";
        public bool NewlyCreated { get; set; }

        public static LoginResult From(PlayFab.ClientModels.LoginResult raw)
        {
            // The entity fields come from a nested token, so a null at any level yields an empty
            // string.
            var result = new LoginResult
            {
                PlayFabId = raw.PlayFabId ?? "",
                SessionTicket = raw.SessionTicket ?? "",
                NewlyCreated = raw.NewlyCreated,
                EntityToken = raw.EntityToken?.EntityToken ?? "",
                EntityId = raw.EntityToken?.Entity?.Id ?? "",
                EntityType = raw.EntityToken?.Entity?.Type ?? "",
            };

            // Without an info payload, display name, username and email all stay empty.
            var acctInfo = raw.InfoResultPayload?.AccountInfo;
            result.DisplayName = acctInfo?.TitleInfo?.DisplayName ?? "";
            result.Username = acctInfo?.Username ?? "";
            result.Email = acctInfo?.PrivateInfo?.Email ?? "";

            return result;
        }

        public static LoginResult From(RegisterPlayFabUserResult raw)
        {
            // A registration result is taken as a new account, so NewlyCreated is set rather than
            // read.
            return new LoginResult
            {
                PlayFabId = raw.PlayFabId ?? "",
                SessionTicket = raw.SessionTicket ?? "",
                NewlyCreated = true,
                EntityToken = raw.EntityToken?.EntityToken ?? "",
                EntityId = raw.EntityToken?.Entity?.Id ?? "",
                EntityType = raw.EntityToken?.Entity?.Type ?? "",
                Username = raw.Username ?? "",
                DisplayName = "",
            };
        }
    }

}
