using System.Collections.Generic;
using Godot;

namespace Calbemex;

/// <summary>
/// Central cache for the custom FontFiles the Snakes &amp; Ladders cells opt into via
/// <see cref="SnlCell.FontVariant"/>. Loading is done lazily on first request and the
/// resulting <see cref="FontFile"/> is kept in a static dictionary, so every caller
/// shares one FontFile instance per variant.
/// </summary>
internal static class SnlFonts
{
    private static readonly Dictionary<SnlCell.FontVariant, string> Paths = new()
    {
        { SnlCell.FontVariant.Bold, "res://assets/fonts/B Yekan+ Bold.ttf" },
        { SnlCell.FontVariant.Rounded, "res://assets/fonts/B Koodak Bold_0.ttf" },
    };

    private static readonly Dictionary<SnlCell.FontVariant, FontFile> Cache = new();

    /// <summary>
    /// Return the (cached) FontFile for <paramref name="variant"/>. Returns null for
    /// <see cref="SnlCell.FontVariant.Default"/> and falls back to null with a warning
    /// if the path can't be loaded.
    /// </summary>
    public static FontFile Get(SnlCell.FontVariant variant)
    {
        // Null means the caller should keep its default font.
        if (variant == SnlCell.FontVariant.Default) return null;
        if (Cache.TryGetValue(variant, out var cached)) return cached;

        if (!Paths.TryGetValue(variant, out var path))
        {
            GD.PushWarning($"[SnlFonts] No path registered for FontVariant.{variant}, falling back to default.");
            return null;
        }

        var font = GD.Load<FontFile>(path);
        // A failed load is not cached, so every later request for this variant retries the load
        // and warns again.
        if (font == null)
        {
            GD.PushWarning($"[SnlFonts] Failed to load font at '{path}' for variant {variant}.");
            return null;
        }

        // Only successful loads reach the cache, so every caller gets the same FontFile instance
        // for a variant.
        Cache[variant] = font;
        return font;
    }
}
