/*
 * Drives one Snakes & Ladders match screen. On ready it looks up the four player panels, game
 * view, hint bar and board chrome, wires them to a shared seat manager, and subscribes to the game
 * service's session, state, turn, restore and conclusion events. Each incoming state is cached in
 * _latestState and pushed into the seat highlights, board chrome and game view, then used to
 * decide whether autopilot should roll. OnMatchExit detaches the same handlers. Autopilot works in
 * two stages: TryAutoPilotStep arms the base class timer, and OnAutoPilotTick checks the latest
 * state again before sending a roll.
 */
using Godot;
using SilverArc.Messages;

namespace Calbemex;

/// <summary>
/// Orchestrates a single Snakes &amp; Ladders match.
/// </summary>
public partial class SnlMatchController : MatchControllerBase
{
    private PlayerPanel _panelTopLeft;
    private PlayerPanel _panelTopRight;
    private PlayerPanel _panelBottomLeft;
    private PlayerPanel _panelBottomRight;
    private SnlGameController _game;
    private LudoPowerHintBar _powerHintBar;
    private SnlBoardChrome _chrome;

    protected override string MatchGameType => "snakeLadder";

    /// <summary>
    /// Seconds between arming the autopilot timer in TryAutoPilotStep and OnAutoPilotTick sending
    /// the roll.
    /// </summary>
    private const float AutoRollDelaySec = 1.0f;

    private SnlSeatManager _seats;
    private SnlGameService _service;
    /// <summary>
    /// Last state received from session start, update or restore; both autopilot checks read it,
    /// and while it is null autopilot stays idle.
    /// </summary>
    private SnlStateData _latestState;

    protected override void OnMatchReady()
    {
        base.OnMatchReady();

        _panelTopLeft = GetNode<PlayerPanel>("%PanelTopLeft");
        _panelTopRight = GetNode<PlayerPanel>("%PanelTopRight");
        _panelBottomLeft = GetNode<PlayerPanel>("%PanelBottomLeft");
        _panelBottomRight = GetNode<PlayerPanel>("%PanelBottomRight");
        _game = GetNodeOrNull<SnlGameController>("%Game");
        _powerHintBar = GetNodeOrNull<LudoPowerHintBar>("%PowerHintBar");
        _chrome = GetNodeOrNull<SnlBoardChrome>("%BoardChrome");

        // Without a GameManager, _service and _seats stay null, so every service call and seat
        // lookup below does nothing through the null-conditional operators, and ResolveLocalPanel
        // returns null.
        if (GameManager.Instance != null)
        {
            _service = GameManager.Instance.Snl;
            _seats = new SnlSeatManager(_panelTopLeft, _panelTopRight, _panelBottomLeft, _panelBottomRight);
            _chrome?.BindSeatManager(_seats);
        }

        // All four panels start with inventory interaction switched off, the local bottom-left one
        // included.
        _panelBottomLeft.SetInventoryInteractive(false);
        _panelTopLeft.SetInventoryInteractive(false);
        _panelTopRight.SetInventoryInteractive(false);
        _panelBottomRight.SetInventoryInteractive(false);

        _game?.BindLocalPanel(_panelBottomLeft);
        _game?.BindLocalPowerDock(_panelBottomLeft?.PowerDock);
        _game?.BindSeatManager(_seats);
        _game?.BindHintBar(_powerHintBar);
        // Bottom-left is bound as the local panel above, so only the other three seats are passed
        // as opponents.
        _game?.BindOpponentPanels([_panelTopLeft, _panelTopRight, _panelBottomRight]);

        if (_service != null)
        {
            _service.SessionStarted += OnSessionStarted;
            _service.StateUpdated += OnStateUpdated;
            _service.TurnChanged += OnTurnChanged;
            _service.StateRestored += OnStateRestored;
            _service.GameConcluded += OnGameConcluded;
        }

        // When joining a game already in progress, the wait overlay stays up after the state
        // request until one of the state handlers below hides it.
        if (_service?.IsInGame == true)
        {
            Overlays?.ShowWait();
            _service.RequestGameState();
        }
        else
        {
            Overlays?.HideWait();
        }
    }

    protected override void OnMatchExit()
    {
        if (_service != null)
        {
            _service.SessionStarted -= OnSessionStarted;
            _service.StateUpdated -= OnStateUpdated;
            _service.TurnChanged -= OnTurnChanged;
            _service.StateRestored -= OnStateRestored;
            _service.GameConcluded -= OnGameConcluded;
        }

        base.OnMatchExit();
    }

    protected override void SendResign()
    {
        _service?.SendResignation();
    }

    public override void LeaveGame() => _service?.Leave();

    protected override PlayerPanel ResolveLocalPanel()
    {
        return _seats?.LocalPanel;
    }

    protected override PlayerPanel ResolvePanelBySenderName(string senderName)
    {
        if (_seats == null) return null;
        return _seats.TryGetPanelByName(senderName, out var panel) ? panel : null;
    }

    protected override IPowerCatalog PowerHelpCatalog => SnlPowerCatalog.HelpCatalog;

    private void OnSessionStarted(SnlSessionStartMessage msg)
    {
        _latestState = msg.State;
        // Only session start and restore seed the seats; plain state updates keep the existing
        // seat mapping.
        _seats?.SeedFromSession(msg);
        var active = msg.State.BoardState.CurrentPlayer?.PlayerId;
        _seats?.ApplyTurnActive(active);
        ApplyChromeTurn(active);
        _game?.ApplyState(msg.State);
        Overlays?.HideWait();
        AudioManager.Instance.PlayMusic("res://assets/audio/music/game_bgm.ogg");
        TryAutoPilotStep();
    }

    private void OnStateUpdated(SnlStateUpdateMessage msg)
    {
        _latestState = msg.State;
        var active = msg.State.BoardState.CurrentPlayer?.PlayerId;
        _seats?.ApplyTurnActive(active);
        ApplyChromeTurn(active);
        _game?.ApplyState(msg.State);
        Overlays?.HideWait();
        TryAutoPilotStep();
    }

    private void ApplyChromeTurn(string playerId)
    {
        if (_chrome == null || _seats == null) return;

        // An empty id, or one the seat manager cannot map to a color, clears the highlight by
        // passing -1.
        if (!string.IsNullOrEmpty(playerId) && _seats.TryGetColorForPlayerId(playerId, out var colorIndex))
        {
            _chrome.SetActiveColorIndex(colorIndex);
        }
        else
        {
            _chrome.SetActiveColorIndex(-1);
        }

        _chrome.QueueRedraw();
    }

    private void OnTurnChanged(TurnChangeMessage msg)
    {
        Overlays?.HideWait();
    }

    private void OnStateRestored(SnlStateData state)
    {
        _latestState = state;
        _seats?.SeedFromState(state);
        var active = state.BoardState.CurrentPlayer?.PlayerId;
        _seats?.ApplyTurnActive(active);
        ApplyChromeTurn(active);
        _game?.ApplyState(state);
        Overlays?.HideWait();
        AudioManager.Instance.PlayMusic("res://assets/audio/music/game_bgm.ogg");
        TryAutoPilotStep();
    }

    protected override void OnAutoPilotEnabled()
    {
        TryAutoPilotStep();
    }

    private void TryAutoPilotStep()
    {
        if (!AutoPilotEnabled) return;
        if (_service == null || _latestState == null) return;
        // A running timer means a roll is already scheduled, so repeated updates return here
        // instead of restarting the countdown.
        if (AutoPilotTimer == null || AutoPilotTimer.TimeLeft > 0) return;

        var mePlayer = GameManager.Instance?.MyTitlePlayerId ?? "";
        if (string.IsNullOrEmpty(mePlayer)) return;

        var bs = _latestState.BoardState;
        if (!bs.NeedsRoll) return;
        if (bs.CurrentPlayer?.PlayerId != mePlayer) return;

        AutoPilotTimer.Start(AutoRollDelaySec);
    }

    protected override void OnAutoPilotTick()
    {
        // The conditions are checked again on the tick because the state may have changed during
        // the delay, for example an update that makes it another player's turn.
        if (!AutoPilotEnabled || _service == null || _latestState == null) return;

        var mePlayer = GameManager.Instance?.MyTitlePlayerId ?? "";
        if (string.IsNullOrEmpty(mePlayer)) return;
        if (_latestState.BoardState.CurrentPlayer?.PlayerId != mePlayer) return;
        if (!_latestState.BoardState.NeedsRoll) return;

        GD.Print($"[SnlAutoPilot] Rolling for {mePlayer}");
        _service.SendRoll();
    }

    private void OnGameConcluded(GameConclusionMessage msg)
    {
        HandleGameConcluded(msg);
    }
}
