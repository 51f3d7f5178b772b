using System.Collections.Generic;
using Godot;

namespace Calbemex;

/// <summary>
/// Draws the SNAKES &amp; LADDERS board by spawning one
/// <see cref="SnlCell"/> child per cell. Owns no logic — colors and layout
/// are pure functions of <see cref="Style"/>; geometry comes from
/// <see cref="SnlBoardLayout"/>.
/// </summary>
public partial class SnlBoardRenderer : Node2D
{
    private readonly Dictionary<int, SnlCell> _cellByNumber = new();

    /// <summary>Square board edge length in px. Default 800.</summary>
    [Export] public Vector2 BoardSize { get; set; } = new Vector2(800, 800);

    /// <summary>Palette preset. Change at runtime via <see cref="SetStyle"/>.</summary>
    [Export] public SnlBoardStyle Style { get; set; } = SnlBoardStyle.Colorful;

    /// <summary>The cell control for 1..100, or null before Build ran.</summary>
    public SnlCell GetCell(int cellNumber)
        => _cellByNumber.TryGetValue(cellNumber, out var cell) ? cell : null;

    public override void _Ready()
    {
        Build();
    }

    /// <summary>(Re)creates all 100 cell controls for the current BoardSize/Style.</summary>
    public void Build()
    {
        // Clearing first keeps the lookup from pointing at cells about to be freed.
        _cellByNumber.Clear();
        // QueueFree only deletes at frame end, so the old cells stay in the tree beside the new
        // ones until then; every child is freed, not only cells.
        foreach (var child in GetChildren())
        {
            child.QueueFree();
        }

        // With the default 800x800 board each cell is 80x80, and sizes need not be whole pixels.
        float cellW = BoardSize.X / SnlBoardLayout.Cols;
        float cellH = BoardSize.Y / SnlBoardLayout.Rows;

        for (int n = 1; n <= SnlBoardLayout.TotalCells; n++)
        {
            var (_, row) = SnlBoardLayout.GridPos(n);
            // Opposite corner on every cell: neighbours' labels never touch.
            var corner = row % 2 == 0
                ? SnlCell.Corner.TopLeft
                : SnlCell.Corner.BottomRight;
            var cell = new SnlCell
            {
                Name = $"Cell{n:000}",
                CellNumber = n,
                NumberCorner = corner,
                Size = new Vector2(cellW, cellH),
            };
            // The palette depends only on cell number and Style, so SetStyle can repaint in place
            // without rebuilding.
            cell.SetPalette(SnlBoardColors.ForCell(n, Style));

            var center = SnlBoardLayout.CellCenter(n, BoardSize);
            // Position = top-left; size set above keeps Center/Size == that center.
            cell.Position = center - cell.Size * 0.5f;
            // The node is added after it is configured, so its _Ready already sees the final size,
            // palette and position.
            AddChild(cell);
            _cellByNumber[n] = cell;
        }
    }

    /// <summary>Switches palette at runtime; repaints every cell in place.</summary>
    public void SetStyle(SnlBoardStyle style)
    {
        Style = style;
        // Cells created by a later Build pick up the stored Style, because Style is set before the
        // loop.
        foreach (var (number, cell) in _cellByNumber)
        {
            cell.SetPalette(SnlBoardColors.ForCell(number, style));
        }
    }

    /// <summary>Sets the background alpha of every cell.</summary>
    public void SetCellBgAlpha(float alpha)
    {
        // Before Build has run the map is empty and this does nothing; the value is not kept for
        // later cells.
        foreach (var cell in _cellByNumber.Values)
        {
            cell.SetBgAlpha(alpha);
        }
    }

    /// <summary>Sets the frame thickness of every cell.</summary>
    public void SetCellFrameThickness(float thickness)
    {
        foreach (var cell in _cellByNumber.Values)
        {
            cell.SetFrameThickness(thickness);
        }
    }

    /// <summary>Sets the frame alpha of every cell.</summary>
    public void SetCellFrameAlpha(float alpha)
    {
        foreach (var cell in _cellByNumber.Values)
        {
            cell.SetFrameAlpha(alpha);
        }
    }
}
