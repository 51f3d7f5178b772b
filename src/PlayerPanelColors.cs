using Godot;

namespace Calbemex;

/// <summary>
/// Single source of truth for player colors in the versus UI,
/// looked up by player color index.
/// </summary>
public static class PlayerPanelColors
{
    /// <summary>
    /// Indices outside 0..3 fall back to the cyan of index 0 instead of throwing, so an unexpected
    /// index still gets a visible color.
    /// </summary>
    public static Color For(int colorIndex) => colorIndex switch
    {
        0 => new(0.33f, 0.78f, 1.00f, 1f), // cyan
        1 => new(1.00f, 0.82f, 0.24f, 1f), // gold
        2 => new(0.96f, 0.35f, 0.38f, 1f), // red
        3 => new(0.38f, 0.85f, 0.45f, 1f), // green
        _ => new(0.33f, 0.78f, 1.00f, 1f),
    };
}
