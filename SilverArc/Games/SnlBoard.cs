using System;
using System.Collections.Generic;

namespace SilverArc.SnakesAndLadders;

/// <summary>A snake (From = head, To = lower tail) or a ladder (From = bottom, To = higher top).</summary>
public class SnlLink
{
    public int From { get; set; }
    public int To { get; set; }
}

public class SnlBoardDefinition
{
    public List<SnlLink> Snakes { get; set; } = new();
    public List<SnlLink> Ladders { get; set; } = new();
}

/// <summary>
/// Cells 1..100 on a 10x10 grid, row 0 at the bottom, col 0 at the left; numbering snakes back and
/// forth: row 0 runs 1..10 left to right, row 1 runs 11..20 right to left, and so on.
/// </summary>
public static class SnlBoardGenerator
{
    public static (int col, int row) GridPos(int cell)
    {
        int row = (cell - 1) / 10, offset = (cell - 1) % 10;
        return (row % 2 == 0 ? offset : 9 - offset, row);
    }

    public static int CellFromGridPos(int col, int row) =>
        row * 10 + (row % 2 == 0 ? col : 9 - col) + 1;

    /// <summary>
    /// Random snakes and ladders with endpoints on cells 2..99, no cell used twice, and the two ends
    /// of each on different rows. A negative seed draws a fresh one.
    /// </summary>
    public static SnlBoardDefinition GenerateRandom(int snakeCount = 8, int ladderCount = 8, int seed = -1)
    {
        var rng = seed < 0 ? new Random() : new Random(seed);
        var board = new SnlBoardDefinition();
        var used = new HashSet<int>();
        for (int attempt = 0; attempt < 10000 && (board.Snakes.Count < snakeCount || board.Ladders.Count < ladderCount); attempt++)
        {
            int a = rng.Next(2, 100), b = rng.Next(2, 100);
            if ((a - 1) / 10 == (b - 1) / 10 || used.Contains(a) || used.Contains(b))
                continue;
            int low = Math.Min(a, b), high = Math.Max(a, b);
            bool snake = board.Ladders.Count >= ladderCount || (board.Snakes.Count < snakeCount && rng.Next(2) == 0);
            if (snake)
                board.Snakes.Add(new SnlLink { From = high, To = low });
            else
                board.Ladders.Add(new SnlLink { From = low, To = high });
            used.Add(a);
            used.Add(b);
        }
        return board;
    }
}
