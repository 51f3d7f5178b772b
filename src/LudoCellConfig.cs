/*
 * Godot resource, registered as a global class, whose exported properties let one board cell's id,
 * grid coordinates, cell type, owner colour and two indices be set in the editor.
 */
using Godot;
using SilverArc.Messages.Ludo;
using System;

namespace Calbemex;


[GlobalClass]
public partial class LudoCellConfig : Resource
{

    [Export]
    public int CellId { get; set; } = 0;
    [Export]
    public int GridX { get; set; } = 0;
    [Export]
    public int GridY { get; set; } = 0;
    [Export]
    public LudoCellType Type { get; set; } = LudoCellType.Track;

    [Export]
    public PlayerColor Owner { get; set; } = PlayerColor.None;

    [Export]
    public int TrackIndex { get; set; } = -1;
    [Export]
    public int CellIndex { get; set; } = 0;
}
