using System.Collections.Generic;

namespace SilverArc.Messages;

/// <summary>Asks for the current state of any of the three games.</summary>
public class GetGameStateMessage
{
    public string GameId { get; set; } = "";
    public string PlayerId { get; set; } = "";
}

public class TurnChangeMessage
{
    /// <summary>Id of the player whose turn starts.</summary>
    public string CurrentTurn { get; set; } = "";
    /// <summary>Turn start, unix milliseconds.</summary>
    public long TurnTimestamp { get; set; }
    /// <summary>Dice the previous player could not use.</summary>
    public int[] UnusedDice { get; set; } = [];
}

public class PlayerResignMessage
{
    public string GameId { get; set; } = "";
    public string PlayerId { get; set; } = "";
    public long Timestamp { get; set; }
}

/// <summary>One player's result at the end of a game.</summary>
public class PlayerRewardInfo
{
    public int XPEarned { get; set; }
    public int CoinsEarned { get; set; }
    public int GemsEarned { get; set; }
    public int CupsChange { get; set; }
    public int NewCups { get; set; }
    public bool LeveledUp { get; set; }
    public int NewLevel { get; set; }
}

public class GameConclusionMessage
{
    public string GameId { get; set; } = "";
    /// <summary>Null or empty for a draw.</summary>
    public string? WinnerId { get; set; }
    /// <summary>E.g. "NaturalWin", "Resignation", "Timeout", "reserve_timeout", "all_checkers_borne_off", "Draw".</summary>
    public string Reason { get; set; } = "";
    /// <summary>Keyed by player id.</summary>
    public Dictionary<string, PlayerRewardInfo> PlayerRewards { get; set; } = new();
}

/// <summary>Sent after a reconnect when the player still has an unfinished game.</summary>
public class GameRestorePromptMessage
{
    public string GameId { get; set; } = "";
    public string GameType { get; set; } = "";
    public string OpponentName { get; set; } = "";
}

/// <summary>The player's answer to a restore prompt: resume (true) or give up.</summary>
public class JoinExistingGameMessage
{
    public string GameId { get; set; } = "";
    public bool JoinGame { get; set; }
}

public class GameRestoreResponseMessage
{
    public bool Success { get; set; }
    /// <summary>"joined" or "resigned".</summary>
    public string Action { get; set; } = "";
    public string GameId { get; set; } = "";
    public string Message { get; set; } = "";
}
