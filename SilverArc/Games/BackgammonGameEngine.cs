using System.Collections.Generic;
using System.Linq;

namespace SilverArc.Messages;

/// <summary>
/// Lists the legal single-checker moves of the player in <c>BoardState.CurrentTurn</c> for the dice
/// still to play. White (Player 1) moves 0 -> 23 and bears off to 30; Black (Player 2) moves 23 -> 0
/// and bears off to 31. Checkers on the bar re-enter first (White on point die-1, Black on 24-die,
/// from 32/33). Bearing off needs every checker in the home board (White 18..23, Black 0..5); the exact
/// die, or a higher one when no checker stands farther from home. A point with two or more opposing
/// checkers is blocked; a single one is hit. Never null, never throws on partial states.
/// </summary>
public class BackgammonGameEngine
{
    public BackgammonMove[] GetAvailableMoves(BackgammonStateData state)
    {
        var bs = state?.BoardState;
        var board = bs?.Board;
        if (board == null || bs.Dice == null || bs.Dice.Length == 0 || string.IsNullOrEmpty(bs.CurrentTurn))
            return System.Array.Empty<BackgammonMove>();

        bool white;
        if (bs.CurrentTurn == state.Player1?.PlayerId) white = true;
        else if (bs.CurrentTurn == state.Player2?.PlayerId) white = false;
        else return System.Array.Empty<BackgammonMove>();

        var mine = white ? PieceColor.White : PieceColor.Black;
        var me = (white ? bs.Player1State : bs.Player2State) ?? new BackgammonPlayerState();
        int dir = white ? 1 : -1;
        bool allHome = Enumerable.Range(0, 24).All(p => Count(board, p, mine) == 0 || (white ? p >= 18 : p <= 5));

        var moves = new List<BackgammonMove>();
        foreach (var d in bs.Dice.Distinct())
        {
            if (d < 1 || d > 6)
                continue;
            if (me.PiecesOnBar > 0)
            {
                int entry = white ? d - 1 : 24 - d;
                if (Open(board, entry, mine))
                    moves.Add(Move(MoveType.BarReentry, white ? 32 : 33, entry, d));
                continue;
            }
            for (int p = 0; p < 24; p++)
            {
                if (Count(board, p, mine) == 0)
                    continue;
                int to = p + dir * d;
                if (to is >= 0 and < 24)
                {
                    if (Open(board, to, mine))
                        moves.Add(Move(MoveType.Normal, p, to, d));
                }
                else if (allHome && (to == 24 || to == -1 || !Enumerable.Range(0, 24).Any(q => (white ? q < p : q > p) && Count(board, q, mine) > 0)))
                {
                    moves.Add(Move(MoveType.BearOff, p, white ? 30 : 31, d));
                }
            }
        }
        return moves.ToArray();
    }

    private static BackgammonMove Move(MoveType type, int from, int to, int die) =>
        new() { MoveType = type, FromPosition = from, ToPosition = to, DiceValue = die };

    private static int Count(PointState[] board, int i, PieceColor color) =>
        i < board.Length && board[i] is { } pt && pt.color == color ? pt.count : 0;

    // Blocked when two or more checkers of the other colour stand there.
    private static bool Open(PointState[] board, int i, PieceColor mine) =>
        i >= board.Length || board[i] is not { count: >= 2 } pt || pt.color == mine || pt.color == PieceColor.None;
}
