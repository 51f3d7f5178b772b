/*
 * Holds static metadata for Snakes & Ladders powers, keyed by SnlPowerType: name and description
 * pairs, icon resource paths, tint colors and a fixed display order. Lookups fall back instead of
 * throwing: an unknown type gives empty strings, a null icon or white. Icons are loaded lazily
 * through Godot's ResourceLoader and cached per type. AllIcons and the help catalog both walk
 * DisplayOrder, so they list powers in the same sequence.
 */
using System.Collections.Generic;
using Godot;
using SilverArc.Messages;

namespace Calbemex;

/// <summary>
/// Snakes &amp; Ladders power metadata: display names, descriptions,
/// icon textures, and tints.
/// </summary>
public static class SnlPowerCatalog
{
    /// <summary>
    /// Canonical display order.
    /// </summary>
    private static readonly SnlPowerType[] DisplayOrder =
    {
        SnlPowerType.Shield,
        SnlPowerType.Thief,
        SnlPowerType.DoubleDice,
        SnlPowerType.Freeze,
        SnlPowerType.Reverse,
        SnlPowerType.SpeedBoost,
    };

    /// <summary>
    /// Name and description shown for each power; a type missing from this table gets an empty pair
    /// from StringsFor.
    /// </summary>
    private static readonly Dictionary<SnlPowerType, (string Name, string Description)> Strings = new()
    {
        [SnlPowerType.SpeedBoost] = ("سرعت",      "مهرهٔ خودت را ۶ خانه به جلو می‌برد."),
        [SnlPowerType.Reverse]    = ("بازگشت",    "مهرهٔ حریف را ۶ خانه به عقب می‌راند."),
        [SnlPowerType.Freeze]     = ("یخ",         "نوبت بعدی حریف را رد می‌کند."),
        [SnlPowerType.DoubleDice] = ("تاس دوبل",  "نوبت بعد با دو تاس حرکت می‌کنی."),
        [SnlPowerType.Shield]     = ("سپر",       "حمله بعدی بر تو خنثی می‌شود."),
        [SnlPowerType.Thief]      = ("دزد",       "قدرت تصادفی از حریف می‌دزدد."),
    };

    private static readonly Dictionary<SnlPowerType, string> IconPaths = new()
    {
        [SnlPowerType.SpeedBoost] = "res://assets/game/powers/power_speedboost.png",
        [SnlPowerType.Reverse]    = "res://assets/game/powers/power_reverse.png",
        [SnlPowerType.Freeze]     = "res://assets/game/powers/power_freeze.png",
        [SnlPowerType.DoubleDice] = "res://assets/game/powers/power_doubledice.png",
        [SnlPowerType.Shield]     = "res://assets/game/powers/power_shield.png",
        [SnlPowerType.Thief]      = "res://assets/game/powers/power_thief.png",
    };

    /// <summary>
    /// Filled by IconFor on the first successful load of each type.
    /// </summary>
    private static readonly Dictionary<SnlPowerType, Texture2D> IconCache = new();

    public static (string Name, string Description) StringsFor(SnlPowerType type)
    {
        return Strings.TryGetValue(type, out var s) ? s : ("", "");
    }

    public static string NameOf(SnlPowerType type) => StringsFor(type).Name;
    public static string DescriptionOf(SnlPowerType type) => StringsFor(type).Description;

    public static Texture2D IconFor(SnlPowerType type)
    {
        // A cached texture is returned first; a type with no path, or a path the ResourceLoader
        // cannot find, returns null without touching the cache.
        if (IconCache.TryGetValue(type, out var cached)) return cached;
        if (!IconPaths.TryGetValue(type, out var path)) return null;
        if (!ResourceLoader.Exists(path)) return null;
        var tex = GD.Load<Texture2D>(path);
        // Only non-null textures are stored, so an icon that fails to load is tried again on every
        // call.
        if (tex != null) IconCache[type] = tex;
        return tex;
    }

    /// <summary>
    /// Types without a case fall through to white, so callers always get a usable color.
    /// </summary>
    public static Color TintFor(SnlPowerType type) => type switch
    {
        SnlPowerType.Shield     => new Color(0.60f, 0.80f, 1.00f, 1f),
        SnlPowerType.Thief      => new Color(1.00f, 0.55f, 0.55f, 1f),
        SnlPowerType.DoubleDice => new Color(1.00f, 0.85f, 0.35f, 1f),
        SnlPowerType.Freeze     => new Color(0.55f, 0.85f, 1.00f, 1f),
        SnlPowerType.Reverse    => new Color(0.85f, 0.55f, 1.00f, 1f),
        SnlPowerType.SpeedBoost => new Color(1.00f, 0.65f, 0.30f, 1f),
        _                       => Colors.White,
    };

    /// <summary>
    /// Ordered list of all available power icons (Thief next to Shield, etc.).
    /// </summary>
    public static Texture2D[] AllIcons()
    {
        // Icons that fail to load are skipped, so the result has six entries in DisplayOrder order
        // when all are present and fewer when any are missing.
        var list = new List<Texture2D>();
        foreach (var t in DisplayOrder)
        {
            var tex = IconFor(t);
            if (tex != null) list.Add(tex);
        }
        return list.ToArray();
    }

    /// <summary>
    /// SpeedBoost and DoubleDice count as self powers and Freeze, Reverse and Thief as offensive;
    /// Shield matches neither predicate.
    /// </summary>
    public static bool IsSelfPower(SnlPowerType t) =>
        t is SnlPowerType.SpeedBoost or SnlPowerType.DoubleDice;

    public static bool IsOffensivePower(SnlPowerType t) =>
        t is SnlPowerType.Freeze or SnlPowerType.Reverse or SnlPowerType.Thief;

    /// <summary>Help screen catalog built from the metadata above.</summary>
    public static IPowerCatalog HelpCatalog { get; } = new SnlHelpCatalog();

    private sealed class SnlHelpCatalog : IPowerCatalog
    {
        public IReadOnlyList<PowerCatalogEntry> Entries { get; }

        /// <summary>
        /// Runs during the catalog's static initialization, after DisplayOrder, Strings, IconPaths
        /// and IconCache are set, because static initializers run in declaration order and
        /// HelpCatalog is declared after them. It loads every icon up front. Unlike AllIcons, it
        /// keeps an entry with a null icon instead of dropping it, so Entries has exactly one entry
        /// per DisplayOrder item.
        /// </summary>
        public SnlHelpCatalog()
        {
            var entries = new PowerCatalogEntry[DisplayOrder.Length];
            for (int i = 0; i < DisplayOrder.Length; i++)
            {
                var t = DisplayOrder[i];
                var strs = StringsFor(t);
                entries[i] = new PowerCatalogEntry(
                    strs.Name,
                    strs.Description,
                    IconFor(t),
                    TintFor(t)
                );
            }
            Entries = entries;
        }
    }
}
