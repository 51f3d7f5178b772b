using PlayFab.MultiplayerModels;

namespace Calbemex;

public static class MatchmakingModels
{
    public class MatchmakingTicket
    {
        /// <summary>
        /// Unique ticket ID
        /// </summary>
        public string TicketId { get; set; } = "";
        
        /// <summary>
        /// Current status (e.g., "Matched", "Canceled", "Failed")
        /// </summary>
        public string Status { get; set; } = "";
        
        /// <summary>
        /// Match ID (set when status = "Matched")
        /// </summary>
        public string MatchId { get; set; } = "";
        
        /// <summary>
        /// Queue name this ticket is in
        /// </summary>
        public string QueueName { get; set; } = "";
        
        /// <summary>
        /// Check if matchmaking is complete (success or failure)
        /// </summary>
        public bool IsTerminal => Status is "Matched" or "Canceled" or "Failed";
        
        /// <summary>
        /// Create from PlayFab GetMatchmakingTicketResult
        /// </summary>
        public static MatchmakingTicket From(GetMatchmakingTicketResult raw)
        {
            // Nulls become empty strings, so an unmatched ticket has MatchId "" rather than null.
            return new MatchmakingTicket
            {
                TicketId = raw.TicketId ?? "",
                Status = raw.Status ?? "",
                MatchId = raw.MatchId ?? "",
                QueueName = raw.QueueName ?? ""
            };
        }
    }
}
