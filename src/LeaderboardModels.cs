using PlayFab.ClientModels;

namespace Calbemex;

/// <summary>
/// Static container; entries are built only through From, which handles the rank offset.
/// </summary>
public static class LeaderboardModels
{
    public class LeaderboardEntry
    {
        /// <summary>
        /// Player's rank (1-based position)
        /// </summary>
        public int Rank { get; set; }
        
        /// <summary>
        /// Player's score for this leaderboard
        /// </summary>
        public int Score { get; set; }
        
        /// <summary>
        /// PlayFab player ID
        /// </summary>
        public string PlayerId { get; set; } = "";
        
        /// <summary>
        /// Player's display name
        /// </summary>
        public string DisplayName { get; set; } = "";
        
        /// <summary>
        /// Player's avatar URL
        /// </summary>
        public string AvatarUrl { get; set; } = "";
        
        /// <summary>
        /// Create from PlayFab PlayerLeaderboardEntry
        /// </summary>
        public static LeaderboardEntry From(PlayerLeaderboardEntry raw)
        {
            // Rank is Position plus one, so position 0 becomes rank 1. An empty or null display
            // name falls back to the literal "Player" so rows always show a label.
            return new LeaderboardEntry
            {
                PlayerId = raw.PlayFabId ?? "",
                DisplayName = string.IsNullOrEmpty(raw.DisplayName) ? "Player" : raw.DisplayName,
                AvatarUrl = raw.Profile?.AvatarUrl ?? "",
                Rank = raw.Position + 1, // PlayFab uses 0-based position
                Score = raw.StatValue
            };
        }
    }
}
