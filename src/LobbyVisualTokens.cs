using Godot;

namespace Calbemex;

/// <summary>
/// Shared visual chrome for the C# lobby panels.
///
/// Each panel applies one specific colour to surfaces, borders, status text,
/// status badge, and avatar accent. White gets a white card surface and Black
/// a near-black card surface.
///
/// All helpers are pure data, with no scene-tree access.
/// </summary>
public static class LobbyVisualTokens
{
    /// <summary>Six playable colours.</summary>
    public enum PlayerColor { Blue, Green, Red, Yellow, White, Black }

    // ---------- Status text ----------
    public const string ReadyText    = "آماده";      // آماده
    /// <summary>
    /// The trailing character is a single ellipsis code point, not three dots, so string
    /// comparisons against this constant must use the same character.
    /// </summary>
    public const string NotReadyText = "آماده سازی…"; // آماده سازی… (with U+2026 ellipsis)
    public const string EmptySlotText = "منتظر بازیکن…"; // منتظر بازیکن…

    /// <summary>Status badge fill colours — distinct from the player colour map,
    /// because the badge sits inside (or near) the player's colour zone and needs
    /// to avoid colour-on-colour collisions.</summary>
    public static class BadgeColors
    {
        public static readonly Color ReadyFill    = new Color(0.24f, 0.78f, 0.38f, 1f);
        public static readonly Color NotReadyFill = new Color(0.98f, 0.62f, 0.18f, 1f);
        /// <summary>
        /// Only this fill is partly transparent at 0.70 alpha, so an empty slot's badge reads
        /// dimmer than the opaque ready and not-ready badges.
        /// </summary>
        public static readonly Color EmptyFill    = new Color(0.45f, 0.48f, 0.55f, 0.70f);
        public static readonly Color BadgeText    = new Color(1f, 1f, 1f, 1f);
    }

    /// <summary>Foreground colour map for each player colour.</summary>
    public static Color ColorFor(PlayerColor c) => c switch
    {
        PlayerColor.Blue   => new Color(0.33f, 0.78f, 1.00f, 1f),
        PlayerColor.Green  => new Color(0.38f, 0.85f, 0.45f, 1f),
        PlayerColor.Red    => new Color(0.96f, 0.35f, 0.38f, 1f),
        PlayerColor.Yellow => new Color(1.00f, 0.82f, 0.24f, 1f),
        PlayerColor.White  => new Color(0.7529412f, 0.7490196f, 0.7490196f, 1f),
        PlayerColor.Black  => new Color(0.3764706f, 0.4117647f, 0.5372549f, 1f),
        _                  => new Color(0.33f, 0.78f, 1.00f, 1f),
    };

    /// <summary>Only White / Black fill the card; the other
    /// four stay chrome-only.</summary>
    public static bool FillsCard(PlayerColor c) => c == PlayerColor.White || c == PlayerColor.Black;

    /// <summary>Counter-accent border for White / Black cards so the card surface
    /// stays distinguishable from its border. All other colours use
    /// their own foreground colour as the border accent.</summary>
    public static Color BorderAccentFor(PlayerColor c) => c switch
    {
        PlayerColor.White => ColorFor(PlayerColor.Black),
        PlayerColor.Black => ColorFor(PlayerColor.White),
        _ => ColorFor(c),
    };

    /// <summary>Apply a colour to the chrome of a StyleBoxFlat — clones and mutates.
    /// White / Black also set the clone's <c>BgColor</c> so the card surface
    /// becomes the player's own colour.
    /// </summary>
    /// <param name="borderWidthOverride">
    /// When supplied, all four border edges are set to that width after
    /// tinting. Leave <c>null</c> to keep the source StyleBox's border width.
    /// </param>
    public static StyleBoxFlat TintChrome(StyleBoxFlat source, PlayerColor color,
        int? borderWidthOverride = null)
    {
        // Duplicate returns Resource, so the cast is needed; tinting a copy leaves the shared
        // source StyleBox untouched for other panels.
        var clone = (StyleBoxFlat)source.Duplicate();
        // White and Black swap accents here, so a White card gets the Black foreground as its
        // border and stays distinct from its own White fill.
        clone.BorderColor = BorderAccentFor(color);
        if (FillsCard(color))
            clone.BgColor = ColorFor(color);
        // A null override skips this block, so the duplicated edge widths from the source stay as
        // they were.
        if (borderWidthOverride is { } width)
        {
            // All four edges get one width; a zero width removes the border entirely.
            clone.BorderWidthLeft = width;
            clone.BorderWidthTop = width;
            clone.BorderWidthRight = width;
            clone.BorderWidthBottom = width;
        }
        // Callers own the returned clone; each call allocates a new StyleBox.
        return clone;
    }
}
