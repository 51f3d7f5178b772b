using System;
using System.Linq;

namespace SilverArc.Messages.Ludo;

/// <summary>
/// Lists the legal token moves for the die in <c>CurrentDiceValue</c>. Track: colour ring index k
/// (Yellow 0, Blue 1, Red 2, Green 3) starts on shared cell 13k and walks 51 shared cells
/// (progress 0..50), then its home column 52+5k..56+5k (progress 51..55), then the centre 72
/// (progress 56, reached only by the exact count). A token leaves the base on a 6, or on any number
/// while all its colour's tokens are in the base. Start cells (0, 13, 26, 39) and star cells
/// (8, 21, 34, 47) are safe; landing on opponent tokens elsewhere on the shared track captures them.
/// </summary>
public class LudoGameEngine
{
    private static readonly int[] SafeCells = { 0, 8, 13, 21, 26, 34, 39, 47 };

    /// <summary>All moves of the side to move (<c>CurrentTurnColor</c>).</summary>
    public LudoMove[] GetAvailableMoves(LudoStateData state)
    {
        var color = state?.BoardState?.CurrentTurnColor ?? PlayerColor.None;
        return Enumerable.Range(0, 4).SelectMany(i => GetAvailableMovesForToken(state, color, i)).ToArray();
    }

    public LudoMove[] GetAvailableMovesForToken(LudoStateData state, PlayerColor color, int tokenIndex)
    {
        var none = Array.Empty<LudoMove>();
        var bs = state?.BoardState;
        int ring = (int)color - 1;
        if (bs == null || bs.NeedsRoll || color != bs.CurrentTurnColor || ring is < 0 or > 3)
            return none;
        int die = bs.CurrentDiceValue;
        var tokens = PlayerOf(bs, color)?.Tokens;
        if (die is < 1 or > 6 || tokens == null || tokenIndex < 0 || tokenIndex >= tokens.Length || tokens[tokenIndex] == null)
            return none;

        int from = tokens[tokenIndex].TrackIndex;
        if (from < 0)
        {
            if (die != 6 && !tokens.All(t => (t?.TrackIndex ?? -1) == -1))
                return none;
            return new[] { Move(LudoMoveType.EnterToken, color, tokenIndex, -1, 13 * ring) };
        }

        int progress = Progress(ring, from);
        if (progress == int.MinValue || progress + die > 56)
            return none;
        int to = TrackIndexAt(ring, progress + die);
        bool capture = to < 52 && Array.IndexOf(SafeCells, to) < 0 && new[] { PlayerColor.Yellow, PlayerColor.Blue, PlayerColor.Red, PlayerColor.Green }
            .Any(c => c != color && (PlayerOf(bs, c)?.Tokens?.Any(t => t?.TrackIndex == to) ?? false));
        return new[] { Move(capture ? LudoMoveType.CaptureToken : LudoMoveType.MoveToken, color, tokenIndex, from, to) };
    }

    // Steps from the colour's start cell; -1 for the shared cell just behind the start (only reachable
    // through powers); int.MinValue where the colour's path does not pass.
    private static int Progress(int ring, int trackIndex) => trackIndex switch
    {
        < 52 => (trackIndex - 13 * ring + 53) % 52 - 1,
        72 => 56,
        _ when trackIndex - 52 - 5 * ring is >= 0 and < 5 => 51 + trackIndex - 52 - 5 * ring,
        _ => int.MinValue,
    };

    private static int TrackIndexAt(int ring, int progress) => progress switch
    {
        <= 50 => (13 * ring + progress) % 52,
        <= 55 => 52 + 5 * ring + progress - 51,
        _ => 72,
    };

    private static LudoPlayerState PlayerOf(LudoBoardStateData bs, PlayerColor color) => color switch
    {
        PlayerColor.Yellow => bs.YellowPlayer,
        PlayerColor.Blue => bs.BluePlayer,
        PlayerColor.Red => bs.RedPlayer,
        PlayerColor.Green => bs.GreenPlayer,
        _ => null,
    };

    private static LudoMove Move(LudoMoveType type, PlayerColor color, int token, int from, int to) =>
        new() { MoveType = type, PlayerColor = color, TokenIndex = token, FromTrackIndex = from, ToTrackIndex = to };
}
