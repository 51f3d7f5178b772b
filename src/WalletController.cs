using Godot;

namespace Calbemex;

/// <summary>
/// Wallet popup (wallet_panel.tscn): the player's coin, gem, toman and dollar balances, shown from
/// PlayerState at once and again after a fresh balance read. The owner frees it on CloseRequested.
/// </summary>
public partial class WalletController : Control
{
    [Signal] public delegate void CloseRequestedEventHandler();

    private static readonly (string ItemId, string Node)[] Rows =
    {
        (UserService.CoinId, "%CoinLabel"),
        (UserService.GemId, "%GemLabel"),
        (UserService.TomanId, "%TomanLabel"),
        (UserService.UsdId, "%UsdLabel"),
    };

    public override void _Ready()
    {
        GetNode<ScreenTitleBar>("%TitleBar").CloseRequested += () => EmitSignal(SignalName.CloseRequested);

        ShowBalances();
        // PlayerState outlives the popup, so the handler is removed in _ExitTree.
        GameManager.Instance.PlayerState.Changed += ShowBalances;
        // Offline there is no wallet to read; the cached (or debug) balances stay on screen.
        if (GameManager.Instance.IsLoggedIn)
            _ = AsyncSafe.Run(GameManager.Instance.PlayerState.RefreshBalanceAsync);
    }

    public override void _ExitTree()
    {
        GameManager.Instance.PlayerState.Changed -= ShowBalances;
    }

    public override void _Input(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_cancel"))
        {
            EmitSignal(SignalName.CloseRequested);
            GetViewport().SetInputAsHandled();
        }
    }

    private void ShowBalances()
    {
        if (!IsInsideTree()) return;
        var balance = GameManager.Instance.PlayerState.Balance;
        foreach (var (itemId, node) in Rows)
        {
            var price = ShopPriceFormatter.Format(itemId, ShopPriceFormatter.BalanceFor(itemId, balance));
            // Toman and dollar amounts carry their unit in the text; coins and gems get their name.
            GetNode<Label>(node).Text = price.Icon == null
                ? price.Text
                : $"{ShopPriceFormatter.CurrencyName(itemId)}: {price.Text}";
        }
    }
}
