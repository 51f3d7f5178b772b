using System;
using System.Collections.Generic;
using SilverArc.SnakesAndLadders;

namespace SilverArc.Messages;

/// <summary>Both spellings the client uses name the same power.</summary>
public enum SnlPowerType
{
    PowerNone = 0,
    None = PowerNone,
    Shield = 1,
    PowerShield = Shield,
    Thief = 2,
    PowerThiefReal = Thief,
    DoubleDice = 3,
    Freeze = 4,
    PowerFreezeReal = Freeze,
    Reverse = 5,
    SpeedBoost = 6,
}

public enum SnlPowerEventOutcome
{
    None = 0,
    Applied = 1,
    Resisted = 2,
    ThiefNoTarget = 3,
    ThiefNoSpace = 4,
    InvalidTarget = 5,
    TargetNotFound = 6,
    AlreadyOwns = 7,
}

public class SnlPowerInventoryItem
{
    public SnlPowerType PowerType { get; set; }
}

/// <summary>A pickup on board cell 1..100.</summary>
public class SnlPowerCellData
{
    public int Cell { get; set; }
}

public class SnlPlayerState
{
    public string PlayerId { get; set; } = "";
    /// <summary>Seat 0..3 (Player1..Player4).</summary>
    public int ColorIndex { get; set; }
    /// <summary>0 = not on the board yet; 1..100.</summary>
    public int Position { get; set; }
    /// <summary>At most three items; a new one goes last.</summary>
    public List<SnlPowerInventoryItem> PowerInventory { get; set; } = new();
    public bool HasShield { get; set; }
    public bool IsFrozen { get; set; }
    public bool HasWon { get; set; }
}

public class SnlMoveResult
{
    public string PlayerId { get; set; } = "";
    public int FromPosition { get; set; }
    /// <summary>Where the die took the token, before a snake or ladder.</summary>
    public int LandedPosition { get; set; }
    public int FinalPosition { get; set; }
    public bool HitSnake { get; set; }
    public bool HitLadder { get; set; }
}

/// <summary>
/// A record, so equal events hash alike: the client toasts an event once by its hash, and
/// Sequence tells two equal events apart.
/// </summary>
public record SnlPowerEvent
{
    public SnlPowerType Power { get; set; }
    public SnlPowerEventOutcome Outcome { get; set; }
    public string AttackerId { get; set; } = "";
    public string VictimId { get; set; } = "";
    public int Sequence { get; set; }
}

public class SnlBoardStateData
{
    public SnlBoardDefinition Board { get; set; } = new();
    public SnlPlayerState[] Players { get; set; } = Array.Empty<SnlPlayerState>();
    public SnlPlayerState CurrentPlayer { get; set; }
    public bool NeedsRoll { get; set; } = true;
    public int LastDiceValue { get; set; }
    /// <summary>Both dice under Double Dice; the die face shows the first.</summary>
    public int[] PendingDiceValues { get; set; } = Array.Empty<int>();
    public List<SnlPowerCellData> PowerCells { get; set; } = new();
    public SnlMoveResult LastMove { get; set; }
    public SnlPowerEvent LastPowerEvent { get; set; }
}

public class SnlStateData
{
    public SnlBoardStateData BoardState { get; set; } = new();
    public PlayerData Player1 { get; set; }
    public PlayerData Player2 { get; set; }
    public PlayerData Player3 { get; set; }
    public PlayerData Player4 { get; set; }
}

public class SnlSessionStartMessage
{
    public string GameId { get; set; } = "";
    public SnlStateData State { get; set; }
    public string Player1Id { get; set; } = "";
    public string Player2Id { get; set; } = "";
    public string Player3Id { get; set; } = "";
    public string Player4Id { get; set; } = "";
    public string Player1Name { get; set; } = "";
    public string Player2Name { get; set; } = "";
    public string Player3Name { get; set; } = "";
    public string Player4Name { get; set; } = "";
    public string Player1AvatarConfig { get; set; } = "";
    public string Player2AvatarConfig { get; set; } = "";
    public int Player1Level { get; set; }
    public int Player2Level { get; set; }
}

public class SnlStateUpdateMessage
{
    public SnlStateData State { get; set; }
}

public class SnlStateResponseMessage
{
    public string GameId { get; set; } = "";
    public SnlStateData State { get; set; }
}

/// <summary>A roll request; the server rolls and moves.</summary>
public class SnlGameMoveMessage
{
    public string GameId { get; set; } = "";
    public string PlayerId { get; set; } = "";
    public long Timestamp { get; set; }
}

public class SnlPowerActivation
{
    public string ActivatingPlayerId { get; set; } = "";
    public SnlPowerType PowerType { get; set; }
    public string TargetPlayerId { get; set; } = "";
    public SnlPowerType TargetPowerType { get; set; }
    public int TargetVictimSlotIndex { get; set; } = -1;
}

public class SnlPowerActivateMessage
{
    public string GameId { get; set; } = "";
    public string PlayerId { get; set; } = "";
    public SnlPowerActivation Activation { get; set; }
    public long Timestamp { get; set; }
}
