/*
 * Drives the backgammon match screen by tying two player panels and an inner game view to the
 * shared session, with the local player on the right panel and the opponent on the left. When the
 * match is ready it subscribes to the inner view's buttons, game conclusion and session events,
 * then replays any session start and state already cached. A session start fills the panels with
 * ids, names, avatars, levels and colours and stops both clocks. Each state change highlights the
 * side whose turn it is, and a turn clock restarts only when the turn holder changes. On exit the
 * same handlers are removed.
 */
using System;
using Godot;
using SilverArc.Messages;

namespace Calbemex;

public partial class BackgammonMatchController : MatchSceneBase
{
    private PlayerPanel _leftPanel = null!;
    private PlayerPanel _rightPanel = null!;
    private BackgammonGameController _inner = null!;

    private string _leftPlayerId = "";
    private string _rightPlayerId = "";

    private const float TurnSeconds = 30f;
    /// <summary>
    /// Id of the turn holder whose clock was last started. It is reset to empty on session start,
    /// so the first state naming a non-empty turn counts as a change.
    /// </summary>
    private string _lastTurn = "";

    protected override void OnMatchReady()
    {
        _leftPanel = GetNode<PlayerPanel>("%LeftPanel");
        _rightPanel = GetNode<PlayerPanel>("%RightPanel");
        _inner = GetNode<BackgammonGameController>("%Inner");

        _inner.MenuPressed += OnInnerMenuPressed;
        _inner.ChatPressed += OnInnerChatPressed;
        if (GameManager.Instance != null)
            GameManager.Instance.Backgammon.GameConcluded += OnGameConcluded;

        bool isInGame = GameManager.Instance?.Backgammon.IsInGame ?? false;
        bool hasCurrent = Session?.Current != null;
        bool hasLastStart = Session?.LastSessionStart != null;
        Log.Info("BackgammonMatchController.OnMatchReady isInGame={IsInGame} hasCurrent={HasCurrent} hasLastStart={HasLastStart} overlaysFound={OverlaysFound}",
            new()
            {
                ["IsInGame"] = isInGame,
                ["HasCurrent"] = hasCurrent,
                ["HasLastStart"] = hasLastStart,
                ["OverlaysFound"] = Overlays != null
            });
        // The wait overlay is hidden later, once a start message or state names a current turn.
        if (isInGame) Overlays?.ShowWait();

        base.OnMatchReady();

        if (Session != null)
        {
            Session.SessionStarted += OnSessionStarted;
            Session.StateChanged += OnStateChanged;
            // The cached start is replayed before the cached state because OnStateChanged matches
            // the turn against the ids that OnSessionStarted assigns. In the reverse order,
            // neither panel would match.
            if (Session.LastSessionStart is { } start) OnSessionStarted(start);
            if (Session.Current is { } state) OnStateChanged(state);
        }
    }

    protected override void OnMatchExit()
    {
        if (_inner != null)
        {
            _inner.MenuPressed -= OnInnerMenuPressed;
            _inner.ChatPressed -= OnInnerChatPressed;
        }
        if (GameManager.Instance != null)
            GameManager.Instance.Backgammon.GameConcluded -= OnGameConcluded;
        if (Session != null)
        {
            Session.SessionStarted -= OnSessionStarted;
            Session.StateChanged -= OnStateChanged;
        }
        base.OnMatchExit();
    }

    private void OnInnerMenuPressed() => Overlays?.Menu.Toggle();
    private void OnInnerChatPressed() => Overlays?.Chat.Toggle();
    protected override void SendResign() => GameManager.Instance?.Backgammon.SendResignation();

    public override void LeaveGame()
    {
        GameManager.Instance?.Match.Reset();
        GameManager.Instance?.Backgammon.Leave();
    }

    protected override string MatchGameType => "backgammon";

    protected override PlayerPanel ResolveLocalPanel() => _rightPanel;

    /// <summary>
    /// Every sender name resolves to the left (opponent) panel, and the name itself is not
    /// inspected.
    /// </summary>
    protected override PlayerPanel ResolvePanelBySenderName(string senderName) => _leftPanel;

    protected override IGameView? ResolveGameView() => _inner;

    private void OnSessionStarted(GameSessionStartMessage msg)
    {
        string meId = Session?.LocalPlayerId ?? "";
        // If LocalPlayerId is missing, meId is empty, so meIsP1 is false unless Player1Id is also
        // empty. Player 1 then goes to the left panel.
        bool meIsP1 = msg.Player1Id == meId;

        _leftPlayerId = meIsP1 ? msg.Player2Id : msg.Player1Id;
        _rightPlayerId = meIsP1 ? msg.Player1Id : msg.Player2Id;

        string leftName = meIsP1 ? msg.Player2Name : msg.Player1Name;
        string rightName = meIsP1 ? msg.Player1Name : msg.Player2Name;
        string leftAvatar = meIsP1 ? msg.Player2AvatarConfig : msg.Player1AvatarConfig;
        string rightAvatar = meIsP1 ? msg.Player1AvatarConfig : msg.Player2AvatarConfig;
        int leftLevel = meIsP1 ? msg.Player2Level : msg.Player1Level;
        int rightLevel = meIsP1 ? msg.Player1Level : msg.Player2Level;

        _leftPanel.SetPlayer(_leftPlayerId, leftName, leftAvatar, leftLevel);
        _rightPanel.SetPlayer(_rightPlayerId, rightName, rightAvatar, rightLevel);

        // Player 1 is shown as White and player 2 as Black, whichever side they sit on.
        _leftPanel.SetColor(meIsP1 ? PlayerPanel.PlayerColor.Black : PlayerPanel.PlayerColor.White);
        _rightPanel.SetColor(meIsP1 ? PlayerPanel.PlayerColor.White : PlayerPanel.PlayerColor.Black);

        _leftPanel.StopTurn();
        _rightPanel.StopTurn();

        _lastTurn = "";

        // The wait overlay is hidden here only if the initial state already names a turn.
        // Otherwise the first state change with a turn hides it.
        bool stateReady = !string.IsNullOrEmpty(msg.InitialGameState?.BoardState?.CurrentTurn);
        Log.Info(
            "BackgammonMatchController.OnSessionStarted gameId={GameId} localId={LocalId} p1={P1} p2={P2} hasInitialState={HasInitialState} hasTurn={HasTurn}",
            new()
            {
                ["GameId"] = msg.GameId ?? "",
                ["LocalId"] = meId,
                ["P1"] = msg.Player1Id ?? "",
                ["P2"] = msg.Player2Id ?? "",
                ["HasInitialState"] = msg.InitialGameState != null,
                ["HasTurn"] = stateReady
            });

        if (stateReady) Overlays?.HideWait();
        AudioManager.Instance.PlayMusic("res://assets/audio/music/game_bgm.ogg");
    }

    /// <summary>
    /// Remaining turn time is 30 s minus the time elapsed since the Unix-millisecond TurnStartTime.
    /// A missing or non-positive start, or a start later than the local clock, gives the full 30 s.
    /// For example, a start 12 s ago gives 18 s, and a start 45 s ago is clamped to 0.
    /// </summary>
    private static float ComputeRemainingTurnSeconds(BackgammonStateData? state)
    {
        long start = state?.Timing?.TurnStartTime ?? 0;
        if (start <= 0) return TurnSeconds;
        long elapsedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - start;
        if (elapsedMs < 0) return TurnSeconds;
        return Mathf.Max(0f, TurnSeconds - (float)(elapsedMs / 1000.0));
    }

    /// <summary>
    /// Converts the player's reserve from milliseconds to seconds. A missing map, an empty id or an
    /// absent entry gives 0, and negative values clamp to 0. For example, 4500 ms becomes 4.5 s.
    /// </summary>
    private static float GetReserveSeconds(BackgammonStateData? state, string playerId)
    {
        var map = state?.Timing?.ReserveTimeRemaining;
        if (map == null || string.IsNullOrEmpty(playerId)) return 0f;
        if (!map.TryGetValue(playerId, out int ms)) return 0f;
        return Mathf.Max(0f, ms / 1000f);
    }

    private void OnStateChanged(BackgammonStateData state)
    {
        string currentTurn = state.BoardState?.CurrentTurn ?? "";
        // Both flags are false when the turn is empty or matches neither assigned id.
        bool leftActive = currentTurn == _leftPlayerId;
        bool rightActive = currentTurn == _rightPlayerId;

        _leftPanel.SetActive(leftActive);
        _rightPanel.SetActive(rightActive);

        if (!string.IsNullOrEmpty(currentTurn)) Overlays?.HideWait();

        // Clocks restart only on a turn change, so repeated state updates within the same turn do
        // not reset a running countdown.
        if (currentTurn != _lastTurn)
        {
            _lastTurn = currentTurn;
            float remainingTurn = ComputeRemainingTurnSeconds(state);
            if (leftActive)
            {
                float reserve = GetReserveSeconds(state, _leftPlayerId);
                // The time bank receives both the remaining turn seconds and the full 30 s.
                _leftPanel.SetTimeBank(remainingTurn, TurnSeconds);
                _leftPanel.StartTurn(remainingTurn, reserve);
            }
            if (rightActive)
            {
                float reserve = GetReserveSeconds(state, _rightPlayerId);
                _rightPanel.SetTimeBank(remainingTurn, TurnSeconds);
                _rightPanel.StartTurn(remainingTurn, reserve);
            }
        }
    }

    /// <summary>
    /// Concluded games are forwarded unchanged to the base handler.
    /// </summary>
    private void OnGameConcluded(GameConclusionMessage msg) => HandleGameConcluded(msg);
}
