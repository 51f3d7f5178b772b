using Godot;
using SilverArc.Messages.Ludo;

namespace Calbemex;

/// <summary>
/// Shared color palette for the Ludo board. Canonical base color per PlayerColor.
/// Dimmer variants for power-up inventory panels are produced by <see cref="Darken"/>.
/// </summary>
public static class LudoBoardColors
{
    public static readonly Color Yellow  = new("F8E428");
    public static readonly Color Blue    = new("71CDDB");
    public static readonly Color Red     = new("EE2D49");
    public static readonly Color Green   = new("64BC47");
    public static readonly Color Neutral = new("FFFFFF");

    public const float PowerInventoryDarkenFactor = 0.55f;

    /// <summary>
    /// Any value other than the four player colors falls back to white.
    /// </summary>
    public static Color For(PlayerColor color) => color switch
    {
        PlayerColor.Yellow => Yellow,
        PlayerColor.Blue   => Blue,
        PlayerColor.Red    => Red,
        PlayerColor.Green  => Green,
        _                  => Neutral,
    };

    /// <summary>
    /// Alpha is kept as it is. For example, a factor of 0.55 turns a channel of 1.0 into 0.55, and
    /// a factor above 1 can push channels past 1.
    /// </summary>
    public static Color Darken(Color color, float factor) =>
        new(color.R * factor, color.G * factor, color.B * factor, color.A);
}
