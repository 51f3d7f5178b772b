/*
 * Shows a confirmation for buying one catalog item and reports the player's choice through two
 * signals. _Ready binds the nodes and wires the title bar close and the Cancel button to
 * Cancelled, and the Buy button to Confirmed. Configure must run after _Ready and fills the nodes
 * from the item, its price and the player's balances. Only the first price amount is shown and
 * checked against the balance. The static helpers fall back to defaults instead of failing.
 */
using System.Collections.Generic;
using System.Globalization;
using PlayFab.EconomyModels;
using PlayFab.Json;
using SilverArc.Unity.Shared;
using Godot;

namespace Calbemex;

/// <summary>
/// Purchase confirmation dialog.
/// Renders the catalog item's icon + localized title/description + the
/// (single) virtual currency price + the player's balance before &amp; after
/// the purchase. Emits <see cref="Confirmed"/> on Buy, <see cref="Cancelled"/>
/// on Cancel.
/// </summary>
public partial class PurchaseConfirmDialog : Control
{
    [Signal] public delegate void ConfirmedEventHandler();
    [Signal] public delegate void CancelledEventHandler();

    private TextureRect _productIcon = null!;
    private Label _quantityLabel = null!;
    private Label _titleLabel = null!;
    private Label _descriptionLabel = null!;
    private TextureRect _priceIcon = null!;
    private Label _priceAmount = null!;
    private Label _balanceCurrent = null!;
    private Label _balanceAfter = null!;
    private Button _cancelButton = null!;
    private Button _buyButton = null!;

    public override void _Ready()
    {
        _productIcon = GetNode<TextureRect>("%ProductIcon");
        _quantityLabel = GetNode<Label>("%QuantityLabel");
        _titleLabel = GetNode<Label>("%TitleLabel");
        _descriptionLabel = GetNode<Label>("%DescriptionLabel");
        _priceIcon = GetNode<TextureRect>("%PriceIcon");
        _priceAmount = GetNode<Label>("%PriceAmount");
        _balanceCurrent = GetNode<Label>("%BalanceCurrentLabel");
        _balanceAfter = GetNode<Label>("%BalanceAfterLabel");
        _cancelButton = GetNode<Button>("%CancelButton");
        _buyButton = GetNode<Button>("%BuyButton");

        // Closing from the title bar counts as a cancel, so listeners need to handle only one
        // signal for both ways out.
        GetNode<ScreenTitleBar>("%TitleBar").CloseRequested += () => EmitSignal(SignalName.Cancelled);

        _cancelButton.Pressed += () => EmitSignal(SignalName.Cancelled);
        _buyButton.Pressed += () => EmitSignal(SignalName.Confirmed);
    }

    public void Configure(CatalogItem item, CatalogPrice price, PlayerBalances balance)
    {
        // The title falls back to the Persian word for "product" when neither fa-IR nor NEUTRAL
        // text exists. The description falls back to empty, and the label is then hidden.
        _titleLabel.Text = LocalizedOrEmpty(item.Title, "محصول");
        _descriptionLabel.Text = LocalizedOrEmpty(item.Description, "");
        _descriptionLabel.Visible = !string.IsNullOrEmpty(_descriptionLabel.Text);

        var display = ParseDisplayProperties(item.DisplayProperties);
        // Values are cast with as string, so a non-string JSON value, such as a number, is treated
        // as missing.
        var quantityLabel = display.TryGetValue("quantityLabel", out var ql) ? ql as string : null;
        var iconKey = display.TryGetValue("iconKey", out var ik) ? ik as string : null;
        _productIcon.Texture = LoadIconFor(iconKey, item.Type);
        _quantityLabel.Text = quantityLabel ?? "";
        // Whitespace-only text is still assigned but the label is hidden.
        _quantityLabel.Visible = !string.IsNullOrWhiteSpace(quantityLabel);

        var canBuy = true;
        // With null or empty Amounts, canBuy stays true, so Buy remains enabled beside a "?"
        // price.
        if (price.Amounts is { Count: > 0 })
        {
            var first = price.Amounts[0];
            var pill = ShopPriceFormatter.Format(first.ItemId, first.Amount);
            _priceAmount.Text = pill.Text;
            _priceIcon.Visible = pill.Icon != null;
            if (pill.Icon != null) _priceIcon.Texture = pill.Icon;

            var current = ShopPriceFormatter.BalanceFor(first.ItemId, balance);
            // Example: a balance of 500 and a price of 120 give after = 380 and canBuy true. A
            // price of 600 gives -100, so the after line turns red and Buy is disabled.
            var after = current - first.Amount;
            canBuy = after >= 0;
            _balanceCurrent.Text = "موجودی: " + FormatBalance(first.ItemId, current);
            _balanceAfter.Text = "پس از خرید: " + FormatBalance(first.ItemId, after);
            // A light green tint marks an affordable purchase and a light red tint marks a
            // shortfall.
            _balanceAfter.SelfModulate = canBuy
                ? new Color(0.62f, 0.88f, 0.72f)
                : new Color(1f, 0.45f, 0.45f);
        }
        else
        {
            _priceAmount.Text = "?";
            _priceIcon.Visible = false;
            // The balance labels are hidden only in this branch, and this method never makes them
            // visible.
            _balanceCurrent.Visible = false;
            _balanceAfter.Visible = false;
        }

        _buyButton.Disabled = !canBuy;
        // When the button is disabled, its text switches to an insufficient-balance message.
        _buyButton.Text = canBuy ? "خرید" : "موجودی ناکافی";
    }

    /// <summary>
    /// Format a balance amount for the dialog. Cash is stored in cents,
    /// toman is shown whole, so we format per item.
    /// </summary>
    private static string FormatBalance(string itemId, long amount)
    {
        if (itemId == "61a8058a-0617-40d3-a65f-9465e7c01330")
        {
            // For example, 1234 shows as $12.34 and a shortfall of -150 shows as $-1.50.
            return $"${amount / 100.0:F2}";
        }
        if (itemId == "36568c54-582f-4387-90d8-3badbd128ed8")
        {
            // For example, 25000 shows as "25,000 تومان".
            return amount.ToString("N0", CultureInfo.InvariantCulture) + " تومان";
        }
        // Any other currency id gets plain grouped digits with no symbol.
        return amount.ToString("N0", CultureInfo.InvariantCulture);
    }

    private static string LocalizedOrEmpty(Dictionary<string, string> dict, string fallback)
    {
        if (dict == null) return fallback;
        // fa-IR is tried before NEUTRAL. An entry that is present but empty is skipped, just like
        // a missing one.
        if (dict.TryGetValue("fa-IR", out var fa) && !string.IsNullOrEmpty(fa)) return fa;
        if (dict.TryGetValue("NEUTRAL", out var neutral) && !string.IsNullOrEmpty(neutral)) return neutral;
        return fallback;
    }

    /// <summary>
    /// Resolve a product icon. Prefers the explicit `iconKey` from
    /// displayProperties; if missing, falls back to a small per-item type
    /// default so the dialog is never iconless.
    /// </summary>
    private static Texture2D LoadIconFor(string? iconKey, string? itemType)
    {
        if (!string.IsNullOrEmpty(iconKey))
        {
            // The key becomes a file name in the icons folder, e.g. key gem_pack loads
            // gem_pack.png. If that file does not exist, the type default is used instead.
            var path = $"res://assets/ui/icons/{iconKey}.png";
            if (ResourceLoader.Exists(path))
            {
                return GD.Load<Texture2D>(path);
            }
        }

        // Types other than bundle, store and currency, including null, get the same icon as store.
        return itemType switch
        {
            "bundle" => GD.Load<Texture2D>("res://assets/ui/icons/Icon_ShopIcon_Gold2.png"),
            "store" => GD.Load<Texture2D>("res://assets/ui/icons/Icon_ShopIcon_SpecialChest.png"),
            "currency" => GD.Load<Texture2D>("res://assets/ui/icons/ResourceBar_Icon_Gold.png"),
            _ => GD.Load<Texture2D>("res://assets/ui/icons/Icon_ShopIcon_SpecialChest.png")
        };
    }

    private static Dictionary<string, object> ParseDisplayProperties(object? raw)
    {
        var result = new Dictionary<string, object>();
        if (raw == null) return result;
        try
        {
            // A string is used as JSON text as it is. Every other object, whether a JSON object or
            // not, is serialized first so it can be read back as a dictionary.
            var json = raw switch
            {
                string s => s,
                JsonObject or JsonArray => PlayFabSimpleJson.SerializeObject(raw),
                _ => PlayFabSimpleJson.SerializeObject(raw)
            };
            if (string.IsNullOrWhiteSpace(json)) return result;
            // A null deserialization result yields the empty dictionary, so callers never receive
            // null.
            return PlayFabSimpleJson.DeserializeObject<Dictionary<string, object>>(json)
                   ?? result;
        }
        catch (System.Exception ex)
        {
            // On a parse error the dialog keeps working with no display properties, so it uses the
            // type-default icon and no quantity label.
            GD.PushWarning($"PurchaseConfirmDialog: DisplayProperties parse failed: {ex.Message}");
            return result;
        }
    }
}
