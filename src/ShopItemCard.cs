using Godot;
using PlayFab.EconomyModels;
using PlayFab.Json;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calbemex;

/// <summary>
/// Fortnite-style shop card. Layout (RTL):
///
///   ╔══════════════════════════╗
///   ║  [🔥 ریبون]   [% -25]    ║   ← ribbon (optional) / discount badge
///   ║                          ║
///   ║       [  BIG ICON  ]     ║   ← product artwork
///   ║  ─────────────────────   ║
///   ║  عنوان                   ║
///   ║                          ║
///   ║   1,320 💎               ║   ← price pill (coloured by currency)
///   ║   ̶2̶,̶2̶0̶0̶ 💎              ║   ← optional strikethrough original
///   ║                          ║
///   ║    [ خرید ]               ║
///   ╔══════════════════════════╗
///
/// Card variant is chosen from <c>displayProperties.accent</c>
/// (blue / purple / green); falls back on item type.
/// Price icon + colour follow the item's actual currency.
/// </summary>
public partial class ShopItemCard : PanelContainer
{
	// Persistent top-level nodes (bound via %UniqueName).
	private Label _title;
	private Label _description;
	private Label _quantityLabel;

	// Holder containers that wrap the pills — hidden entirely when
	// empty so their own pill background doesn't show floating alone.
	private PanelContainer _pricePill;
	private CenterContainer _ribbonHolder;
	private Label _ribbonLabel;
	private CenterContainer _discountBadgeHolder;
	private Label _discountLabel;
	private Label _originalPriceLabel;
	private TextureRect _priceIcon;
	private Label _priceLabel;

	private TextureRect _bigIcon;
	private Button _buyButton;

	// Built in `_Ready` and kept as references so the whole card
	// panel's stylebox can be swapped per item.
	private StyleBox _cardBlue;
	private StyleBox _cardPurple;
	private StyleBox _cardGreen;
	private StyleBox _pillYellow;
	private StyleBox _pillPurple;
	private StyleBox _pillGreen;
	private StyleBox _pillBlue;

	// Coin glyph fallback for prices without any amounts.
	private static readonly Texture2D CoinTexture = GD.Load<Texture2D>(
		"res://assets/ui/icons/ResourceBar_Icon_Gold.png");
	private static readonly Texture2D GemTexture =
		GD.Load<Texture2D>("res://assets/ui/icons/ResourceBar_Icon_Gem.png");

	[Signal]
	public delegate void BuyPressedEventHandler();

	/// <summary>
	/// Item and Price are set only by Configure, and stay null until it is called.
	/// </summary>
	public CatalogItem Item { get; private set; }
	public CatalogPrice Price { get; private set; }

	public override void _Ready()
	{
		_title = GetNode<Label>("%Title");
		_description = GetNode<Label>("%Description");
		_quantityLabel = GetNode<Label>("%QuantityLabel");
		_originalPriceLabel = GetNode<Label>("%OriginalPriceLabel");
		_priceIcon = GetNode<TextureRect>("%PriceIcon");
		_priceLabel = GetNode<Label>("%PriceLabel");
		_buyButton = GetNode<Button>("%BuyButton");
		_bigIcon = GetNode<TextureRect>("%ProductIcon");
		_pricePill = GetNode<PanelContainer>("%PricePill");
		_ribbonHolder = GetNode<CenterContainer>("%RibbonHolder");
		_ribbonLabel = GetNode<Label>("%RibbonLabel");
		_discountBadgeHolder = GetNode<CenterContainer>("%DiscountBadgeHolder");
		_discountLabel = GetNode<Label>("%DiscountLabel");

		// The blue card and yellow pill are the scene theme's own styleboxes. They are read here,
		// before Configure adds any override, so the originals stay available when a later item
		// needs them again.
		_cardBlue = GetThemeStylebox("panel");
		_cardPurple = BuildCard(new Color(0.29f, 0.102f, 0.541f, 1.0f),
								 new Color(0.482f, 0.224f, 0.765f, 1.0f));
		_cardGreen = BuildCard(new Color(0.051f, 0.361f, 0.169f, 1.0f),
								new Color(0.122f, 0.663f, 0.322f, 1.0f));

		_pillYellow = _pricePill.GetThemeStylebox("panel");
		_pillPurple = BuildPill(new Color(0.290f, 0.102f, 0.541f, 1.0f),
										new Color(1.00f, 1.00f, 1.00f, 0.45f));
		_pillGreen = BuildPill(new Color(0.102f, 0.51f, 0.243f, 1.0f),
								new Color(0.212f, 0.776f, 0.412f, 1.0f));
		_pillBlue = BuildPill(new Color(0.071f, 0.220f, 0.404f, 1.0f),
							  new Color(0.431f, 0.714f, 1.00f, 1.0f));

		// The signal carries no arguments. Listeners read Item and Price from the card that raised
		// it.
		_buyButton.Pressed += () => EmitSignalBuyPressed();
	}

	/// <summary>
	/// Configure may be called more than once on the same card. Each optional element is shown or
	/// hidden on every call, so a reused card keeps nothing from the previous item. _Ready must
	/// have run first, or every node field is still null.
	/// </summary>
	public void Configure(CatalogItem item, CatalogPrice price)
	{
		Item = item;
		Price = price;

		_title.Text = LocalizedOrEmpty(item.Title);
		var desc = LocalizedOrEmpty(item.Description);
		_description.Text = desc;
		// The description is hidden when empty so it reserves no space in the layout.
		_description.Visible = !string.IsNullOrEmpty(desc);

		var props = ParseDisplayProperties(item.DisplayProperties);
		// The "as string" cast turns non-string JSON values, such as numbers, into null. Those
		// entries are then treated as absent.
		string iconKey = props.TryGetValue("iconKey", out var iKey) ? iKey as string : null;
		string ribbon = props.TryGetValue("ribbon", out var r) ? r as string : null;
		string accent = props.TryGetValue("accent", out var a) ? a as string : null;
		string quantityLabel = props.TryGetValue("quantityLabel", out var q) ? q as string : null;
		string originalPriceText = props.TryGetValue("originalPriceText", out var op) ? op as string : null;
		int discountPercent = TryGetInt(props, "discountPercent");

		// Product icon — use the server-provided iconKey when
		// available, otherwise fall back on a generic icon for the item type.
		_bigIcon.Texture = LoadIconFor(iconKey, item.Type);

		// Ribbon + discount badges — always hidden if no data,
		// so legacy/scalar items read cleanly on the card top.
		if (!string.IsNullOrWhiteSpace(ribbon))
		{
			_ribbonLabel.Text = ribbon;
			_ribbonHolder.Visible = true;
		}
		else
		{
			_ribbonHolder.Visible = false;
		}

		if (discountPercent > 0)
		{
			// For a discount of 25 this shows "٪25-".
			_discountLabel.Text = $"٪{discountPercent}-";
			_discountBadgeHolder.Visible = true;
		}
		else
		{
			_discountBadgeHolder.Visible = false;
		}

		// Quantity subtitle
		if (!string.IsNullOrWhiteSpace(quantityLabel))
		{
			_quantityLabel.Text = quantityLabel;
			_quantityLabel.Visible = true;
		}
		else
		{
			_quantityLabel.Visible = false;
		}

		// Struck-through original price
		if (!string.IsNullOrWhiteSpace(originalPriceText))
		{
			_originalPriceLabel.Text = WithStrikethrough(originalPriceText);
			_originalPriceLabel.Visible = true;
		}
		else
		{
			_originalPriceLabel.Visible = false;
		}

		// Card color variant
		AddThemeStyleboxOverride("panel", ChooseCardStyle(accent, item.Type));

		// With no amounts the pill falls back to the coin icon, the yellow pill and a "?" label,
		// so the card still shows a price slot.
		if (price.Amounts != null && price.Amounts.Count > 0)
		{
			var first = price.Amounts[0];
			var display = ShopPriceFormatter.Format(first.ItemId, first.Amount);

			var kind = display.Kind;
			_pricePill.AddThemeStyleboxOverride(
				"panel",
				PillFor(kind));

			// The icon is hidden when the formatter supplies none, and the previous texture is
			// left in place but invisible.
			_priceIcon.Visible = display.Icon != null;
			if (display.Icon != null)
				_priceIcon.Texture = display.Icon;

			// With several amounts the label lists only the numbers, formatted "N0" in the current
			// culture (1320 and 50 give "1,320 + 50"), while the icon and pill colour still follow
			// only the first amount.
			if (price.Amounts.Count > 1)
			{
				_priceLabel.Text = string.Join(" + ",
					price.Amounts.Select(a => a.Amount.ToString("N0")));
			}
			else
			{
				_priceLabel.Text = display.Text;
			}
		}
		else
		{
			_priceIcon.Texture = CoinTexture;
			_priceIcon.Visible = true;
			_pricePill.AddThemeStyleboxOverride(
				"panel", _pillYellow);
			_priceLabel.Text = "?";
		}

		// Store and currency entries get a disabled button. SetBusy(false) always re-enables the
		// button and restores the buy text, whatever Configure set here.
		bool disabled = item.Type == "store" || item.Type == "currency";
		_buyButton.Disabled = disabled;
		_buyButton.Text = item.Type switch
		{
			"store" => "مشاهده",
			"currency" => "—",
			_ => "خرید"
		};
	}

	/// <summary>Disable the buy button while a buy is in flight.</summary>
	public void SetBusy(bool busy)
	{
		// This overwrites the enabled state and the text set by Configure for this card.
		_buyButton.Disabled = busy;
		_buyButton.Text = busy ? "در حال خرید..." : "خرید";
	}

	/// <summary>
	/// Pick the pill StyleBox that matches the item's currency.
	/// Gems get purple, Tomans get green, USD gets blue,
	/// anything else falls back to yellow.
	/// </summary>
	private StyleBox PillFor(ShopPriceFormatter.CurrencyKind kind) => kind switch
	{
		ShopPriceFormatter.CurrencyKind.Gem => _pillPurple,
		ShopPriceFormatter.CurrencyKind.Toman => _pillGreen,
		ShopPriceFormatter.CurrencyKind.Usd => _pillBlue,
		_ => _pillYellow,
	};

	/// <summary>
	/// Append U+0336 (combining long stroke overlay) after every
	/// source character to produce a strikethrough that works in
	/// any font/language, including RTL Persian.
	/// </summary>
	private static string WithStrikethrough(string text)
	{
		// Each character gains exactly one combining mark, so the result is twice the input
		// length: "120" becomes 6 chars.
		var sb = new StringBuilder(text.Length * 2);
		foreach (char c in text)
		{
			sb.Append(c);
			sb.Append('\u0336');
		}
		return sb.ToString();
	}

	private static int TryGetInt(Dictionary<string, object> props, string key)
	{
		// A missing, null or unparsable value gives 0, which hides the discount badge. Doubles and
		// floats are truncated toward zero, so 25.9 becomes 25.
		if (!props.TryGetValue(key, out var v) || v == null)
			return 0;

		switch (v)
		{
			case int i: return i;
			case long l: return (int)l;
			case double d: return (int)d;
			case float f: return (int)f;
			case string s when int.TryParse(s, out var parsed):
				return parsed;
		}

		return 0;
	}

	private static string LocalizedOrEmpty(Dictionary<string, string> dict)
	{
		if (dict == null) return "";
		// The fa-IR entry wins, and NEUTRAL is used only when fa-IR is missing or empty. If both
		// are empty the result is "", which hides the description.
		if (dict.TryGetValue("fa-IR", out var fa) && !string.IsNullOrEmpty(fa)) return fa;
		if (dict.TryGetValue("NEUTRAL", out var neutral) && !string.IsNullOrEmpty(neutral)) return neutral;
		return "";
	}

	/// <summary>
	/// Map the admin-supplied accent string onto one of the three
	/// coloured card variants already defined in <see cref="_Ready"/>.
	/// Falls back to the item type's default shade when the accent
	/// isn't set or doesn't match a known colour.
	/// </summary>
	private StyleBox ChooseCardStyle(string accent, string itemType)
	{
		// The accent match ignores case, so "Purple" also selects the purple card. A null or
		// unknown accent falls through to the item-type default.
		switch (accent?.ToLowerInvariant())
		{
			case "blue": return _cardBlue;
			case "purple": return _cardPurple;
			case "green": return _cardGreen;
		}

		// Fallback: bundles are purple (high-value looking),
		// store entries are green (new/featured), currency packs
		// stay blue (the classic calbemex browse shade).
		return itemType switch
		{
			"bundle" => _cardPurple,
			"store" => _cardGreen,
			_ => _cardBlue,
		};
	}

	/// <summary>
	/// Resolve an iconKey (sent by the server from DisplayProperties)
	/// to a loadable Texture2D in `assets/ui/icons/`. If the key is
	/// empty or the file can't be found, fall back on an item-type
	/// generic art so the card is never icon-less.
	/// </summary>
	private static Texture2D LoadIconFor(string iconKey, string itemType)
	{
		if (!string.IsNullOrEmpty(iconKey))
		{
			// The iconKey is used verbatim as a file name under the icons folder, with ".png"
			// appended.
			var path = $"res://assets/ui/icons/{iconKey}.png";
			if (ResourceLoader.Exists(path))
				return GD.Load<Texture2D>(path);

			// A missing file only logs a warning, and the type-based art is used instead.
			GD.PushWarning($"ShopItemCard: iconKey '{iconKey}' not found at {path}");
		}

		return itemType switch
		{
			"bundle" => GD.Load<Texture2D>("res://assets/ui/icons/Icon_ShopIcon_Gold2.png"),
			"store" => GD.Load<Texture2D>("res://assets/ui/icons/Icon_ShopIcon_SpecialChest.png"),
			"currency" => GD.Load<Texture2D>("res://assets/ui/icons/ResourceBar_Icon_Gold.png"),
			_ => GD.Load<Texture2D>("res://assets/ui/icons/Icon_ShopIcon_SpecialChest.png"),
		};
	}

	/// <summary>
	/// Deserialise an item's DisplayProperties into a neutral
	/// dictionary. PlayFab's SDK gives us an object (most often a
	/// <see cref="JsonObject"/>), but we can't rely on the exact
	/// concrete type — so we round-trip through JSON text and
	/// deserialise with <see cref="PlayFabSimpleJson"/>.
	///
	/// Returns an empty dictionary on failure so a malformed seed
	/// row can't break the whole card.
	/// </summary>
	private static Dictionary<string, object> ParseDisplayProperties(object raw)
	{
		var empty = new Dictionary<string, object>();
		if (raw == null) return empty;

		try
		{
			string json = raw switch
			{
				string s => s,
				JsonObject => PlayFab.Json.PlayFabSimpleJson.SerializeObject(raw),
				JsonArray => PlayFab.Json.PlayFabSimpleJson.SerializeObject(raw),
				_ => PlayFab.Json.PlayFabSimpleJson.SerializeObject(raw),
			};

			// Blank JSON text yields an empty dictionary, so every display property reads as
			// absent.
			if (string.IsNullOrWhiteSpace(json)) return empty;

			var parsed = PlayFab.Json.PlayFabSimpleJson.DeserializeObject<Dictionary<string, object>>(json);
			// A null deserialisation result is also replaced by the empty dictionary, so callers
			// never receive null.
			return parsed ?? empty;
		}
		catch (System.Exception ex)
		{
			GD.PushWarning($"ShopItemCard: DisplayProperties parse failed: {ex.Message}");
			return empty;
		}
	}

	// Fortnite-style flat card: dark fill, coloured rim,
	// soft drop-shadow beneath so the card feels like it's
	// lifting off the page.
	private static StyleBoxFlat BuildCard(Color bg, Color border)
	{
		return new StyleBoxFlat
		{
			BgColor = bg,
			BorderColor = border,
			CornerRadiusTopLeft = 14,
			CornerRadiusTopRight = 14,
			CornerRadiusBottomLeft = 14,
			CornerRadiusBottomRight = 14,
			BorderWidthTop = 3,
			BorderWidthLeft = 3,
			BorderWidthRight = 3,
			BorderWidthBottom = 3,
			ContentMarginLeft = 14,
			ContentMarginRight = 14,
			ContentMarginTop = 14,
			ContentMarginBottom = 14,
			ShadowColor = new Color(0f, 0f, 0f, 0.35f),
			ShadowSize = 4,
		};
	}

	private static StyleBoxFlat BuildPill(Color bg, Color border)
	{
		return new StyleBoxFlat
		{
			BgColor = bg,
			BorderColor = border,
			CornerRadiusTopLeft = 20,
			CornerRadiusTopRight = 20,
			CornerRadiusBottomLeft = 20,
			CornerRadiusBottomRight = 20,
			BorderWidthTop = 2,
			BorderWidthLeft = 2,
			BorderWidthRight = 2,
			BorderWidthBottom = 2,
			ContentMarginLeft = 14,
			ContentMarginRight = 14,
			ContentMarginTop = 4,
			ContentMarginBottom = 4,
		};
	}
}
