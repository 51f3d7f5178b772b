/*
 * Lists the priced offers of one store and buys them, while the coin and gem labels follow
 * PlayerState through its Changed event from _Ready until _ExitTree. The store is loaded once in
 * the background from _Ready, and the store id it records is sent with every later purchase. A
 * purchase runs from a card's Buy press through the confirm dialog to PurchaseAsync. Until
 * EndPurchase runs, _purchaseInFlight and the card's busy state keep another purchase from
 * starting.
 */
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using PlayFab.EconomyModels;

namespace Calbemex;

/// <summary>
/// The shop (shop.tscn): the store's items as ShopItemCards with the player's coin and gem
/// balances above them. Buy opens a PurchaseConfirmDialog showing the balance before and after;
/// confirming buys through CatalogService, then the balances are read again.
/// </summary>
public partial class ShopController : Control
{
    /// <summary>Friendly id of the PlayFab store the shop lists.</summary>
    private const string StoreFriendlyId = "main_store";

    private static readonly PackedScene ItemCardScene = GD.Load<PackedScene>("res://scenes/shop/shop_item_card.tscn");
    private static readonly PackedScene ConfirmDialogScene = GD.Load<PackedScene>("res://scenes/shop/purchase_confirm_dialog.tscn");

    private GridContainer _itemsGrid;
    private Label _coinLabel;
    private Label _gemLabel;
    /// <summary>
    /// Set from the search result in LoadStoreAsync and passed to CatalogService with each
    /// purchase.
    /// </summary>
    private string _storeId = "";
    /// <summary>
    /// Set when PurchaseAsync begins and cleared by EndPurchase; while it is set, OnBuyPressed
    /// ignores Buy presses on every card.
    /// </summary>
    private bool _purchaseInFlight;

    public override void _Ready()
    {
        _itemsGrid = GetNode<GridContainer>("%ItemsGrid");
        _coinLabel = GetNode<Label>("%CoinLabel");
        _gemLabel = GetNode<Label>("%GemLabel");
        GetNode<ScreenTitleBar>("%TitleBar").CloseRequested += OnClosePressed;

        // Drawn at once from what PlayerState already holds, before the store load has finished.
        ShowBalances();
        GameManager.Instance.PlayerState.Changed += ShowBalances;

        _ = AsyncSafe.Run(LoadStoreAsync, null, "خطا در بارگذاری فروشگاه");
    }

    public override void _ExitTree()
    {
        // PlayerState outlives this screen.
        GameManager.Instance.PlayerState.Changed -= ShowBalances;
    }

    public override void _Input(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_cancel"))
        {
            OnClosePressed();
            GetViewport().SetInputAsHandled();
        }
    }

    private async Task LoadStoreAsync()
    {
        // The balances are needed by the confirm dialog, so they are loaded alongside the store.
        if (GameManager.Instance.IsLoggedIn)
            await GameManager.Instance.PlayerState.EnsureLoadedAsync();
        var store = await GameManager.Instance.Catalog.SearchStoreAsync(StoreFriendlyId);
        // The scene can be changed while the search is awaited; returning here keeps a screen that
        // has left the tree from touching the grid.
        if (!IsInsideTree()) return;

        _storeId = store.StoreId;
        // Only priced items can be bought; the first price option is the one offered.
        var offers = store.Items
            .Select(item => (Item: item, Price: item.PriceOptions?.Prices?.FirstOrDefault()))
            .Where(o => o.Price != null)
            .ToList();

        ListSpawner.Populate<ShopItemCard, (CatalogItem Item, CatalogPrice Price)>(_itemsGrid, ItemCardScene, offers, (card, offer) =>
        {
            card.Configure(offer.Item, offer.Price);
            // The handler captures the card, so the purchase later reads Item and Price from the
            // card and not from the offer list.
            card.BuyPressed += () => OnBuyPressed(card);
        });
        if (offers.Count == 0)
            _itemsGrid.AddChild(new EmptyStateLabel("فعلا محصولی برای فروش نیست"));
    }

    private void OnBuyPressed(ShopItemCard card)
    {
        if (_purchaseInFlight) return;
        AudioManager.Instance.PlayUiClick();

        var dialog = ConfirmDialogScene.Instantiate<PurchaseConfirmDialog>();
        AddChild(dialog);
        // The balance passed here is the one before the purchase; the dialog works out the balance
        // after it.
        dialog.Configure(card.Item, card.Price, GameManager.Instance.PlayerState.Balance);
        dialog.Cancelled += dialog.QueueFree;
        dialog.Confirmed += () =>
        {
            dialog.QueueFree();
            // The dialog is freed before the purchase starts. EndPurchase is also passed to
            // AsyncSafe.Run as its second argument.
            _ = AsyncSafe.Run(() => PurchaseAsync(card), () => EndPurchase(card), "خرید ناموفق");
        };
    }

    private async Task PurchaseAsync(ShopItemCard card)
    {
        _purchaseInFlight = true;
        card.SetBusy(true);
        var result = await GameManager.Instance.Catalog.PurchaseAsync(card.Item, card.Price, _storeId);
        // If the screen was left during the purchase call, no toast or balance refresh follows.
        if (!IsInsideTree()) return;

        if (result.Success)
        {
            DialogManager.Instance.Toast("خرید با موفقیت انجام شد", ToastType.Success);
            // Fires PlayerState.Changed, which redraws the balances.
            await GameManager.Instance.PlayerState.RefreshBalanceAsync();
        }
        else
        {
            DialogManager.Instance.Toast(result.ErrorMessage, ToastType.Error);
        }
        // Checked again because the balance refresh is a second await during which the scene can
        // change.
        if (IsInsideTree()) EndPurchase(card);
    }

    private void EndPurchase(ShopItemCard card)
    {
        _purchaseInFlight = false;
        // The card may have been freed with the screen, so it is checked before SetBusy is called.
        if (GodotObject.IsInstanceValid(card)) card.SetBusy(false);
    }

    private void ShowBalances()
    {
        if (!IsInsideTree()) return;
        var balance = GameManager.Instance.PlayerState.Balance;
        // N0 with the invariant culture groups thousands with commas, so 12345 is shown as 12,345.
        _coinLabel.Text = balance.Coins.ToString("N0", CultureInfo.InvariantCulture);
        _gemLabel.Text = balance.Gems.ToString("N0", CultureInfo.InvariantCulture);
    }

    private void OnClosePressed()
    {
        GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
    }
}
