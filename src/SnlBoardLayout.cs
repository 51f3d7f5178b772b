/*
 * Converts cell numbers to pixel positions on a 10x10 board and delegates grid mapping and random
 * board generation to SnlBoardGenerator. Grid row 0 is the bottom row, so CellCenter flips rows
 * into y-down screen coordinates. CellAttachPoint builds on CellCenter to choose, inside the
 * source cell, the inset point that faces the target cell.
 */
using SilverArc.SnakesAndLadders;
namespace Calbemex
{
    public static class SnlBoardLayout
    {
        public const int TotalCells = 100;
        public const int Cols = 10;
        public const int Rows = 10;

        public static (int col, int row) GridPos(int cell) => 
            SnlBoardGenerator.GridPos(cell);

        public static int CellFromGridPos(int col, int row) =>
            SnlBoardGenerator.CellFromGridPos(col, row);

        public static Godot.Vector2 CellCenter(int cell, Godot.Vector2 boardSize)
        {
            var (col, row) = GridPos(cell);
            float cw = boardSize.X / Cols;
            float ch = boardSize.Y / Rows;
            float x = (col + 0.5f) * cw;
            // Example: for a 600x600 board each cell is 60 px; col 2, row 0 gives x = 150 and y =
            // (9 - 0 + 0.5) * 60 = 570, in the bottom row.
            float y = ((Rows - 1) - row + 0.5f) * ch;
            return new Godot.Vector2(x, y);
        }

        public static Godot.Vector2 CellAttachPoint(int fromCell, int toCell, Godot.Vector2 boardSize)
        {
            Godot.Vector2 fc = CellCenter(fromCell, boardSize);
            Godot.Vector2 tc = CellCenter(toCell, boardSize);
            float cw = boardSize.X / Cols;
            float ch = boardSize.Y / Rows;
            // The four candidate points are inset 30% of a cell from each edge, which puts them
            // 20% of a cell from the centre. In a 60 px cell that is ±12 px on each axis.
            float ox = cw * 0.3f;
            float oy = ch * 0.3f;

            var dir = tc - fc;
            // When both centres coincide, such as fromCell equal to toCell, the centre is
            // returned, since a zero vector cannot be normalised.
            if (dir.IsZeroApprox()) return fc;
            dir = dir.Normalized();

            var corners = new[]
            {
                fc + new Godot.Vector2(-cw * 0.5f + ox, -ch * 0.5f + oy),
                fc + new Godot.Vector2(+cw * 0.5f - ox, -ch * 0.5f + oy),
                fc + new Godot.Vector2(+cw * 0.5f - ox, +ch * 0.5f - oy),
                fc + new Godot.Vector2(-cw * 0.5f + ox, +ch * 0.5f - oy)
            };

            // The largest dot product selects the point whose direction from the centre is closest
            // in angle to the target. On ties, the earlier point in array order wins.
            float bestDot = float.MinValue;
            Godot.Vector2 best = corners[0];
            foreach (var c in corners)
            {
                var towardCorner = (c - fc).Normalized();
                float d = dir.Dot(towardCorner);
                if (d > bestDot) { bestDot = d; best = c; }
            }
            return best;
        }

        public static SnlBoardDefinition GenerateRandom(int snakeCount = 8, int ladderCount = 8, int seed = -1)
        {
            return SnlBoardGenerator.GenerateRandom(snakeCount, ladderCount, seed);
        }
    }
}
