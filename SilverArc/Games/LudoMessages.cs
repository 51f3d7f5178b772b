/*
 * Message payloads for a Ludo match: a session start that names up to four seats and brings the
 * first game state, state pushes and responses, and a player's move or power activation request.
 * They hold data only; strings start as "" while the state, move, activation and reward objects
 * start null until set.
 */
using SilverArc.Messages.Ludo;

namespace SilverArc.Messages;

public class LudoSessionStartMessage
{
    public string GameId { get; set; } = "";
    /// <summary>Seats 1..4 are Yellow, Blue, Red, Green; an empty seat has "".</summary>
    public string Player1Id { get; set; } = "";
    public string Player2Id { get; set; } = "";
    public string Player3Id { get; set; } = "";
    public string Player4Id { get; set; } = "";
    public string Player1Name { get; set; } = "";
    public string Player2Name { get; set; } = "";
    public string Player3Name { get; set; } = "";
    public string Player4Name { get; set; } = "";
    /// <summary>
    /// Avatar config, level and rewards are carried only for seats 1 and 2; seats 3 and 4 have an
    /// id and a name alone.
    /// </summary>
    public string Player1AvatarConfig { get; set; } = "";
    public string Player2AvatarConfig { get; set; } = "";
    public int Player1Level { get; set; }
    public int Player2Level { get; set; }
    public long StartTimestamp { get; set; }
    public BaseRewardDetails Player1WinReward { get; set; }
    public BaseRewardDetails Player1LoseReward { get; set; }
    public BaseRewardDetails Player2WinReward { get; set; }
    public BaseRewardDetails Player2LoseReward { get; set; }
    /// <summary>
    /// Later state updates and responses each bring a LudoStateData of their own.
    /// </summary>
    public LudoStateData InitialGameState { get; set; }
}

public class LudoStateUpdateMessage
{
    public LudoStateData GameState { get; set; }
}

public class LudoStateResponseMessage
{
    public LudoStateData LudoState { get; set; }
}

public class LudoMoveMessage
{
    public string GameId { get; set; } = "";
    public string PlayerId { get; set; } = "";
    public LudoMove Move { get; set; }
    public long MoveTimestamp { get; set; }
}

public class LudoPowerActivateMessage
{
    public string GameId { get; set; } = "";
    public string PlayerId { get; set; } = "";
    public LudoPowerActivation Activation { get; set; }
    public long Timestamp { get; set; }
}
