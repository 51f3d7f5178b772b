/*
 * Runs a game-selection screen that offers three game cards and turns a card activation into a
 * matchmaking request. On ready it looks up the cards and buttons, subscribes to card, button and
 * matchmaking-failure events, and staggers the entry animations. The shared _isMatchmaking flag
 * and the cards' interactable state are set together when a search starts and cleared together on
 * failure, on error or on the failure event. On success the exit animation is awaited and the
 * scene changes to the waiting room. Back or close cancels an in-flight search and returns home.
 */
using System.Threading.Tasks;
using Godot;

namespace Calbemex;
using SilverArc;

public partial class GameSelectorController : Control
{
    
    // ── Node refs ─────────────────────────────────────────────────────────────────
    private TextureRect _dimOverlay;
    private GameCardController _backgammonCard, _ludoCard, _snakeLadderCard;
    private Button _backBtn, _closeBtn;
 
    /// <summary>
    /// While true, OnCardActivated ignores taps and the back buttons also request a cancel.
    /// </summary>
    private bool _isMatchmaking = false;
 
    public override void _Ready()
    {
        _dimOverlay      = GetNode<TextureRect>("%DimOverlay");
        _backgammonCard  = GetNode<GameCardController>("%BackgammonCard");
        _ludoCard        = GetNode<GameCardController>("%LudoCard");
        _snakeLadderCard = GetNode<GameCardController>("%SnakeLadderCard");
        _backBtn         = GetNode<Button>("%BackButton");
        _closeBtn        = GetNode<Button>("%CloseButton");
 
        // Card activation events
        _backgammonCard.Activated  += OnCardActivated;
        _ludoCard.Activated        += OnCardActivated;
        _snakeLadderCard.Activated += OnCardActivated;
 
        _backBtn.Pressed  += OnBackPressed;
        _closeBtn.Pressed += OnBackPressed;
 
        // The matchmaking service outlives this node, so _ExitTree removes this handler again to
        // keep it from firing after a scene change.
        GameManager.Instance.Matchmaking.MatchmakingFailed += OnMatchmakingFailed;

        // Entry animation
        _dimOverlay.Modulate = new Color(1, 1, 1, 0);
        CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic)
                     .TweenProperty(_dimOverlay, "modulate:a", 1f, 0.35);
 
        // The delays 0, 0.12 and 0.24 seconds make the cards appear one after another in this
        // order.
        _backgammonCard.PlayEntryAnimation(0.0f);
        _ludoCard.PlayEntryAnimation(0.12f);
        _snakeLadderCard.PlayEntryAnimation(0.24f);
    }
 
    public override void _ExitTree()
    {
        GameManager.Instance.Matchmaking.MatchmakingFailed -= OnMatchmakingFailed;
    }
    
    private void OnCardActivated(string gameKey)
    {
        // The flag is only set once StartMatchmakingAsync begins, so any activation after that is
        // dropped until the attempt ends.
        if (_isMatchmaking) return;
        // Fire-and-forget async matchmaking; disable further taps while in flight.
        AsyncSafe.Run(() => StartMatchmakingAsync(gameKey),
            onError: () => { _isMatchmaking = false; if (IsInsideTree()) SetCardsDisabled(false); }, errorTitle: "خطا");
    }
 
    private async Task StartMatchmakingAsync(string gameKey)
    {
        _isMatchmaking = true;
        SetCardsDisabled(true);

        DialogManager.Instance.Toast(StartToastFor(gameKey), ToastType.Info);
        // The lobby gets the game type and the "matchmaking" lobby type before the request is
        // sent.
        GameManager.Instance.Lobby.SetExpectedGameType(gameKey);
        GameManager.Instance.Lobby.SetExpectedLobbyType("matchmaking");
        bool success = await GameManager.Instance.Matchmaking.StartMatchmakingAsync(
            gameKey,
            null);

        // Back navigation can leave the tree during the await, so this node's UI is not touched
        // once it is gone.
        if (!IsInsideTree()) return;
 
        if (success)
        {
            DialogManager.Instance.Toast(SearchingToastFor(gameKey), ToastType.Info);
            await PlayExitAnimation(gameKey);
            // Swap to waiting room scene
            if (!IsInsideTree()) return;
            // The tree is checked again because the awaited exit animation gives back navigation
            // another chance to leave the scene.
            GetTree().ChangeSceneToFile("res://scenes/waiting_room/waiting_room.tscn");
        }
        else
        {
            // The failure path only restores interactivity, because the alert is shown by
            // OnMatchmakingFailed.
            _isMatchmaking = false;
            SetCardsDisabled(false);
            // Error message delivered via MatchmakingFailed event
        }
    }
 
    private async Task PlayExitAnimation(string selectedKey)
    {
        // Non-selected cards fade/slide down
        GameCardController selected = null;
        foreach (var card in AllCards())
        {
            // The selected card is kept apart so its own animation can be awaited. If no card
            // matches the key, only the other cards and the overlay animate.
            if (card.GameKey == selectedKey) { selected = card; continue; }
            card.PlayExitUnselected();
        }
        // The overlay fade is not awaited and runs alongside the card animations.
        CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic)
                     .TweenProperty(_dimOverlay, "modulate:a", 0f, 0.3);
        if (selected != null)
            await selected.PlayExitSelected();
    }
 
    /// <summary>
    /// This is the fixed card order used by both the exit animation and SetCardsDisabled.
    /// </summary>
    private GameCardController[] AllCards() =>
        [_backgammonCard, _ludoCard, _snakeLadderCard];
 
    private void OnMatchmakingFailed(string errorMessage)
    {
        // This resets the same state as the failed-result branch, so either one or both leave the
        // cards usable.
        DialogManager.Instance.ShowAlert("خطا", errorMessage, "باشه", "blue");
        _isMatchmaking = false;
        SetCardsDisabled(false);
    }
 
    private void OnBackPressed()
    {
        if (_isMatchmaking)
            GameManager.Instance.Matchmaking.CancelAsync();
        GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
    }
 
    private void SetCardsDisabled(bool disabled)
    {
        // The flag is inverted here: disabled true makes every card non-interactable.
        foreach (var card in AllCards()) card.SetInteractable(!disabled);
    }

    /// <summary>
    /// Keys other than "Ludo" and "SnakeLadder" get the generic text.
    /// </summary>
    private static string StartToastFor(string gameKey) =>
        gameKey switch
        {
            "Ludo"        => "شروع جستجوی حریف برای منچ...",
            "SnakeLadder" => "شروع جستجوی حریف برای مار و پله...",
            _             => "شروع جستجوی حریف...",
        };

    private static string SearchingToastFor(string gameKey) =>
        gameKey switch
        {
            "Ludo"        => "در حال جستجوی حریف برای منچ...",
            "SnakeLadder" => "در حال جستجوی حریف برای مار و پله...",
            _             => "در حال جستجوی حریف...",
        };
}
