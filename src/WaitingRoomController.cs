using System;
using Godot;
using SilverArc.Messages;

namespace Calbemex;

/// <summary>
/// The lobby screen (waiting_room.tscn), reached from matchmaking, a sent or accepted friend
/// invite, or a dev quick start. Shows the local player and the opponent as LobbyCards, lets the
/// player ready up, the host force-start and anyone leave, and opens the match scene for the game
/// type once the server starts the session.
/// </summary>
public partial class WaitingRoomController : Control
{
    private LobbyCard _selfCard;
    private LobbyCard _opponentCard;
    private Label _infoLabel;
    private Label _statusLabel;
    private Button _readyBtn;
    private Button _startBtn;
    private Button _leaveBtn;

    /// <summary>
    /// The instance subscribed to; GameManager replaces its Lobby on logout, and _ExitTree must
    /// unsubscribe from the same one.
    /// </summary>
    private LobbyService _lobby;
    private bool _countdown;

    public override void _Ready()
    {
        _selfCard = GetNode<LobbyCard>("%SelfCard");
        _opponentCard = GetNode<LobbyCard>("%OpponentCard");
        _infoLabel = GetNode<Label>("%InfoLabel");
        _statusLabel = GetNode<Label>("%StatusLabel");
        _readyBtn = GetNode<Button>("%ReadyButton");
        _startBtn = GetNode<Button>("%StartButton");
        _leaveBtn = GetNode<Button>("%LeaveButton");

        _readyBtn.Pressed += OnReadyPressed;
        _startBtn.Pressed += OnStartPressed;
        _leaveBtn.Pressed += OnLeavePressed;

        var gm = GameManager.Instance;
        _lobby = gm.Lobby;
        _lobby.LobbyStateUpdated += OnLobbyStateUpdated;
        _lobby.PlayerReadyChanged += OnPlayerReadyChanged;
        _lobby.AllPlayersReady += OnAllPlayersReady;
        _lobby.LobbyDestroyed += OnLobbyDestroyed;
        _lobby.LobbyError += OnLobbyError;
        _lobby.GameSessionStarted += OnGameSessionStarted;
        gm.Matchmaking.MatchmakingFailed += OnMatchmakingFailed;
        gm.Friends.InviteResponseReceived += OnInviteResponse;

        // A dev quick start can begin the session before this scene loads; GameManager parks the
        // start message here.
        if (gm.PendingSessionStart is { } pending)
        {
            gm.PendingSessionStart = null;
            OnGameSessionStarted(pending);
        }
        Render();
    }

    public override void _ExitTree()
    {
        _lobby.LobbyStateUpdated -= OnLobbyStateUpdated;
        _lobby.PlayerReadyChanged -= OnPlayerReadyChanged;
        _lobby.AllPlayersReady -= OnAllPlayersReady;
        _lobby.LobbyDestroyed -= OnLobbyDestroyed;
        _lobby.LobbyError -= OnLobbyError;
        _lobby.GameSessionStarted -= OnGameSessionStarted;
        if (GameManager.Instance == null) return;
        GameManager.Instance.Matchmaking.MatchmakingFailed -= OnMatchmakingFailed;
        GameManager.Instance.Friends.InviteResponseReceived -= OnInviteResponse;
    }

    public override void _Input(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_cancel"))
        {
            OnLeavePressed();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Redraws both cards and the controls from the lobby's latest snapshot.
    /// </summary>
    private void Render()
    {
        if (_lobby.GetSelfPlayer() is { } self) _selfCard.ShowFilled(self);
        else _selfCard.ShowEmpty();
        if (_lobby.GetOtherPlayer() is { } other) _opponentCard.ShowFilled(other);
        else _opponentCard.ShowEmpty();

        var stake = _lobby.CurrentStakeAmount;
        _infoLabel.Text = GameTypeDisplay.GetName(_lobby.CurrentGameType)
            + (stake > 0 ? $" • شرط {GameTypeDisplay.FormatCoins(stake)} سکه" : "");
        UpdateControls();
    }

    private void UpdateControls()
    {
        bool inLobby = _lobby.IsInLobby;
        _readyBtn.Disabled = !inLobby || _countdown;
        _readyBtn.Text = _lobby.IsReady ? "لغو آمادگی" : "آماده‌ام";
        _startBtn.Visible = _lobby.IsHost;
        _startBtn.Disabled = !inLobby || _countdown;
        if (_countdown) return;

        _statusLabel.Text = !inLobby
            ? (GameManager.Instance.Matchmaking.IsMatchmaking ? "در حال جستجوی حریف…" : "در حال ورود به لابی…")
            : _opponentCard.CurrentState == LobbyCard.State.Empty ? "منتظر ورود حریف…"
            : _lobby.IsReady ? "منتظر آماده شدن حریف…"
            : "برای شروع بازی آماده شوید";
    }

    private void OnReadyPressed()
    {
        AudioManager.Instance.PlayUiClick();
        // The card and button follow the server's ready push, not this press.
        _lobby.SetReady(!_lobby.IsReady);
    }

    private void OnStartPressed()
    {
        AudioManager.Instance.PlayUiClick();
        _lobby.ForceStartGame();
    }

    private void OnLeavePressed()
    {
        AudioManager.Instance.PlayUiClick();
        Leave();
    }

    /// <summary>
    /// Leaves the lobby (or stops the search that would have made one) and returns home.
    /// </summary>
    private void Leave()
    {
        if (_lobby.IsInLobby) _lobby.LeaveLobby();
        if (GameManager.Instance.Matchmaking.IsMatchmaking) _ = GameManager.Instance.Matchmaking.CancelAsync();
        GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
    }

    private void OnLobbyStateUpdated(LobbyStateUpdateMessage msg) => Render();

    private void OnPlayerReadyChanged(PlayerReadyUpdateMessage msg)
    {
        foreach (var card in new[] { _selfCard, _opponentCard })
            if (card.TitlePlayerId == msg.TitlePlayerId) card.SetReady(msg.IsReady);
        UpdateControls();
    }

    private void OnAllPlayersReady(AllPlayersReadyMessage msg)
    {
        _countdown = true;
        _statusLabel.Text = $"همه آماده‌اند؛ بازی تا {Math.Ceiling(msg.GameStartCountdown / 1000.0)} ثانیه دیگر شروع می‌شود";
        UpdateControls();
    }

    private void OnLobbyDestroyed(LobbyDestroyedMessage msg)
    {
        // The service clears the lobby only when the id is ours; other lobbies' ends are ignored.
        if (_lobby.IsInLobby) return;
        DialogManager.Instance.Toast("لابی بسته شد", ToastType.Warning);
        GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
    }

    private void OnLobbyError(string error)
    {
        DialogManager.Instance.Toast($"خطای لابی: {error}", ToastType.Error);
        _countdown = false;
        Render();
    }

    private void OnMatchmakingFailed(string error)
    {
        DialogManager.Instance.ShowAlert("خطا", error, "باشه", "blue");
        GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
    }

    /// <summary>
    /// Only the inviter waits for this; a refused or undeliverable invite closes the lobby.
    /// </summary>
    private void OnInviteResponse(FriendInviteResponseMessage response)
    {
        if (response.Status == InviteResponseStatus.Accepted) return;
        DialogManager.Instance.Toast("دعوت شما پذیرفته نشد", ToastType.Warning);
        Leave();
    }

    /// <summary>
    /// The game services pick the session up themselves; this only opens the matching scene,
    /// as GameRestorationService.EnterMatch does for a restored game.
    /// </summary>
    private void OnGameSessionStarted(GameSessionStartMessage msg)
    {
        var scene = msg.GameType?.ToLowerInvariant() switch
        {
            "backgammon" => "res://scenes/game/backgammon/backgammon_match.tscn",
            "ludo" => "res://scenes/game/ludo/ludo_match.tscn",
            "snakesandladders" => "res://scenes/game/snakes_and_ladders/snl_match.tscn",
            _ => null,
        };
        if (scene == null)
        {
            DialogManager.Instance.Toast("این بازی هنوز پشتیبانی نمی‌شود", ToastType.Warning);
            return;
        }
        GetTree().ChangeSceneToFile(scene);
    }
}
