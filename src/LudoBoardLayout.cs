using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using SilverArc.Messages.Ludo; // For PlayerColor

namespace Calbemex;

[GlobalClass]
public partial class LudoBoardLayout : Resource
{
    [Export] public int GridWidth { get; set; } = 15;
    [Export] public int GridHeight { get; set; } = 15;

    // Godot arrays should be typed for Inspector visibility
    [Export] public LudoCellConfig[] Cells { get; set; } = System.Array.Empty<LudoCellConfig>();

    /// <summary>
    /// Helper method to find a specific cell by grid coordinates.
    /// </summary>
    public LudoCellConfig FindByGrid(int x, int y)
    {
        // Returns null when no cell sits at the position; if several share it, the first in Cells
        // wins.
        return System.Linq.Enumerable.FirstOrDefault(Cells, c => c.GridX == x && c.GridY == y);
    }

    /// <summary>
    /// Find a cell by its logical track index.
    /// </summary>
    public LudoCellConfig FindByTrackIndex(int trackIndex)
    {
        // Negative indexes return null before the scan, so no cell is ever matched by a negative
        // track index.
        if (trackIndex < 0) return null;
        return System.Linq.Enumerable.FirstOrDefault(Cells, c => c.TrackIndex == trackIndex);
    }

    /// <summary>
    /// Filter cells by type.
    /// </summary>
    public IEnumerable<LudoCellConfig> Where(LudoCellType type)
    {
        // The result is lazy and reads Cells each time it is enumerated.
        return System.Linq.Enumerable.Where(Cells, c => c.Type == type);
    }

    /// <summary>
    /// Filter cells by type and Owner color.
    /// </summary>
    public IEnumerable<LudoCellConfig> Where(LudoCellType type, PlayerColor owner)
    {
        return System.Linq.Enumerable.Where(Cells, c => c.Type == type && c.Owner == owner);
    }

    /// <summary>
    /// Helper to find a specific start slot config for a player.
    /// </summary>
    public LudoCellConfig FindStartSlot(PlayerColor owner, int cellIndex)
    {
        // Returns null when no start slot matches the owner and index.
        return System.Linq.Enumerable.FirstOrDefault(Cells, c => 
            c.Type == LudoCellType.StartPosition && 
            c.Owner == owner && 
            c.CellIndex == cellIndex);
    }
}
