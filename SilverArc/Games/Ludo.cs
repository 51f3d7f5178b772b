using System;
using System.Collections.Generic;

namespace SilverArc.Messages.Ludo;

/// <summary>
/// Seat colours in ring order (Player1..Player4). The numbers are stored in the board scenes.
/// </summary>
public enum PlayerColor
{
    None = 0,
    Unset = None,
    NONE = None,
    Yellow = 1,
    YELLOW = Yellow,
    Blue = 2,
    BLUE = Blue,
    Red = 3,
    RED = Red,
    Green = 4,
    GREEN = Green,
}

public enum LudoMoveType
{
    None = 0,
    DiceRoll = 1,
    /// <summary>A token leaves the base onto its colour's start cell.</summary>
    EnterToken = 2,
    MoveToken = 3,
    /// <summary>A move that lands on opponent tokens on an unsafe shared-track cell; they go back to base.</summary>
    CaptureToken = 4,
}

/// <summary>
/// Display order matches the catalog. The last eight are an older set the board cells still animate.
/// </summary>
public enum LudoPowerType
{
    None = 0,
    Tornado = 1,
    Swap = 2,
    Shield = 3,
    Thief = 4,
    DoubleDice = 5,
    Freeze = 6,
    ReverseCurse = 7,
    SpeedBoost = 8,
    SpinEveryone = 100,
    DestroyPiece = 101,
    TeleportPiece = 102,
    MovePieceFront = 103,
    GhostPiece = 104,
    AddCoins = 105,
    AttackHelicopter = 106,
    HelpChopper = 107,
}

public enum LudoPowerEventOutcome
{
    None = 0,
    Success = 1,
    DefendedByShield = 2,
    TargetInventoryEmpty = 3,
    AttackerInventoryFull = 4,
    NoValidTarget = 5,
    AlreadyOwned = 6,
}

public enum LudoTokenLocation
{
    Base = 0,
    Track = 1,
    HomePath = 2,
    Finished = 3,
}

/// <summary>
/// TrackIndex: -1 base; 0..51 shared track; 52..71 home columns (5 per colour in ring order:
/// Yellow 52..56, Blue 57..61, Red 62..66, Green 67..71); 72 centre (finished).
/// </summary>
public class LudoTokenState
{
    public int TokenIndex { get; set; }
    public int TrackIndex { get; set; } = -1;
    public LudoTokenLocation Location { get; set; }
    public bool IsInSafeZone { get; set; }
}

public class LudoPowerInventoryItem
{
    public LudoPowerType PowerType { get; set; }
}

/// <summary>A pickup ("?") on a shared-track cell.</summary>
public class LudoPowerCellData
{
    public int TrackIndex { get; set; }
}

public class LudoPlayerState
{
    public LudoTokenState[] Tokens { get; set; } = Array.Empty<LudoTokenState>();
    /// <summary>At most three items; a new one goes last.</summary>
    public List<LudoPowerInventoryItem> PowerInventory { get; set; } = new();
    public bool HasShield { get; set; }
    public bool IsFrozen { get; set; }
}

public class LudoPowerEvent
{
    public LudoPowerType Power { get; set; }
    /// <summary>Unset for an automatic event (a frozen turn skipped).</summary>
    public PlayerColor Attacker { get; set; }
    public PlayerColor Victim { get; set; }
    public LudoPowerEventOutcome Outcome { get; set; }
    public LudoPowerType StolenPower { get; set; }
    public int VictimSlotIndex { get; set; } = -1;
}

public class LudoBoardStateData
{
    /// <summary>Null when the colour is not seated.</summary>
    public LudoPlayerState YellowPlayer { get; set; }
    public LudoPlayerState BluePlayer { get; set; }
    public LudoPlayerState RedPlayer { get; set; }
    public LudoPlayerState GreenPlayer { get; set; }
    public PlayerColor CurrentTurnColor { get; set; }
    public bool NeedsRoll { get; set; } = true;
    /// <summary>The die the next move uses; 0 before a roll.</summary>
    public int CurrentDiceValue { get; set; }
    /// <summary>Both dice under Double Dice, otherwise empty.</summary>
    public int[] PendingDiceValues { get; set; } = Array.Empty<int>();
    public bool DoubleDiceActive { get; set; }
    public List<LudoPowerCellData> PowerCells { get; set; } = new();
    /// <summary>Sent in the one update that follows the event, null afterwards.</summary>
    public LudoPowerEvent LastPowerEvent { get; set; }
}

public class LudoStateData
{
    public GameInfo Game { get; set; } = new();
    public TimingInfo Timing { get; set; } = new();
    /// <summary>Seats in ring order: Yellow, Blue, Red, Green.</summary>
    public PlayerData Player1 { get; set; }
    public PlayerData Player2 { get; set; }
    public PlayerData Player3 { get; set; }
    public PlayerData Player4 { get; set; }
    public LudoBoardStateData BoardState { get; set; } = new();
}

/// <summary>A roll ({DiceRoll, colour}) or a token move exactly as the engine listed it.</summary>
public class LudoMove
{
    public LudoMoveType MoveType { get; set; }
    public PlayerColor PlayerColor { get; set; }
    public int TokenIndex { get; set; }
    public int FromTrackIndex { get; set; }
    public int ToTrackIndex { get; set; }
}

/// <summary>Index fields stay -1 unless the power uses them.</summary>
public class LudoPowerActivation
{
    public PlayerColor ActivatingColor { get; set; }
    public LudoPowerType PowerType { get; set; }
    public PlayerColor TargetPlayerColor { get; set; }
    public LudoPowerType TargetPowerType { get; set; }
    public int TargetTokenIndex { get; set; } = -1;
    public int TargetOpponentTokenIndex { get; set; } = -1;
    public int TargetVictimSlotIndex { get; set; } = -1;
}
