/*
 * Payloads of the lobby message types, CreateLobby 0x40 through StartGameRequest 0x49, each
 * serialized with MessagePack by member name through MessageSerializer, so renaming a property
 * changes what the other side reads. Most carry a LobbyId that ties them to one lobby.
 * LobbyStateUpdateMessage sends the whole player list with status and stake, while
 * PlayerReadyUpdateMessage reports one player's ready flag.
 */
namespace SilverArc.Messages;

/// <summary>
/// Contractless MessagePack writes an enum as its underlying integer, so Waiting is 0 and Closed is
/// 4; inserting or reordering members changes what each side reads.
/// </summary>
public enum LobbyStatus
{
    Waiting,
    AllReady,
    Starting,
    InGame,
    Closed,
}

public class CreateLobbyMessage
{
    /// <summary>"matchmaking" or "friend_invite".</summary>
    public string LobbyType { get; set; } = "";
    /// <summary>Invite id (the lobby id of a friend lobby) or match id (both matched players send it).</summary>
    public string SourceId { get; set; } = "";
    public string CreatorDisplayName { get; set; } = "";
    public int WagerAmount { get; set; }
    public string GameType { get; set; } = "";
}

public class JoinLobbyMessage
{
    public string LobbyId { get; set; } = "";
    public string PlayerDisplayName { get; set; } = "";
}

public class LeaveLobbyMessage
{
    public string LobbyId { get; set; } = "";
    public string Reason { get; set; } = "";
}

public class SetPlayerReadyMessage
{
    public string LobbyId { get; set; } = "";
    public bool IsReady { get; set; }
}

public class StartGameRequestMessage
{
    public string LobbyId { get; set; } = "";
    public bool ForceStart { get; set; }
}

public class LobbyPlayerInfo
{
    public string TitlePlayerId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
    public bool IsHost { get; set; }
    public bool IsReady { get; set; }
    public int UserLevel { get; set; }
    public int UserCurrentXP { get; set; }
    public int UserRequiredXP { get; set; }
}

public class LobbyStateUpdateMessage
{
    public string LobbyId { get; set; } = "";
    public LobbyStatus Status { get; set; }
    public LobbyPlayerInfo[] Players { get; set; } = [];
    public long StakeAmount { get; set; }
    public long UpdateTimestamp { get; set; }
}

public class PlayerReadyUpdateMessage
{
    public string LobbyId { get; set; } = "";
    public string TitlePlayerId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsReady { get; set; }
}

/// <summary>
/// Unlike the other lobby notices it carries no LobbyId; a countdown of 3000 means the session
/// starts in three seconds.
/// </summary>
public class AllPlayersReadyMessage
{
    /// <summary>Milliseconds until the session starts.</summary>
    public int GameStartCountdown { get; set; }
}

public class LobbyDestroyedMessage
{
    public string LobbyId { get; set; } = "";
    public string Reason { get; set; } = "";
}
