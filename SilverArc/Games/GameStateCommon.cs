using System.Collections.Generic;

namespace SilverArc.Messages;

/// <summary>A seated player as the game states carry it (Player1..Player4).</summary>
public class PlayerData
{
    public string PlayerId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>The avatar configuration string.</summary>
    public string AvatarUrl { get; set; } = "";
    public int Level { get; set; } = 1;
}

/// <summary>The game a state belongs to and whose turn it is (player id).</summary>
public class GameInfo
{
    public string GameId { get; set; } = "";
    public string GameType { get; set; } = "";
    public string CurrentTurn { get; set; } = "";
}

/// <summary>Turn clock: a 30 s turn from TurnStartTime plus a reserve per player id.</summary>
public class TimingInfo
{
    /// <summary>Unix milliseconds.</summary>
    public long TurnStartTime { get; set; }
    /// <summary>Player id to milliseconds left.</summary>
    public Dictionary<string, int> ReserveTimeRemaining { get; set; } = new();
}

/// <summary>What a win or a loss pays, shown before and after a match.</summary>
public class BaseRewardDetails
{
    public int Cups { get; set; }
    public int Coins { get; set; }
    public int XP { get; set; }
}
