using System.Collections.Generic;
using Godot;
using SilverArc.Messages.Ludo;

namespace Calbemex;

/// <summary>
/// Maps each <see cref="LudoPowerType"/> to its visual + textual presentation,
/// and exposes prompts for the targeting-mode toasts.
/// </summary>
public static class LudoPowerCatalog
{
    /// <summary>
    /// Shown as toasts while a targeting power waits for the player's choice.
    /// </summary>
    public const string SwapPhase2Hint = "حالا توکن حریف را انتخاب کن.";
    public const string ThiefTargetHint = "روی قدرتی که می‌خواهی بدزدی کلیک کن.";
    public const string FreezeTargetHint = "روی بازیکنی که می‌خواهی فریز کنی کلیک کن.";

    /// <summary>Display order matches the server's enum order.</summary>
    private static readonly LudoPowerType[] DisplayOrder =
    [
        LudoPowerType.Tornado,
        LudoPowerType.Swap,
        LudoPowerType.Shield,
        LudoPowerType.Thief,
        LudoPowerType.DoubleDice,
        LudoPowerType.Freeze,
        LudoPowerType.ReverseCurse,
        LudoPowerType.SpeedBoost,
    ];

    // Persian name + Persian description shown in tooltips.
    private static readonly Dictionary<LudoPowerType, (string Name, string Description)> Strings = new()
    {
        [LudoPowerType.Tornado]    = ("🌀 گردباد", "توکن خود را به خانه‌ای تصادفی منتقل می‌کند."),
        [LudoPowerType.Swap]       = ("🔄 جابجایی", "جای توکن خود را با توکن حریف عوض کن."),
        [LudoPowerType.Shield]     = ("🛡️ سپر", "این پاور خودکار است — اولین حمله‌ی حریف را خنثی می‌کند."),
        [LudoPowerType.Thief]      = ("🦹 دزد", "روی قدرت موردنظر در صندوقچهٔ حریف کلیک کن تا آن را بدزدی."),
        [LudoPowerType.DoubleDice] = ("🎲×۲ تاس دوبل", "در نوبت بعد دو تاس پرتاب می‌شود."),
        [LudoPowerType.Freeze]     = ("❄️ یخ", "نوبت بعدی حریف انتخاب‌شده حذف می‌شود."),
        [LudoPowerType.ReverseCurse] = ("↩️ برگشت", "توکن حریف ۶ خانه به عقب برمی‌گردد."),
        [LudoPowerType.SpeedBoost] = ("⚡ سرعت", "توکن خود را ۶ خانه جلو ببر."),
    };

    // Maps a power enum to the asset path under res://assets/game/powers/.
    private static readonly Dictionary<LudoPowerType, string> IconPaths = new()
    {
        [LudoPowerType.Tornado]    = "res://assets/game/powers/power_tornado.png",
        [LudoPowerType.Swap]       = "res://assets/game/powers/power_swap.png",
        [LudoPowerType.Shield]     = "res://assets/game/powers/power_shield.png",
        [LudoPowerType.Thief]      = "res://assets/game/powers/power_thief.png",
        [LudoPowerType.DoubleDice] = "res://assets/game/powers/power_doubledice.png",
        [LudoPowerType.Freeze]     = "res://assets/game/powers/power_freeze.png",
        [LudoPowerType.ReverseCurse] = "res://assets/game/powers/power_reverse.png",
        [LudoPowerType.SpeedBoost] = "res://assets/game/powers/power_speedboost.png",
    };

    // Process-lifetime cache so each PNG is loaded exactly once.
    private static readonly Dictionary<LudoPowerType, Texture2D> IconCache = new();

    /// <summary>Catalog wrapper used by the in-game help hover strip.</summary>
    public static IPowerCatalog HelpCatalog { get; } = new LudoHelpCatalog();

    // ===== public API =====

    public static (string Name, string Description) StringsFor(LudoPowerType type)
        => Strings.TryGetValue(type, out var v) ? v : ("", "");

    public static string NameOf(LudoPowerType type) => StringsFor(type).Name;

    public static string DescriptionOf(LudoPowerType type) => StringsFor(type).Description;

    /// <summary>
    /// Loads (and caches) the PNG icon for one power. Returns null when the
    /// asset is missing so callers can decide on a fallback presentation.
    /// </summary>
    public static Texture2D IconFor(LudoPowerType type)
    {
        if (IconCache.TryGetValue(type, out var cached)) return cached;
        if (!IconPaths.TryGetValue(type, out var path)) return null;
        // Checked first so a missing file returns null instead of making GD.Load report an error.
        if (!ResourceLoader.Exists(path)) return null;
        var tex = GD.Load<Texture2D>(path);
        if (tex is not null) IconCache[type] = tex;
        return tex;
    }

    /// <summary>
    /// Unlisted powers fall back to white, which leaves an icon's colors unchanged when used as a
    /// modulate tint.
    /// </summary>
    public static Color TintFor(LudoPowerType type) => type switch
    {
        LudoPowerType.Tornado    => new Color(0.75f, 0.90f, 1.00f),
        LudoPowerType.Swap       => new Color(0.45f, 0.95f, 0.85f),
        LudoPowerType.Shield     => new Color(0.60f, 0.80f, 1.00f),
        LudoPowerType.Thief      => new Color(1.00f, 0.55f, 0.55f),
        LudoPowerType.DoubleDice => new Color(1.00f, 0.85f, 0.35f),
        LudoPowerType.Freeze     => new Color(0.55f, 0.85f, 1.00f),
        LudoPowerType.ReverseCurse => new Color(0.85f, 0.55f, 1.00f),
        LudoPowerType.SpeedBoost => new Color(1.00f, 0.65f, 0.30f),
        _                        => Colors.White,
    };

    /// <summary>
    /// Textures of every known power, in display order, skipping any that are
    /// missing from disk. Handy for callers that want to pick a random icon.
    /// </summary>
    public static Texture2D[] AllIcons()
    {
        var list = new List<Texture2D>();
        // Missing icons are skipped, so the result can be shorter than DisplayOrder and its
        // indexes need not match power order.
        foreach (var t in DisplayOrder)
        {
            var icon = IconFor(t);
            if (icon is not null) list.Add(icon);
        }
        return list.ToArray();
    }

    /// <summary>Read-only view of all 8 powers in display order.</summary>
    private sealed class LudoHelpCatalog : IPowerCatalog
    {
        private readonly PowerCatalogEntry[] _entries;

        /// <summary>
        /// Built once when the static HelpCatalog property is first initialized, so icons missing
        /// at that point stay null in the entries.
        /// </summary>
        public LudoHelpCatalog()
        {
            _entries = new PowerCatalogEntry[DisplayOrder.Length];
            for (var i = 0; i < DisplayOrder.Length; i++)
            {
                var p = DisplayOrder[i];
                var (name, desc) = StringsFor(p);
                _entries[i] = new PowerCatalogEntry(name, desc, IconFor(p), TintFor(p));
            }
        }

        public System.Collections.Generic.IReadOnlyList<PowerCatalogEntry> Entries => _entries;
    }
}
