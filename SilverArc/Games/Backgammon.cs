using System;
using MessagePack;

namespace SilverArc.Messages;

/// <summary>
/// Checker colours. Player 1 is White and moves 0 -> 23; Player 2 is Black (drawn red) and moves 23 -> 0.
/// </summary>
public enum PieceColor
{
    None = 0,
    White = 1,
    Black = 2,
    Red = Black,
    Player1 = White,
    Player2 = Black,
}

public enum MoveType
{
    None = 0,
    RollDice = 1,
    Normal = 2,
    BarReentry = 3,
    BearOff = 4,
    Undo = 5,
}

/// <summary>One of the 24 points (0..23): how many checkers of which colour.</summary>
public class PointState
{
    public int count { get; set; }
    public PieceColor color { get; set; }

    [SerializationConstructor]
    public PointState() { }

    public PointState(int count, PieceColor color)
    {
        this.count = count;
        this.color = color;
    }
}

/// <summary>
/// A single-checker move. Positions: points 0..23; 30/31 = White/Black bear-off tray;
/// 32/33 = White/Black bar (the origin of a BarReentry).
/// </summary>
public class BackgammonMove
{
    public MoveType MoveType { get; set; }
    public int FromPosition { get; set; }
    public int ToPosition { get; set; }
    public int DiceValue { get; set; }
}

public class BackgammonPlayerState
{
    public int PiecesOnBar { get; set; }
    public int PiecesOffBoard { get; set; }
    public bool CanBearOff { get; set; }
}

public class BackgammonBoardState
{
    public PointState[] Board { get; set; } = new PointState[24];
    /// <summary>Player id whose turn it is.</summary>
    public string CurrentTurn { get; set; } = "";
    /// <summary>Dice still to play this turn (a double is four entries); empty = roll first.</summary>
    public int[] Dice { get; set; } = Array.Empty<int>();
    /// <summary>Moves made this turn, the last one undone first.</summary>
    public BackgammonMove[] CurrentTurnMoves { get; set; } = Array.Empty<BackgammonMove>();
    public BackgammonPlayerState Player1State { get; set; } = new();
    public BackgammonPlayerState Player2State { get; set; } = new();
}

public class BackgammonStateData
{
    public GameInfo Game { get; set; }
    public TimingInfo Timing { get; set; }
    public PlayerData Player1 { get; set; }
    public PlayerData Player2 { get; set; }
    public BackgammonBoardState BoardState { get; set; }

    [SerializationConstructor]
    public BackgammonStateData() { }

    /// <summary>A new game in the starting position, no dice rolled.</summary>
    public BackgammonStateData(string gameCode, string player1Id, string player2Id, string currentTurnPlayerId)
    {
        Game = new GameInfo { GameId = gameCode, GameType = "Backgammon", CurrentTurn = currentTurnPlayerId };
        Timing = new TimingInfo();
        Player1 = new PlayerData { PlayerId = player1Id };
        Player2 = new PlayerData { PlayerId = player2Id };
        BoardState = new BackgammonBoardState { CurrentTurn = currentTurnPlayerId };
        var board = BoardState.Board;
        for (int i = 0; i < 24; i++)
            board[i] = new PointState(0, PieceColor.None);
        board[0] = new PointState(2, PieceColor.White);
        board[11] = new PointState(5, PieceColor.White);
        board[16] = new PointState(3, PieceColor.White);
        board[18] = new PointState(5, PieceColor.White);
        board[23] = new PointState(2, PieceColor.Black);
        board[12] = new PointState(5, PieceColor.Black);
        board[7] = new PointState(3, PieceColor.Black);
        board[5] = new PointState(5, PieceColor.Black);
    }
}

public class GameSessionStartMessage
{
    public string GameId { get; set; } = "";
    /// <summary>"Backgammon" on the wire; the client also builds "Ludo" and "SnakesAndLadders" copies.</summary>
    public string GameType { get; set; } = "";
    public string Player1Id { get; set; } = "";
    public string Player1Name { get; set; } = "";
    public string Player2Id { get; set; } = "";
    public string Player2Name { get; set; } = "";
    public string Player1AvatarConfig { get; set; } = "";
    public string Player2AvatarConfig { get; set; } = "";
    public int Player1Level { get; set; }
    public int Player2Level { get; set; }
    public long StartTimestamp { get; set; }
    public BaseRewardDetails Player1WinReward { get; set; }
    public BaseRewardDetails Player1LoseReward { get; set; }
    public BaseRewardDetails Player2WinReward { get; set; }
    public BaseRewardDetails Player2LoseReward { get; set; }
    public BackgammonStateData InitialGameState { get; set; }
}

/// <summary>No game or player id: the server finds the game from the sender.</summary>
public class GameMoveMessage
{
    public MoveType MoveType { get; set; }
    public int FromPosition { get; set; }
    public int ToPosition { get; set; }
    public int DiceValue { get; set; }
    public long MoveTimestamp { get; set; }
}

public class GameStateUpdateMessage
{
    public BackgammonStateData GameState { get; set; }
}

public class GameStateResponseMessage
{
    public BackgammonStateData BackgammonState { get; set; }
}
