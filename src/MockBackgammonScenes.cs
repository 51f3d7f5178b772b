using System;
using SilverArc.Messages;

namespace Calbemex;

/// <summary>
/// Canned backgammon scenarios for local UI iteration. Each factory returns a
/// fully constructed <see cref="BackgammonStateData"/>.
///
/// Player indexing for these scenes:
///   * Player 1 (LocalPlayerId) = White, traverses 0 → 23.
///   * Player 2 (OpponentId) = Black, traverses 23 → 0.
/// </summary>
public static class MockBackgammonScenes
{
    /// <summary>
    /// Both ids are reused by NewBase, with the local player taking the first turn.
    /// </summary>
    public const string LocalPlayerId = "mock-player-1";
    public const string OpponentId = "mock-player-2";

    /// <summary>Standard start of a game (15/15 split on each side).</summary>
    public static BackgammonStateData StartingPosition()
    {
        // Each side holds 15 checkers: White has 2+5+3+5 and Black has 5+5+3+2.
        BackgammonStateData state = NewBase();
        PointState[] board = state.BoardState.Board;

        // Player 1 (White) advances 0 → 23.
        board[0]  = new PointState(2, PieceColor.White);
        board[11] = new PointState(5, PieceColor.White);
        board[16] = new PointState(3, PieceColor.White);
        board[18] = new PointState(5, PieceColor.White);

        // Player 2 (Black) advances 23 → 0.
        board[23] = new PointState(2, PieceColor.Black);
        board[12] = new PointState(5, PieceColor.Black);
        board[7]  = new PointState(3, PieceColor.Black);
        board[5]  = new PointState(5, PieceColor.Black);

        // An opening roll cannot be a double, so two distinct values are used here.
        state.BoardState.Dice = new[] { 3, 5 };
        return state;
    }

    /// <summary>
    /// Player 1 (White) has entered its inner table
    /// (18–23) and bears the rest of the checkers off the board.
    /// </summary>
    public static BackgammonStateData WhiteBearOff()
    {
        BackgammonStateData state = NewBase();
        PointState[] board = state.BoardState.Board;

        // Player 1 (White) inside the inner table — close to bearing off.
        board[18] = new PointState(3, PieceColor.White);
        // White has 13 checkers on the board plus 2 in PiecesOffBoard, making 15. Any change to
        // the points must keep that total.
        board[19] = new PointState(2, PieceColor.White);
        board[20] = new PointState(3, PieceColor.White);
        board[21] = new PointState(2, PieceColor.White);
        board[22] = new PointState(2, PieceColor.White);
        board[23] = new PointState(1, PieceColor.White);

        // Player 2 (Black) in its own inner table.
        board[0] = new PointState(3, PieceColor.Black);
        board[1] = new PointState(3, PieceColor.Black);
        board[2] = new PointState(3, PieceColor.Black);
        board[3] = new PointState(3, PieceColor.Black);
        board[5] = new PointState(3, PieceColor.Black);

        // CanBearOff is set by hand here because nothing in this factory derives it from the
        // board.
        state.BoardState.Player1State.CanBearOff = true;
        state.BoardState.Player1State.PiecesOffBoard = 2;
        state.BoardState.Dice = new[] { 6, 2 };
        return state;
    }

    /// <summary>
    /// Starting position with all four dice showing 6.
    /// </summary>
    public static BackgammonStateData DoubledSixes()
    {
        // This reuses the full opening board and only replaces the dice. Four entries stand for a
        // double played four times.
        BackgammonStateData state = StartingPosition();
        state.BoardState.Dice = new[] { 6, 6, 6, 6 };
        return state;
    }

    /// <summary>
    /// Player 1 (White) has two checkers on the bar and no dice rolled yet.
    /// </summary>
    public static BackgammonStateData BarPlusDiceThrow()
    {
        BackgammonStateData state = NewBase();
        PointState[] board = state.BoardState.Board;

        // Player 2 (Black) blocks several of White's entry points.
        board[0]  = new PointState(2, PieceColor.Black);
        // Black has 2+2+2+2+3+2+2, making 15 checkers.
        board[1]  = new PointState(2, PieceColor.Black);
        board[3]  = new PointState(2, PieceColor.Black);
        board[4]  = new PointState(2, PieceColor.Black);
        board[7]  = new PointState(3, PieceColor.Black);
        board[12] = new PointState(2, PieceColor.Black);
        board[23] = new PointState(2, PieceColor.Black);

        // Player 1 (White) remaining pieces on the board.
        board[8]  = new PointState(2, PieceColor.White);
        // White has 13 checkers on the points plus 2 on the bar, making 15.
        board[13] = new PointState(3, PieceColor.White);
        board[16] = new PointState(2, PieceColor.White);
        board[18] = new PointState(2, PieceColor.White);
        board[20] = new PointState(2, PieceColor.White);
        board[21] = new PointState(1, PieceColor.White);
        board[22] = new PointState(1, PieceColor.White);

        // Two White checkers on the bar.
        state.BoardState.Player1State.PiecesOnBar = 2;

        // An empty array, not null, represents "not rolled yet", so consumers can iterate it
        // safely.
        state.BoardState.Dice = Array.Empty<int>();
        return state;
    }

    private static BackgammonStateData NewBase()
    {
        // The current turn is always the local player, so every scene opens on the local client's
        // move.
        BackgammonStateData state = new(
            gameCode: "mock-game",
            player1Id: LocalPlayerId,
            player2Id: OpponentId,
            currentTurnPlayerId: LocalPlayerId);

        // Clear the 24 playable points.
        for (int i = 0; i < 24; i++)
        {
            state.BoardState.Board[i] = new PointState(0, PieceColor.None);
        }

        return state;
    }
}
