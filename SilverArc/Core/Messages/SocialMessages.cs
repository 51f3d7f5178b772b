/*
 * Payloads of the friend-invite message types, 0x30 and 0x31, and of the dev-harness quick start,
 * 0xF0 and 0xF1. An invite is answered by a FriendInviteResponseMessage matched by InviteId and
 * carrying a status. The quick-start response reports the game id, the opponent and whether the
 * sender hosts.
 */
namespace SilverArc.Messages;

/// <summary>
/// Serialized as its integer, so Pending is 0, Accepted 1 and Rejected 2; keep this order.
/// </summary>
public enum InviteResponseStatus
{
    Pending,
    Accepted,
    Rejected,
}

/// <summary>A friend's game invite; the lobby id equals the invite id.</summary>
public class FriendInviteMessage
{
    public string InviteId { get; set; } = "";
    public string SenderTitlePlayerId { get; set; } = "";
    public string SenderDisplayName { get; set; } = "";
    public string RecipientTitlePlayerId { get; set; } = "";
    public string Message { get; set; } = "";
    public string LobbyId { get; set; } = "";
    /// <summary>Unix seconds.</summary>
    public long InviteTimestamp { get; set; }
    public int GoldAmount { get; set; }
    public string GameType { get; set; } = "";
    public string SenderAvatarUrl { get; set; } = "";
}

public class FriendInviteResponseMessage
{
    public string InviteId { get; set; } = "";
    public InviteResponseStatus Status { get; set; }
    public string ResponderTitlePlayerId { get; set; } = "";
    /// <summary>Unix seconds.</summary>
    public long ResponseTimestamp { get; set; }
    public string Reason { get; set; } = "";
}

/// <summary>Dev harness: start a game of GameType at once, against OpponentId ("*" = anyone or a bot).</summary>
public class DevQuickStartMessage
{
    public string GameType { get; set; } = "";
    public string PlayerId { get; set; } = "";
    public string OpponentId { get; set; } = "";
    public string TestStateName { get; set; } = "";
}

public class DevQuickStartResponse
{
    public string Status { get; set; } = "";
    public string GameId { get; set; } = "";
    public string OpponentId { get; set; } = "";
    public bool IsHost { get; set; }
    /// <summary>
    /// A plain string property; it is not the ErrorMessage class of the connection messages.
    /// </summary>
    public string ErrorMessage { get; set; } = "";
}
