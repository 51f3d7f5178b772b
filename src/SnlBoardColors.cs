/*
 * Maps 1-based board cell numbers to colours. The single-argument ForCell cycles a four-colour
 * palette by cell number. The style overload builds a CellColors set per style: a light/dark
 * checkerboard by grid position for Monochrome, a white tile with palette accents for WhiteFrame,
 * and a palette-coloured tile with darkened and white accents otherwise.
 */
using Godot;
using SilverArc.SnakesAndLadders;
namespace Calbemex
{
    public static class SnlBoardColors
    {
        // Palette colours
        public static readonly Color Yellow = new Color(0.981f, 0.926f, 0.410f, 1.0f);
        public static readonly Color Red    = new Color(0.953f, 0.423f, 0.500f, 1.0f);
        public static readonly Color Blue   = new Color(0.610f, 0.863f, 0.901f, 1.0f);
        public static readonly Color Green  = new Color(0.574f, 0.816f, 0.494f, 1.0f);

        public static readonly Color MonoLight = new Color(0.7529412f, 0.7490196f, 0.7490196f, 1f);
        public static readonly Color MonoDark  = new Color(0.3764706f, 0.4117647f, 0.5372549f, 1f);

        private static readonly Color[] _palette = { Yellow, Red, Blue, Green };
        /// <summary>
        /// Expects cell ≥ 1: cell 1 maps to Yellow, cell 4 to Green, and cell 5 back to Yellow.
        /// </summary>
        public static Color ForCell(int cell) => _palette[(cell - 1) % 4];

        public static CellColors ForCell(int cell, SnlBoardStyle style)
        {
            switch (style)
            {
                case SnlBoardStyle.Monochrome:
                {
                    var (col, row) = SnlBoardLayout.GridPos(cell);
                    // Parity of col + row alternates between neighbouring cells, which gives the
                    // checkerboard pattern.
                    bool isLight = ((col + row) & 1) == 0;
                    Color tile = isLight ? MonoLight : MonoDark;
                    // Content drawn on a tile uses the opposite monochrome shade so it contrasts
                    // with the tile.
                    Color onTile = isLight ? MonoDark : MonoLight;
                    return new CellColors(tile, onTile, onTile, onTile, null);
                }
                case SnlBoardStyle.WhiteFrame:
                {
                    Color frame = ForCell(cell);
                    return new CellColors(Colors.White, frame, Colors.White, Darken(frame), frame);
                }
                default:
                {
                    Color clr = ForCell(cell);
                    return new CellColors(clr, Darken(clr), Colors.White, Darken(clr), null);
                }
            }
        }

        /// <summary>
        /// Darkened(0.30) moves each colour channel 30% of the way toward black.
        /// </summary>
        public static Color Darken(Color c) => c.Darkened(0.30f);
    }
}
