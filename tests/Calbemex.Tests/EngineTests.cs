/*
 * Checks the move lists of the backgammon and Ludo engines and the Snakes and Ladders board
 * numbering and generator. Each test builds a state with a small helper, asks a fresh engine for
 * its moves and flattens them into one string, so an expected value fixes both which moves appear
 * and in what order. The backgammon cases read White as moving up points 0..23 and Black down,
 * with 32 and 33 as the bars and 30 and 31 as borne off. The Ludo cases read -1 as the base, 0..51
 * as the shared ring and 72 as the centre.
 */
using System.Linq;
using SilverArc.Messages;
using SilverArc.Messages.Ludo;
using SilverArc.SnakesAndLadders;
using Xunit;

namespace Calbemex.Tests;

public class EngineTests
{
    private const PieceColor W = PieceColor.White, B = PieceColor.Black;

    // White ("w", Player 1) or Black ("b") to move with these dice on an otherwise empty board.
    private static BackgammonStateData Bg(bool white, int[] dice, params (int point, int count, PieceColor color)[] points)
    {
        // The last argument picks who moves by player id. The constructor sets up its own
        // checkers, which the loop below wipes so only the listed points hold any.
        var s = new BackgammonStateData("g", "w", "b", white ? "w" : "b");
        for (int i = 0; i < 24; i++)
            s.BoardState.Board[i] = new PointState(0, PieceColor.None);
        // Each tuple replaces one point wholesale; bar counts are not set here, so callers such as
        // BarCheckersEnterFirst set them afterwards.
        foreach (var (p, n, c) in points)
            s.BoardState.Board[p] = new PointState(n, c);
        // Two values for a normal roll; the doubles test passes four equal values instead.
        s.BoardState.Dice = dice;
        return s;
    }

    /// <summary>
    /// Moves stay in engine order. The bearing-off cases show that order is by die, in the order
    /// the dice are given, then by point ascending: dice 6, 2 with White on 18 and 20 give 18/6,
    /// 18/2, 20/2.
    /// </summary>
    private static string Moves(BackgammonStateData s) => string.Join(" ",
        new BackgammonGameEngine().GetAvailableMoves(s).Select(m => $"{m.MoveType}:{m.FromPosition}>{m.ToPosition}/{m.DiceValue}"));

    [Theory]
    [InlineData(true, "BarReentry:32>4/5")]                        // die 3 would enter on 2, held by two Black
    [InlineData(false, "BarReentry:33>21/3 BarReentry:33>19/5")]   // Black enters on 24-die; the White blot is hit
    public void BarCheckersEnterFirst(bool white, string expected)
    {
        var s = Bg(white, new[] { 3, 5 }, (2, 2, B), (10, 2, W), (12, 2, B), (19, 1, W));
        (white ? s.BoardState.Player1State : s.BoardState.Player2State).PiecesOnBar = 1;
        // Both sides also have checkers on the board that could move, so expected strings holding
        // only BarReentry entries show that the bar must be cleared before anything else moves.
        Assert.Equal(expected, Moves(s));
    }

    [Theory]
    [InlineData(2, "")]                     // two Black checkers block point 5
    [InlineData(1, "Normal:0>5/5")]         // a single one is hit
    public void BlockedPointsAndHits(int blackOnFive, string expected) =>
        Assert.Equal(expected, Moves(Bg(true, new[] { 5 }, (0, 1, W), (5, blackOnFive, B))));

    [Theory]
    [InlineData(true, new[] { 18, 20 }, "BearOff:18>30/6 Normal:18>20/2 Normal:20>22/2")]  // exact die (dice 6, 2)
    [InlineData(true, new[] { 20, 22 }, "BearOff:20>30/6 Normal:20>22/2 BearOff:22>30/2")]  // 6 bears off the farthest only
    [InlineData(true, new[] { 10, 20 }, "Normal:10>16/6 Normal:10>12/2 Normal:20>22/2")]   // not all home
    [InlineData(false, new[] { 2, 4 }, "BearOff:4>31/6 Normal:2>0/2 Normal:4>2/2")]        // Black bears off to 31
    public void BearingOff(bool white, int[] points, string expected) =>
        Assert.Equal(expected, Moves(Bg(white, new[] { 6, 2 }, points.Select(p => (p, 1, white ? W : B)).ToArray())));

    [Fact]
    public void DoublesListEachMoveOnce()
    {
        var s = new BackgammonStateData("g", "w", "b", "w");
        s.BoardState.Dice = new[] { 6, 6, 6, 6 };
        // A fresh state keeps the constructor's layout. Four 6s give one entry per distinct
        // from-to move, not one per die, and only checkers on 0, 11 and 16 can use a 6.
        Assert.Equal("Normal:0>6/6 Normal:11>17/6 Normal:16>22/6", Moves(s));
    }

    [Fact]
    public void PartialStatesGiveNoMoves()
    {
        var engine = new BackgammonGameEngine();
        Assert.Empty(engine.GetAvailableMoves(null));
        Assert.Empty(engine.GetAvailableMoves(new BackgammonStateData()));
        // A current turn matching neither "w" nor "b" gives no moves even with dice set.
        var s = new BackgammonStateData("g", "w", "b", "someone-else");
        s.BoardState.Dice = new[] { 1, 2 };
        Assert.Empty(engine.GetAvailableMoves(s));
        s.BoardState.CurrentTurn = "w";
        // With point 0 null the engine skips that point; the call returns normally and no move
        // starts there.
        s.BoardState.Board[0] = null;
        Assert.DoesNotContain(engine.GetAvailableMoves(s), m => m.FromPosition == 0);
    }

    // Yellow to move with the die; tokens given as track indices per colour.
    private static LudoStateData Ludo(int die, int[] yellow, int[] blue = null)
    {
        // A null array leaves that colour with no player state, so a call without blue puts only
        // Yellow on the board. Each token's index is its position in the array.
        static LudoPlayerState P(int[] t) => t == null ? null : new LudoPlayerState
        {
            Tokens = t.Select((x, i) => new LudoTokenState { TokenIndex = i, TrackIndex = x }).ToArray()
        };
        // NeedsRoll false with CurrentDiceValue set means the die counts as already rolled;
        // OtherColoursTrackAndTurnChecks shows NeedsRoll true gives no moves.
        return new LudoStateData
        {
            BoardState = new LudoBoardStateData
            {
                YellowPlayer = P(yellow), BluePlayer = P(blue),
                CurrentTurnColor = PlayerColor.Yellow, NeedsRoll = false, CurrentDiceValue = die
            }
        };
    }

    private static string LudoMoves(LudoStateData s) => string.Join(" ",
        new LudoGameEngine().GetAvailableMoves(s).Select(m => $"{m.MoveType}:{m.PlayerColor}{m.TokenIndex}:{m.FromTrackIndex}>{m.ToTrackIndex}"));

    [Theory]
    [InlineData(3, new[] { -1, -1, -1, -1 }, "EnterToken:Yellow0:-1>0 EnterToken:Yellow1:-1>0 EnterToken:Yellow2:-1>0 EnterToken:Yellow3:-1>0")]
    [InlineData(3, new[] { -1, 5, -1, -1 }, "MoveToken:Yellow1:5>8")]              // a token out: leaving needs a 6
    [InlineData(6, new[] { -1, 5, 72, 72 }, "EnterToken:Yellow0:-1>0 MoveToken:Yellow1:5>11")]
    [InlineData(5, new[] { 48, 50, 51, 72 }, "MoveToken:Yellow0:48>54 MoveToken:Yellow1:50>56 MoveToken:Yellow2:51>4")] // home column 52..56; 51 lies behind the start
    [InlineData(3, new[] { 54, 55, 56, -1 }, "MoveToken:Yellow0:54>72")]           // the centre needs the exact count
    public void YellowMoves(int die, int[] yellow, string expected) =>
        Assert.Equal(expected, LudoMoves(Ludo(die, yellow)));

    [Theory]
    [InlineData(3, 5, "CaptureToken:Yellow0:3>5")]  // plain cell: captured
    [InlineData(3, 8, "MoveToken:Yellow0:3>8")]     // star cell 8 is safe
    [InlineData(9, 13, "MoveToken:Yellow0:9>13")]   // Blue's start cell is safe
    public void CapturesAndSafeCells(int yellow, int blue, string expected) =>
        Assert.Equal(expected, LudoMoves(Ludo(blue - yellow, new[] { yellow, -1, 72, 72 }, new[] { blue, -1, -1, -1 })));

    [Fact]
    public void OtherColoursTrackAndTurnChecks()
    {
        // Blue turns off the ring after cell 11, two before its start, as Yellow does after 50:
        // from 10 a 2 steps to 11 and then 57, and from 60 it steps to 61 and then the centre 72.
        var s = Ludo(2, new[] { 3, -1, -1, -1 }, new[] { 10, 60, -1, -1 });
        s.BoardState.CurrentTurnColor = PlayerColor.Blue;
        var engine = new LudoGameEngine();
        Assert.Equal("MoveToken:Blue0:10>57 MoveToken:Blue1:60>72", LudoMoves(s));  // Blue: start 13, home 57..61
        // Asking for a Yellow token while Blue is to move gives nothing.
        Assert.Empty(engine.GetAvailableMovesForToken(s, PlayerColor.Yellow, 0));
        // Setting NeedsRoll empties the list even though CurrentDiceValue is still 2.
        s.BoardState.NeedsRoll = true;
        Assert.Empty(engine.GetAvailableMoves(s));
        Assert.Empty(engine.GetAvailableMoves(null));
    }

    [Fact]
    public void SnlBoardNumbersRowsBackAndForth()
    {
        // Row 0 runs left to right from cell 1 and row 1 right to left, so cell 11 sits at column
        // 9; the next line checks the reverse mapping for all 100 cells.
        Assert.Equal((0, 0), SnlBoardGenerator.GridPos(1));
        Assert.Equal((9, 1), SnlBoardGenerator.GridPos(11));
        Assert.All(Enumerable.Range(1, 100), c => Assert.Equal(c, SnlBoardGenerator.CellFromGridPos(SnlBoardGenerator.GridPos(c).col, SnlBoardGenerator.GridPos(c).row)));
        // With these arguments the generator gives exactly 8 snakes and 8 ladders. Every snake
        // ends lower than it starts, and every ladder climbs, starting above cell 1 and ending
        // below 100.
        var board = SnlBoardGenerator.GenerateRandom(8, 8, 7);
        Assert.Equal(8, board.Snakes.Count);
        Assert.Equal(8, board.Ladders.Count);
        Assert.All(board.Snakes, l => Assert.True(l.From > l.To));
        Assert.All(board.Ladders, l => Assert.True(l.To > l.From && l.To < 100 && l.From > 1));
    }
}
