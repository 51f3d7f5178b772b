using System.Globalization;
using Godot;
using SilverArc.Unity.Shared;

namespace Calbemex;

/// <summary>
/// Renders a shop catalog price for the currency it is charged in, and looks
/// up the matching player balance and currency name.
/// </summary>
public static class ShopPriceFormatter
{
    public enum CurrencyKind { Coin, Gem, Toman, Usd }

    /// <summary>
    /// A label plus the icon (if any) for one catalog price.
    /// </summary>
    public readonly record struct PriceDisplay(string Text, Texture2D? Icon, CurrencyKind Kind);

    /// <summary>
    /// Loaded once when the class is first used; a missing file leaves the icon null, which
    /// PriceDisplay allows.
    /// </summary>
    private static readonly Texture2D? CoinTexture = GD.Load<Texture2D>("res://assets/ui/icons/ResourceBar_Icon_Gold.png");
    private static readonly Texture2D? GemTexture = GD.Load<Texture2D>("res://assets/ui/icons/ResourceBar_Icon_Gem.png");

    /// <summary>
    /// Formats <paramref name="amount"/> of <paramref name="itemId"/> (the price's ItemId).
    /// Unknown currencies fall back to a bare number with the coin icon.
    /// </summary>
    public static PriceDisplay Format(string itemId, long amount)
    {
        if (itemId == "e5dea54d-c9c3-45a2-b726-d4e6c188d31e")
        {
            // The gem branch must stay ahead of the coin fallback, since any ID not matched above
            // falls through to coins.
            return new PriceDisplay(amount.ToString("N0", CultureInfo.InvariantCulture), GemTexture, CurrencyKind.Gem);
        }

        if (itemId == "36568c54-582f-4387-90d8-3badbd128ed8")
        {
            // Tomans have no icon, so the currency word is appended to the grouped number instead,
            // e.g. 25,000 تومان.
            return new PriceDisplay(amount.ToString("N0", CultureInfo.InvariantCulture) + " تومان", null, CurrencyKind.Toman);
        }

        // USD amounts are integer cents, so show dollars with two decimal places.
        if (itemId == "61a8058a-0617-40d3-a65f-9465e7c01330")
        {
            // Integer cents divided by 100.0 give dollars, so 1999 shows as $19.99; this string
            // uses the current culture, unlike the N0 branches.
            return new PriceDisplay($"${amount / 100.0:F2}", null, CurrencyKind.Usd);
        }

        // Coins (and any unrecognised item ID) fall back to the coin icon + bare number.
        return new PriceDisplay(amount.ToString("N0", CultureInfo.InvariantCulture), CoinTexture, CurrencyKind.Coin);
    }

    /// <summary>
    /// The balance <paramref name="balance"/> holds in <paramref name="itemId"/>'s
    /// currency.
    /// </summary>
    public static long BalanceFor(string itemId, PlayerBalances balance)
    {
        // These IDs and their order must match Format and CurrencyName, or a price would be
        // checked against the wrong purse.
        if (itemId == "e5dea54d-c9c3-45a2-b726-d4e6c188d31e")
        {
            return balance.Gems;
        }

        if (itemId == "36568c54-582f-4387-90d8-3badbd128ed8")
        {
            return balance.Toman;
        }

        // Dollars live in the integer-cents USD purse, matching Usd above.
        if (itemId == "61a8058a-0617-40d3-a65f-9465e7c01330")
        {
            return balance.Usd;
        }

        // An unrecognised ID reads the coin balance, matching the coin fallback in Format and
        // CurrencyName.
        return balance.Coins;
    }

    /// <summary>
    /// The display name of <paramref name="itemId"/>'s currency.
    /// </summary>
    public static string CurrencyName(string itemId)
    {
        if (itemId == "e5dea54d-c9c3-45a2-b726-d4e6c188d31e")
        {
            return "الماس";
        }

        if (itemId == "36568c54-582f-4387-90d8-3badbd128ed8")
        {
            return "تومان";
        }

        if (itemId == "61a8058a-0617-40d3-a65f-9465e7c01330")
        {
            return "دلار";
        }

        // Unknown IDs are named as coins, consistent with the other two lookups.
        return "سکه";
    }
}
