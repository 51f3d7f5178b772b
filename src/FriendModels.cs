using System.Collections.Generic;
using System.Linq;
using PlayFab.ClientModels;

namespace Calbemex;

/// <summary>
/// Static container only; the nested type is referenced as FriendModels.FriendData.
/// </summary>
public static class FriendModels
{
    public class FriendData
    {
        /// <summary>
        /// PlayFab player ID (internal master PlayFab ID)
        /// </summary>
        public string MasterPlayerId { get; set; } = "";
        
        /// <summary>
        /// Title-specific PlayFab player ID
        /// </summary>
        public string TitlePlayerId { get; set; } = "";
        
        /// <summary>
        /// Friend's display name
        /// </summary>
        public string DisplayName { get; set; } = "";
        
        /// <summary>
        /// Friend's username (optional)
        /// </summary>
        public string Username { get; set; } = "";
        
        /// <summary>
        /// Friend's avatar URL
        /// </summary>
        public string AvatarUrl { get; set; } = "";
        
        /// <summary>
        /// Custom tags (e.g., "Blocked")
        /// </summary>
        public List<string> Tags { get; set; } = new();
        
        /// <summary>
        /// Check if this friend is blocked
        /// </summary>
        public bool IsBlocked => Tags.Contains("Blocked");
        
        /// <summary>
        /// Create from PlayFab FriendInfo
        /// </summary>
        public static FriendData From(FriendInfo raw)
        {
            // Every nullable field is coalesced to an empty string or list, so callers never see
            // null. TitlePlayerId is never set here and stays empty; IsBlocked relies on Tags
            // being non-null.
            return new FriendData
            {
                MasterPlayerId = raw.FriendPlayFabId ?? "",
                DisplayName = raw.Profile?.DisplayName ?? "",
                AvatarUrl = raw.Profile?.AvatarUrl ?? "",
                Username = raw.Username ?? "",
                Tags = raw.Tags?.ToList() ?? new List<string>()
            };
        }
    }
}
