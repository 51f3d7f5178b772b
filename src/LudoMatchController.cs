/*
 * Drives the Ludo match scene. On ready, it looks up the four seat panels, the dice button and the
 * hint bar, builds the seat, turn-timer and dice helpers, and subscribes to five game-service
 * events; on exit, it unsubscribes and detaches the dice. Each restored or updated state goes to
 * the turn timer, the dice, the shield rings and the latest-state field, and then triggers an
 * autopilot step. The autopilot runs in two phases: TryAutoPilotStep picks a pending action and
 * starts the timer, and OnAutoPilotTick checks the turn again before sending a roll or a random
 * move of the local color.
 */
using System;
using Godot;
using SilverArc.Messages;
using SilverArc.Messages.Ludo;

namespace Calbemex;

/// <summary>
/// Controller for the Ludo match scene.
/// </summary>
[ScriptPath("res://scripts/game/ludo/LudoMatchController.cs")]
public partial class LudoMatchController : MatchControllerBase
{
    /// <summary>
    /// Set from GameManager.Instance.Ludo in OnMatchReady and may be null, so nearly every use is
    /// null-guarded.
    /// </summary>
    private LudoGameService _service;
    private LudoSeatManager _seats;
    private LudoTurnTimerBinding _turn;
    private LudoDiceController _dice;
    private LudoPowerHintBar _powerHintBar;

    // Client engine instance used by the autopilot to compute available moves
    private readonly LudoGameEngine _engine = new();
    private readonly Random _rng = new();
    
    // Autopilot local state
    private AutoPilotAction _pendingAction = AutoPilotAction.None;
    /// <summary>
    /// Last snapshot from a restore or an update. The autopilot reads only this field, so it stays
    /// idle until the first state arrives; a session start alone does not set it.
    /// </summary>
    private LudoStateData _latestState = null;
    
    /// <summary>
    /// Seconds the autopilot waits before rolling or moving, passed to AutoPilotTimer.Start.
    /// </summary>
    private const float AutoRollDelaySec = 1.0f;
    private const float AutoMoveDelaySec = 0.8f;

    public PlayerColor MyColor => _seats?.MyColor ?? PlayerColor.NONE;
    public Button DiceButton => _dice?.Button;

    public PlayerPanel LocalPanel => _seats?.LocalPanel;
    /// <summary>
    /// Returns null when seats are not built yet or no seat holds that color.
    /// </summary>
    public PlayerPanel PanelFor(PlayerColor color) =>
        _seats != null && _seats.SeatByColor.TryGetValue(color, out var p) ? p : null;

    public LudoPowerHintBar PowerHintBar => _powerHintBar;
    public LocalPowerDock LocalPowerDock => LocalPanel?.PowerDock;

    // ----- lifecycle -----

    protected override void OnMatchReady()
    {
        base.OnMatchReady();

        // Gather the four seat panels *before* touching _seats so the helpers
        // hand a real reference instead of a partially-initialised field.
        var panelTopLeft     = GetNodeOrNull<PlayerPanel>("%PanelTopLeft");
        var panelTopRight    = GetNodeOrNull<PlayerPanel>("%PanelTopRight");
        var panelBottomLeft  = GetNodeOrNull<PlayerPanel>("%PanelBottomLeft");
        var panelBottomRight = GetNodeOrNull<PlayerPanel>("%PanelBottomRight");
        var diceButton       = GetNodeOrNull<Button>("%ButtonThrowDice");
        _powerHintBar        = GetNodeOrNull<LudoPowerHintBar>("%PowerHintBar");

        _service = GameManager.Instance.Ludo;
        // _seats is built first because the turn binding and the dice controller both receive it.
        _seats   = new LudoSeatManager(panelTopLeft, panelTopRight, panelBottomLeft, panelBottomRight);
        _turn    = new LudoTurnTimerBinding(_seats);
        _dice    = new LudoDiceController(diceButton, _seats, _service);
        // Paired with the Detach call in OnMatchExit.
        _dice.Attach();

        if (_service is not null)
        {
            _service.SessionStarted += OnSessionStarted;
            _service.StateUpdated   += OnStateUpdated;
            _service.TurnChanged    += OnTurnChanged;
            _service.StateRestored  += OnStateRestored;
            _service.GameConcluded  += OnGameConcluded;

            // If we arrived at the scene (e.g. after a reconnect) we may not
            // have a snapshot yet — ask the server for one.
            if (_service.IsInGame)
                _service.RequestGameState();
        }

        // While a game is running, the wait overlay stays up until a session start, restore,
        // update or turn change hides it.
        if (_service?.IsInGame == true)
            ShowWait();
        else
            HideWait();
    }

    protected override void OnMatchExit()
    {
        if (_service is not null)
        {
            // Removes exactly the five handlers added in OnMatchReady, so later service events no
            // longer reach this controller.
            _service.SessionStarted -= OnSessionStarted;
            _service.StateUpdated   -= OnStateUpdated;
            _service.TurnChanged    -= OnTurnChanged;
            _service.StateRestored  -= OnStateRestored;
            _service.GameConcluded  -= OnGameConcluded;
        }
        _dice?.Detach();
        
        base.OnMatchExit();
    }

    protected override void SendResign() => _service?.SendResignation();
    public override void LeaveGame() => _service?.Leave();

    protected override string MatchGameType => "ludo";
    protected override PlayerPanel ResolveLocalPanel() => _seats?.LocalPanel;

    protected override PlayerPanel ResolvePanelBySenderName(string senderName)
    {
        if (_seats == null) return null;
        return _seats.TryGetPanelByName(senderName, out var panel) ? panel : null;
    }

    protected override IPowerCatalog PowerHelpCatalog => LudoPowerCatalog.HelpCatalog;

    // ----- wait overlay -----

    private void ShowWait() => Overlays?.ShowWait();
    private void HideWait() => Overlays?.HideWait();

    // ----- lockstep mirror networking -----

    private void OnSessionStarted(LudoSessionStartMessage msg)
    {
        // Seats come from the session message here; the turn timer is reset, but no state is
        // stored, so the autopilot waits for the first update.
        _seats.SeedFromSession(msg);
        _turn.ResetForNewMatch();
        HideWait();
        AudioManager.Instance.PlayMusic("res://assets/audio/music/game_bgm.ogg");
    }

    private void OnStateRestored(LudoStateData state)
    {
        // A restore rebuilds the seats from the snapshot and resets the turn timer before applying
        // it, unlike a plain update.
        _seats.SeedFromState(state);
        _turn.ResetForNewMatch();
        _turn.ApplyFromState(state);
        _dice.UpdateFromState(state);
        ApplyShieldRings(state);
        HideWait();
        
        // Stored before TryAutoPilotStep because that step reads only _latestState.
        _latestState = state;
        TryAutoPilotStep();
        
        AudioManager.Instance.PlayMusic("res://assets/audio/music/game_bgm.ogg");
    }

    private void OnStateUpdated(LudoStateUpdateMessage msg)
    {
        var state = msg.GameState;
        // An update without a state is dropped, leaving the previous snapshot and UI untouched.
        if (state is null) return;

        _turn.ApplyFromState(state);
        _dice.UpdateFromState(state);
        ApplyShieldRings(state);
        HideWait();
        
        _latestState = state;
        TryAutoPilotStep();
    }

    private void ApplyShieldRings(LudoStateData state)
    {
        var board = state.BoardState;
        foreach (var (color, panel) in _seats.SeatByColor)
        {
            // Looks up the board's player object for this seat's color; a missing player or an
            // unlisted color counts as no shield.
            var hasShield = color switch
            {
                PlayerColor.YELLOW => board.YellowPlayer?.HasShield ?? false,
                PlayerColor.BLUE   => board.BluePlayer?.HasShield ?? false,
                PlayerColor.RED    => board.RedPlayer?.HasShield ?? false,
                PlayerColor.GREEN  => board.GreenPlayer?.HasShield ?? false,
                _                  => false,
            };
            panel.SetShieldActive(hasShield);
        }
    }

    // The dice button is recomputed from the freshest state on every
    // StateUpdate so we don't need to track roll phase here.
    private void OnTurnChanged(TurnChangeMessage msg)
    {
        // No state arrives with a turn change, so the autopilot step reuses the last stored
        // snapshot.
        HideWait();
        TryAutoPilotStep();
    }

    // ========== AUTOPILOT ==========

    protected override void OnAutoPilotEnabled()
    {
        TryAutoPilotStep();
    }

    protected override void OnAutoPilotDisabled()
    {
        _pendingAction = AutoPilotAction.None;
    }

    /// <summary>
    /// Checks local latest state and schedules the next autopilot action if it is our turn.
    /// </summary>
    private void TryAutoPilotStep()
    {
        if (!AutoPilotEnabled) return;
        if (_service == null || _latestState == null) return;
        // A running timer means an action is already scheduled, so repeated events do not restart
        // the delay; a missing timer disables stepping.
        if (AutoPilotTimer == null || AutoPilotTimer.TimeLeft > 0) return;
        
        var myColor = MyColor;
        if (myColor == PlayerColor.NONE) return;
        
        var board = _latestState.BoardState;
        // Only the local color's turn schedules anything.
        if (board.CurrentTurnColor != myColor) return;
        
        // A needed roll takes priority; otherwise a rolled value schedules a move. For example,
        // NeedsRoll false with CurrentDiceValue 4 schedules MakeMove after 0.8 seconds, and a
        // value of 0 schedules nothing.
        if (board.NeedsRoll)
        {
            _pendingAction = AutoPilotAction.RollDice;
            AutoPilotTimer.Start(AutoRollDelaySec);
        }
        else if (board.CurrentDiceValue > 0)
        {
            _pendingAction = AutoPilotAction.MakeMove;
            AutoPilotTimer.Start(AutoMoveDelaySec);
        }
    }

    protected override void OnAutoPilotTick()
    {
        var action = _pendingAction;
        // Cleared first, so each scheduled action is acted on at most once, even when a check
        // below returns early.
        _pendingAction = AutoPilotAction.None;
        
        // Re-verify before sending (in case state changed while waiting/delayed)
        if (!AutoPilotEnabled || _service == null || _latestState == null) return;
        
        var myColor = MyColor;
        if (myColor == PlayerColor.NONE) return;
        
        if (_latestState.BoardState.CurrentTurnColor != myColor) return;
        
        switch (action)
        {
            case AutoPilotAction.RollDice:
                GD.Print($"[AutoPilot] Rolling dice for {myColor}");
                _service.SendDiceRoll(myColor);
                break;
                
            case AutoPilotAction.MakeMove:
                var move = PickRandomMove(_latestState, myColor);
                if (move != null)
                {
                    GD.Print($"[AutoPilot] Moving token {move.TokenIndex} from {move.FromTrackIndex} to {move.ToTrackIndex}");
                    _service.SendTokenMove(move);
                }
                else
                {
                    // Nothing is sent; the next state or turn event calls TryAutoPilotStep again.
                    GD.Print("[AutoPilot] No legal moves — waiting for server auto-skip");
                }
                break;
        }
    }

    /// <summary>
    /// Uses two passes over the engine's moves: it counts those of myColor, then returns the
    /// randomly chosen one among them, so each of our moves is equally likely. With moves [RED,
    /// BLUE, RED, BLUE] for BLUE, mineCount is 2, and Next(2) = 1 returns the last move. It returns
    /// null when the engine gives null, none, or none for our color.
    /// </summary>
    private LudoMove PickRandomMove(LudoStateData state, PlayerColor myColor)
    {
        var moves = _engine.GetAvailableMoves(state);
        if (moves == null || moves.Length == 0) return null;
        
        // Count moves belonging to myColor
        var mineCount = 0;
        foreach (var move in moves)
        {
            if (move.PlayerColor == myColor) mineCount++;
        }
        if (mineCount == 0) return null;
        
        var index = _rng.Next(mineCount);
        var current = 0;
        foreach (var move in moves)
        {
            if (move.PlayerColor == myColor)
            {
                if (current == index) return move;
                current++;
            }
        }
        return null;
    }

    private void OnGameConcluded(GameConclusionMessage msg)
    {
        // Dropping the pending action makes a tick that fires after the game ends do nothing.
        _pendingAction = AutoPilotAction.None;
        HandleGameConcluded(msg);
    }

    /// <summary>
    /// None means no action is scheduled; OnAutoPilotTick ignores it.
    /// </summary>
    private enum AutoPilotAction
    {
        None = 0,
        RollDice = 1,
        MakeMove = 2,
    }
}
