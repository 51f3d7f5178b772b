/*
 * Draws the Ludo board from server state snapshots and turns local clicks into move and power
 * requests. Every snapshot that arrives through a service event goes to Apply. Apply stores it and
 * redraws the dice, tokens, power cells, panel inventories and local dock. It also compares the
 * snapshot with the previous one to choose animations and toasts, then cancels any pending
 * selection. A click on a token, cell, inventory slot or panel either picks a move, checked
 * against the engine's legal moves and sent through the service, or steps through a one-at-a-time
 * power targeting flow held in the _pending fields. Token screen positions come from track
 * indices: -1 is a start slot, 72 is the center, and 0–51 is the shared main track.
 */
using System.Linq;
using System.Text.Json;
using Godot;
using SilverArc.Messages;

namespace Calbemex;

public partial class LudoGameController : Godot.Control
{
    /// <summary>
    /// Resolved relative to this node in _Ready. If a node is missing, its field stays null and the
    /// drawing tied to it is skipped.
    /// </summary>
    [Export] public NodePath BoardPath { get; set; } = "Board";
    [Export] public NodePath DiceVisualPath { get; set; } = "DiceVisual";

    /// <summary>
    /// Used only to list the legal moves for a clicked token against the last snapshot. The chosen
    /// move is sent to the service and is not applied locally.
    /// </summary>
    private readonly SilverArc.Messages.Ludo.LudoGameEngine _engine = new();

    /// <summary>
    /// All four are resolved once in _Ready and may stay null, so nearly every method checks them
    /// before use. _match is the nearest LudoMatchController ancestor.
    /// </summary>
    private LudoGameService _service;
    private LudoMatchController _match;
    private LudoBoard _board;
    private LudoDice _diceVisual;

    /// <summary>
    /// Last snapshot passed to Apply. It is null until the first one arrives, and input handlers
    /// ignore clicks until then.
    /// </summary>
    private SilverArc.Messages.Ludo.LudoStateData _state;
    /// <summary>
    /// Movement selection. _selectedMoves holds the engine's moves for _selectedToken. It is reset
    /// to an empty array rather than null, so the Length check in OnCellClicked never needs a null
    /// test.
    /// </summary>
    private LudoToken _selectedToken;
    private SilverArc.Messages.Ludo.LudoMove[] _selectedMoves = System.Array.Empty<SilverArc.Messages.Ludo.LudoMove>();
    /// <summary>
    /// False until the first RenderTokens pass completes. The first snapshot therefore places
    /// tokens instantly instead of animating them from their scene positions.
    /// </summary>
    private bool _initialRenderDone;
    /// <summary>
    /// Gates DiffInventoryFeedback so the first snapshot only records counts and shows no gain
    /// feedback.
    /// </summary>
    private bool _initialInventoryRecorded;
    /// <summary>
    /// Set by TrySubscribePanels. The dock has its own flag because it is hooked independently of
    /// the four panels.
    /// </summary>
    private bool _panelsSubscribed;
    private bool _dockSubscribed;

    // One-in-flight power selection (None at rest).
    private SilverArc.Messages.Ludo.LudoPowerType _pendingPower;
    /// <summary>
    /// Own token picked in the first Swap step. Null means the next token click picks the own
    /// token; a value means it picks the opponent token.
    /// </summary>
    private int? _pendingSwapOwnTokenIndex;
    /// <summary>
    /// -1 means none. It is set when SpeedBoost is sent and is deliberately left alone by
    /// ClearPowerActivation, so the later snapshot that moves that token plays the trail.
    /// RenderPlayerTokens then resets it.
    /// </summary>
    private int _pendingSpeedBoostTokenIndex = -1;
    /// <summary>
    /// Color and slot that started the pending power. BeginPowerActivationFromPanel compares
    /// against it so that clicking the same slot again cancels the activation.
    /// </summary>
    private (SilverArc.Messages.Ludo.PlayerColor color, int slot)? _pendingPowerSource;

    // Last known per-token state, used to detect capture transitions.
    private readonly System.Collections.Generic.Dictionary<(SilverArc.Messages.Ludo.PlayerColor, int), SilverArc.Messages.Ludo.LudoTokenState> _prevTokens = new();

    // Inventory count per color, so we can detect "+1 power acquired" transitions.
    private readonly System.Collections.Generic.Dictionary<SilverArc.Messages.Ludo.PlayerColor, int> _prevInventoryCount = new();

    // FX scenes for imperative power animations.
    private static readonly PackedScene PowerFxScene = GD.Load<PackedScene>("res://scenes/shared/power_fx.tscn");
    /// <summary>
    /// Loaded once, when the type initializes, and instanced per effect.
    /// </summary>
    private static readonly PackedScene AuraFxScene = GD.Load<PackedScene>("res://scenes/shared/aura_fx.tscn");
    private static readonly PackedScene TrailFxScene = GD.Load<PackedScene>("res://scenes/shared/trail_fx.tscn");

    /// <summary>
    /// At most one frozen aura per color. A key's presence means the aura node exists, which is how
    /// UpdateFrozenAuras detects on/off flips.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<SilverArc.Messages.Ludo.PlayerColor, AuraFx> _activeAuras = new();

    /// <summary>
    /// Hooks board input and the service's state events. Panel and dock events are hooked later in
    /// TrySubscribePanels, because the panels may not be available yet.
    /// </summary>
    public override void _Ready()
    {
        _service = GameManager.Instance.Ludo;
        _board = GetNodeOrNull<LudoBoard>(BoardPath);
        _diceVisual = GetNodeOrNull<LudoDice>(DiceVisualPath);
        _match = FindMatchController();

        if (_board != null)
        {
            foreach (var token in _board.AllTokens())
                token.Clicked += OnTokenClicked;
            foreach (var cell in _board.AllCells())
                cell.Clicked += OnCellClicked;
            _board.Resized += OnBoardResized;
        }

        if (_service != null)
        {
            _service.StateUpdated += OnStateUpdated;
            _service.StateRestored += OnStateRestored;
            _service.TurnChanged += OnTurnChanged;
            _service.SessionStarted += OnSessionStarted;
        }
    }

    /// <summary>
    /// Detaches the handlers attached in _Ready and the hint bar cancel handler, so the service and
    /// board stop calling into this node after it leaves the tree.
    /// </summary>
    public override void _ExitTree()
    {
        if (_service != null)
        {
            _service.StateUpdated -= OnStateUpdated;
            _service.StateRestored -= OnStateRestored;
            _service.TurnChanged -= OnTurnChanged;
            _service.SessionStarted -= OnSessionStarted;
        }

        if (_board != null)
        {
            foreach (var token in _board.AllTokens())
                token.Clicked -= OnTokenClicked;
            foreach (var cell in _board.AllCells())
                cell.Clicked -= OnCellClicked;
            _board.Resized -= OnBoardResized;
        }

        if (_match?.PowerHintBar != null)
            _match.PowerHintBar.CancelPressed -= OnHintBarCancelPressed;
    }

    /// <summary>
    /// Cancel on the hint bar drops only the pending power, not the movement selection.
    /// </summary>
    private void OnHintBarCancelPressed()
    {
        ClearPowerActivation();
    }

    /// <summary>
    /// Session start, state updates and restores all funnel into Apply, so a snapshot is rendered
    /// the same way whatever its source.
    /// </summary>
    private void OnSessionStarted(SilverArc.Messages.LudoSessionStartMessage msg)
    {
        Apply(msg.InitialGameState);
    }

    private void OnStateUpdated(SilverArc.Messages.LudoStateUpdateMessage msg)
    {
        Apply(msg.GameState);
    }

    private void OnStateRestored(SilverArc.Messages.Ludo.LudoStateData state)
    {
        Apply(state);
    }

    /// <summary>
    /// Turn handling itself comes from state snapshots. This only reports that the finished turn
    /// left dice values unused.
    /// </summary>
    private void OnTurnChanged(SilverArc.Messages.TurnChangeMessage msg)
    {
        if (msg.UnusedDice != null && msg.UnusedDice.Length > 0)
            DialogManager.Instance.Toast("حرکتی نیست", ToastType.Info);
    }

    /// <summary>
    /// The main render pass for one snapshot. The order matters: the old double-dice flag is read
    /// before _state is replaced, inventories are drawn before gains are compared, and pending
    /// selections are cleared only after everything is drawn.
    /// </summary>
    private void Apply(SilverArc.Messages.Ludo.LudoStateData state)
    {
        // Runs even when the snapshot is null, so panels created after _Ready get hooked on the
        // first event that reaches this node.
        TrySubscribePanels();

        if (state == null || _board == null)
            return;

        // Read from the previous snapshot before overwriting it, so the double-dice toast fires
        // only on a false-to-true flip. With no previous snapshot the flag counts as false.
        var wasDoubleDice = _state?.BoardState?.DoubleDiceActive ?? false;
        _state = state;

        // Dice display priority: the pending dice list if it has any values, otherwise a single
        // face when CurrentDiceValue is above zero, otherwise an empty display.
        if (_diceVisual != null)
        {
            var pending = state.BoardState.PendingDiceValues;
            if (pending != null && pending.Length > 0)
                _diceVisual.ShowValues(pending);
            else if (state.BoardState.CurrentDiceValue > 0)
                _diceVisual.ShowFace(state.BoardState.CurrentDiceValue);
            else
                _diceVisual.ShowValues(System.Array.Empty<int>());
            _diceVisual.SetFrameColor(state.BoardState.CurrentTurnColor);
        }
        RenderTokens(state);
        _board.RenderPowerCells(state.BoardState.PowerCells);

        // Each panel always shows three slots. A player missing from the snapshot passes a null
        // inventory, which renders as three empty slots.
        RenderPanelInventory(SilverArc.Messages.Ludo.PlayerColor.Yellow, state.BoardState.YellowPlayer?.PowerInventory);
        RenderPanelInventory(SilverArc.Messages.Ludo.PlayerColor.Blue, state.BoardState.BluePlayer?.PowerInventory);
        RenderPanelInventory(SilverArc.Messages.Ludo.PlayerColor.Red, state.BoardState.RedPlayer?.PowerInventory);
        RenderPanelInventory(SilverArc.Messages.Ludo.PlayerColor.Green, state.BoardState.GreenPlayer?.PowerInventory);
        RenderLocalDock(state);

        // Compares inventory counts with the previous snapshot to play gain feedback. This happens
        // after the panels have been redrawn with the new inventories.
        DiffInventoryFeedback(state);

        // Power-event toasts driven by LastPowerEvent.
        HandlePowerEvent(state.BoardState.LastPowerEvent);

        // Double-dice activation toast on the local player's turn.
        if (!wasDoubleDice && state.BoardState.DoubleDiceActive && state.BoardState.CurrentTurnColor == MyColor())
        {
            DialogManager.Instance.Toast("تاس دوبل فعال شد", ToastType.Info);
        }

        var bs = state.BoardState;
        // On the local player's roll, if every token sits in a start slot (TrackIndex -1), a hint
        // toast is shown.
        if (bs.NeedsRoll && bs.CurrentTurnColor == MyColor())
        {
            var me = StateFor(MyColor());
            if (me != null && me.Tokens.All(t => t.TrackIndex == -1))
                DialogManager.Instance.Toast("همه توکن‌ها در خانه‌اند — با هر عددی می‌توانی خارج شوی!", ToastType.Info);
        }

        // Every snapshot cancels move selection and power targeting, so no highlight or pending
        // request computed against the previous state stays active.
        ClearSelection();
        ClearPowerActivation();

        // Done last, once panels and inventories reflect the new snapshot.
        UpdateFrozenAuras(state.BoardState);
    }

    // ----------------------------------------------------------- Power FX/UX

    private void HandlePowerEvent(SilverArc.Messages.Ludo.LudoPowerEvent ev)
    {
        if (ev == null)
            return;

        var localIsAttacker = ev.Attacker == MyColor();
        var localIsVictim = ev.Victim == MyColor() && ev.Attacker != MyColor();

        switch (ev.Outcome)
        {
            case SilverArc.Messages.Ludo.LudoPowerEventOutcome.Success:
                if (ev.Power == SilverArc.Messages.Ludo.LudoPowerType.Thief)
                {
                    if (localIsVictim)
                        DialogManager.Instance.Toast("یکی از پاورهای شما دزدیده شد", ToastType.Warning);
                    if (localIsAttacker)
                    {
                        DialogManager.Instance.Toast("پاور حریف دزدیده شد", ToastType.Success);
                        PlayThiefFlyFromEvent(ev);
                    }
                }
                else if (ev.Power == SilverArc.Messages.Ludo.LudoPowerType.Freeze)
                {
                    // A Freeze event without an attacker gets only the victim toast. The break
                    // leaves the whole switch, so no freeze effect is spawned on the panel.
                    if (ev.Attacker == SilverArc.Messages.Ludo.PlayerColor.Unset)
                    {
                        if (localIsVictim)
                            DialogManager.Instance.Toast("❄️ نوبت شما رد شد!", ToastType.Warning);
                        break;
                    }
                    else
                    {
                        if (localIsVictim)
                            DialogManager.Instance.Toast("نوبت شما یخ زد!", ToastType.Warning);
                        else if (localIsAttacker)
                            DialogManager.Instance.Toast("حریف یخ زد!", ToastType.Success);
                    }
                    // Half the panel size places the effect at the panel's center.
                    var victimPanelFreeze = _match?.PanelFor(ev.Victim);
                    if (victimPanelFreeze != null)
                    {
                        SpawnPowerFx(PowerFx.PowerVariant.Freeze, victimPanelFreeze, victimPanelFreeze.Size * 0.5f);
                        LudoPowerVfx.PlayFreezeVfx(victimPanelFreeze);
                    }
                }
                else if (ev.Power == SilverArc.Messages.Ludo.LudoPowerType.ReverseCurse)
                {
                    if (localIsAttacker)
                        DialogManager.Instance.Toast("حریف ۶ خانه عقب رفت", ToastType.Success);
                    else if (localIsVictim)
                        DialogManager.Instance.Toast("توکن شما ۶ خانه عقب رفت", ToastType.Warning);
                    var victimPanelRc = _match?.PanelFor(ev.Victim);
                    if (victimPanelRc != null)
                    {
                        SpawnPowerFx(PowerFx.PowerVariant.Reverse, victimPanelRc, victimPanelRc.Size * 0.5f);
                        LudoPowerVfx.PlayReverseVfx(victimPanelRc);
                    }
                }
                else if (ev.Power == SilverArc.Messages.Ludo.LudoPowerType.Swap)
                {
                    if (localIsAttacker)
                        DialogManager.Instance.Toast("جای توکن‌ها عوض شد", ToastType.Success);
                    else if (localIsVictim)
                        DialogManager.Instance.Toast("حریف توکن شما را جابه‌جا کرد", ToastType.Warning);
                    // Both panels may be null. They are passed as they are to the swap effect.
                    LudoPowerVfx.PlaySwapVfx(_match?.PanelFor(ev.Attacker), _match?.PanelFor(ev.Victim));
                }
                else if (ev.Power == SilverArc.Messages.Ludo.LudoPowerType.Tornado)
                {
                    if (localIsAttacker)
                        DialogManager.Instance.Toast("توکن شما منتقل شد", ToastType.Success);
                }
                else if (ev.Power == SilverArc.Messages.Ludo.LudoPowerType.SpeedBoost)
                {
                    if (localIsAttacker)
                        DialogManager.Instance.Toast("توکن شما جلو رفت", ToastType.Success);
                    var attackerPanelSb = _match?.PanelFor(ev.Attacker);
                    if (attackerPanelSb != null)
                        LudoPowerVfx.PlaySpeedBoostVfx(attackerPanelSb);
                }
                else if (ev.Power == SilverArc.Messages.Ludo.LudoPowerType.DoubleDice)
                {
                    // Only opponents' activations get a toast here. The local player's own
                    // activation is announced by Apply when the double-dice flag flips on.
                    if (!localIsAttacker && ev.Attacker != SilverArc.Messages.Ludo.PlayerColor.Unset)
                        DialogManager.Instance.Toast("حریف تاس دوبل فعال کرد", ToastType.Info);
                }
                break;

            // The attacker and the victim each get their own toast. Only the victim's panel plays
            // the shield pulse.
            case SilverArc.Messages.Ludo.LudoPowerEventOutcome.DefendedByShield:
                if (localIsAttacker)
                    DialogManager.Instance.Toast("سپر حریف حمله را خنثی کرد", ToastType.Warning);
                else if (localIsVictim)
                {
                    DialogManager.Instance.Toast("سپر شما حمله را خنثی کرد", ToastType.Success);
                    var victimPanel = _match?.PanelFor(ev.Victim);
                    if (victimPanel != null)
                        LudoPowerVfx.PlayShieldPulse(victimPanel);
                }
                break;

            // The remaining outcomes concern a failed attempt and are reported only to the
            // attacker.
            case SilverArc.Messages.Ludo.LudoPowerEventOutcome.TargetInventoryEmpty:
                if (localIsAttacker)
                    DialogManager.Instance.Toast("صندوقچه‌ی حریف خالی بود", ToastType.Info);
                break;

            case SilverArc.Messages.Ludo.LudoPowerEventOutcome.AttackerInventoryFull:
                if (localIsAttacker)
                    DialogManager.Instance.Toast("صندوقچه‌ی شما پر بود", ToastType.Warning);
                break;

            case SilverArc.Messages.Ludo.LudoPowerEventOutcome.NoValidTarget:
                if (localIsAttacker)
                    DialogManager.Instance.Toast("مقصدی یافت نشد", ToastType.Info);
                break;

            case SilverArc.Messages.Ludo.LudoPowerEventOutcome.AlreadyOwned:
                if (localIsAttacker)
                    DialogManager.Instance.Toast("این پاور را از قبل دارید", ToastType.Warning);
                break;
        }
    }

    // ----------------------------------------------------------- Rendering

    private void RenderTokens(SilverArc.Messages.Ludo.LudoStateData state)
    {
        if (_board == null)
            return;

        var bs = state.BoardState;
        RenderPlayerTokens(bs.YellowPlayer, SilverArc.Messages.Ludo.PlayerColor.Yellow);
        RenderPlayerTokens(bs.BluePlayer, SilverArc.Messages.Ludo.PlayerColor.Blue);
        RenderPlayerTokens(bs.RedPlayer, SilverArc.Messages.Ludo.PlayerColor.Red);
        RenderPlayerTokens(bs.GreenPlayer, SilverArc.Messages.Ludo.PlayerColor.Green);

        _initialRenderDone = true;
    }

    /// <summary>
    /// Positions each token of one color and picks between an instant snap, a capture animation, a
    /// speed-boost move and a plain move. The choice is based on the token's previous state in
    /// _prevTokens.
    /// </summary>
    private void RenderPlayerTokens(SilverArc.Messages.Ludo.LudoPlayerState playerState, SilverArc.Messages.Ludo.PlayerColor color)
    {
        if (playerState?.Tokens == null)
            return;

        for (int i = 0; i < playerState.Tokens.Length; i++)
        {
            var tokenState = playerState.Tokens[i];
            if (tokenState == null)
                continue;
            var node = _board.GetToken(color, i);
            if (node == null)
                continue;

            // A token whose cell cannot be resolved is left untouched and its previous state is
            // not updated.
            var target = ResolveTokenTarget(color, tokenState);
            if (target == null)
                continue;

            // The previous state is read before being overwritten. A copy of the four fields is
            // stored so the next comparison uses exactly this snapshot's values.
            _prevTokens.TryGetValue((color, i), out var prev);
            _prevTokens[(color, i)] = new SilverArc.Messages.Ludo.LudoTokenState
            {
                TokenIndex = tokenState.TokenIndex,
                TrackIndex = tokenState.TrackIndex,
                Location = tokenState.Location,
                IsInSafeZone = tokenState.IsInSafeZone
            };

            node.Visible = true;
            node.SetHighlighted(false);

            // A capture means the token was on any track index (0 or more) and is now back at -1.
            // For example, TrackIndex 17 becoming -1 plays the spin-fade rather than a move.
            var wasCaptured = prev != null && prev.TrackIndex >= 0 && tokenState.TrackIndex == -1;

            // First render, or first time this token is seen: place it immediately and reset its
            // visuals.
            if (!_initialRenderDone || prev == null)
            {
                node.Position = target.Value;
                node.ResetVisuals();
            }
            else if (wasCaptured)
            {
                // Fire-and-forget. The method returns without waiting for the animation.
                _ = PlayCaptureAsync(node, target.Value);
            }
            else if (node.Position != target.Value)
            {
                // Only the local player's token that was just speed-boosted gets the trail. The
                // index is consumed here so later moves of that token animate normally.
                if (color == MyColor() && i == _pendingSpeedBoostTokenIndex)
                {
                    _pendingSpeedBoostTokenIndex = -1;
                    _ = MoveWithSpeedBoostTrailAsync(node, target.Value);
                }
                else
                {
                    _ = node.MoveToAsync(target.Value);
                }
            }
        }
    }

    /// <summary>
    /// Shows gain feedback when a color's inventory count rises between snapshots. Example: a count
    /// going from 1 to 2 gives powerIndex 1, and the gained power is read from inventory[1], the
    /// last entry. A rise caused by that color's own Thief event is excluded, because the thief fly
    /// animation shows it instead.
    /// </summary>
    private void DiffInventoryFeedback(SilverArc.Messages.Ludo.LudoStateData state)
    {
        var localColor = MyColor();

        // Inventory toast is scoped to the local player only.
        var colorPairs = new[]
        {
            (SilverArc.Messages.Ludo.PlayerColor.Yellow, state.BoardState.YellowPlayer),
            (SilverArc.Messages.Ludo.PlayerColor.Blue, state.BoardState.BluePlayer),
            (SilverArc.Messages.Ludo.PlayerColor.Red, state.BoardState.RedPlayer),
            (SilverArc.Messages.Ludo.PlayerColor.Green, state.BoardState.GreenPlayer)
        };
        foreach (var (color, pstate) in colorPairs)
        {
            // A missing player or inventory counts as 0. Counts are stored for every color on
            // every call, including the first, when no comparison is made.
            var newCount = pstate?.PowerInventory?.Count ?? 0;
            if (_initialInventoryRecorded && _prevInventoryCount.TryGetValue(color, out var oldCount))
            {
                if (newCount > oldCount && !(state.BoardState.LastPowerEvent?.Power == SilverArc.Messages.Ludo.LudoPowerType.Thief &&
                                             state.BoardState.LastPowerEvent?.Attacker == color))
                {
                    // Only the local player gets the toast, but the slot gain animation plays on
                    // any color's panel.
                    if (color == localColor)
                        DialogManager.Instance.Toast("پاور جمع شد", ToastType.Success);
                    var powerIndex = newCount - 1;
                    var gainedPower = pstate.PowerInventory[powerIndex].PowerType;
                    var gainPanel = _match?.PanelFor(color);
                    if (gainPanel != null)
                    {
                        var tex = LudoPowerCatalog.IconFor(gainedPower);
                        var gainTint = LudoPowerCatalog.TintFor(gainedPower);
                        if (tex != null)
                            _ = gainPanel.PlayPowerGainAsync(powerIndex, LudoPowerCatalog.AllIcons(), tex, gainTint);
                    }
                }
            }
            _prevInventoryCount[color] = newCount;
        }
        _initialInventoryRecorded = true;
    }

    /// <summary>
    /// Fills a fixed three-slot view. Slots past the inventory's length get a null icon and a white
    /// tint, and entries beyond the third are not shown.
    /// </summary>
    private void RenderPanelInventory(SilverArc.Messages.Ludo.PlayerColor color, System.Collections.Generic.IReadOnlyList<SilverArc.Messages.Ludo.LudoPowerInventoryItem> inventory)
    {
        var panel = _match?.PanelFor(color);
        if (panel == null)
            return;

        var icons = new Godot.Texture2D[3];
        var tints = new Godot.Color[3];
        for (int i = 0; i < 3; i++)
        {
            if (inventory != null && i < inventory.Count)
            {
                icons[i] = LudoPowerCatalog.IconFor(inventory[i].PowerType);
                tints[i] = LudoPowerCatalog.TintFor(inventory[i].PowerType);
            }
            else
            {
                icons[i] = null;
                tints[i] = Godot.Colors.White;
            }
        }
        panel.RenderInventory(icons, tints);
    }

    /// <summary>
    /// Mirrors the local player's inventory in the dock and enables the dock and own panel only
    /// during the local turn.
    /// </summary>
    private void RenderLocalDock(SilverArc.Messages.Ludo.LudoStateData state)
    {
        var dock = _match?.LocalPowerDock;
        if (dock == null)
            return;

        var color = MyColor();
        if (color == SilverArc.Messages.Ludo.PlayerColor.Unset)
            return;

        var inventory = InventoryForColor(state.BoardState, color);
        var icons = new Godot.Texture2D[3];
        var tints = new Godot.Color[3];
        // With a null inventory the lifted comparison is false, so the loop does not run and the
        // dock gets three null icons. Unfilled tints keep the default Color (transparent black).
        for (var i = 0; i < inventory?.Count && i < 3; i++)
        {
            icons[i] = LudoPowerCatalog.IconFor(inventory[i].PowerType);
            tints[i] = LudoPowerCatalog.TintFor(inventory[i].PowerType);
        }

        dock.Render(icons, tints);
        var isMyTurn = state.BoardState.CurrentTurnColor == color;
        dock.SetActive(isMyTurn);
        _match?.PanelFor(color)?.SetInventoryInteractive(isMyTurn);
    }

    // ----------------------------------------------------------- Capture FX

    private static async System.Threading.Tasks.Task PlayCaptureAsync(LudoToken token, Godot.Vector2 target)
    {
        await token.PlayCaptureSpinFadeAsync();
        token.Position = target;
        token.ResetVisuals();
    }

    /// <summary>
    /// Same Move tween as MoveToAsync, plus a trail child
    /// following the token. Trail is freed after a brief linger so
    /// it keeps streaking past the destination for a beat.
    /// </summary>
    private async System.Threading.Tasks.Task MoveWithSpeedBoostTrailAsync(LudoToken token, Godot.Vector2 target)
    {
        // The trail is parented to the token so it follows the tween. After the move it stops
        // emitting and lingers half a second on this node's tree before being freed. The validity
        // check covers a trail that was already freed, for example together with its token.
        if (!GodotObject.IsInstanceValid(token))
            return;

        var trail = TrailFxScene.Instantiate<TrailFx>();
        trail.Variant = TrailFx.TrailVariant.SpeedBoost;
        token.AddChild(trail);
        trail.StartTrail();

        await token.MoveToAsync(target);

        trail.StopTrail();
        await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
        if (GodotObject.IsInstanceValid(trail))
            trail.QueueFree();
    }

    // ----------------------------------------------------------- Token positions

    private Godot.Vector2? ResolveTokenTarget(SilverArc.Messages.Ludo.PlayerColor color, SilverArc.Messages.Ludo.LudoTokenState tokenState)
    {
        if (_board == null)
            return null;

        LudoCell cell;
        if (tokenState.TrackIndex == -1)
            cell = _board.GetStartSlot(color, tokenState.TokenIndex);
        else if (tokenState.TrackIndex == 72)
            cell = _board.GetCenter();
        else
            cell = _board.GetCellByTrackIndex(tokenState.TrackIndex);

        if (cell == null)
            return null;

        var cellCenter = _board.GetCellCenterLocal(cell);
        // Subtracts half of a 64×64 token so the token is centered on the cell. For example, a
        // cell center of (200, 140) gives the position (168, 108).
        var tokenHalf = new Godot.Vector2(32, 32);
        return cellCenter - tokenHalf;
    }

    // ----------------------------------------------------------- Selection / movement input

    private void ClearSelection()
    {
        _selectedToken?.SetHighlighted(false);
        _selectedToken = null;
        _selectedMoves = System.Array.Empty<SilverArc.Messages.Ludo.LudoMove>();
        _board?.ClearHighlights();
    }

    /// <summary>
    /// Clears the local one-in-flight power selection. Doesn't touch movement selection.
    /// </summary>
    private void ClearPowerActivation()
    {
        if (_pendingPower == SilverArc.Messages.Ludo.LudoPowerType.None && _pendingPowerSource == null)
        {
            _match?.PowerHintBar?.Hide();
            return;
        }

        _pendingPower = SilverArc.Messages.Ludo.LudoPowerType.None;
        _pendingSwapOwnTokenIndex = null;
        _pendingPowerSource = null;
        _board?.ClearHighlights();

        // Clear token highlights from Swap/ReverseCurse/Tornado/SpeedBoost targeting.
        if (_board != null)
            foreach (var t in _board.AllTokens())
                t.SetHighlighted(false);

        // Opponent panels lose the interactivity that Thief targeting gave them. The local panel's
        // interactivity is left for RenderLocalDock to set from whose turn it is.
        if (_match != null)
        {
            foreach (var c in new[]
            {
                SilverArc.Messages.Ludo.PlayerColor.Yellow,
                SilverArc.Messages.Ludo.PlayerColor.Blue,
                SilverArc.Messages.Ludo.PlayerColor.Red,
                SilverArc.Messages.Ludo.PlayerColor.Green
            })
            {
                var panel = _match.PanelFor(c);
                panel?.ClearSlotSelection();
                panel?.SetTargetable(false);
                if (c != MyColor())
                    panel?.SetInventoryInteractive(false);
            }
        }

        _match?.LocalPowerDock?.ClearAllSelected();
        _match?.PowerHintBar?.Hide();
    }

    /// <summary>
    /// A resize changes cell positions, so tokens are snapped to their new spots without animation.
    /// </summary>
    private void OnBoardResized()
    {
        SnapTokens();
    }

    /// <summary>
    /// Re-places tokens and power cells from the last stored snapshot. Capture tracking and
    /// selection are not touched.
    /// </summary>
    private void SnapTokens()
    {
        if (_state == null || _board == null)
            return;

        SnapPlayer(_state.BoardState.YellowPlayer, SilverArc.Messages.Ludo.PlayerColor.Yellow);
        SnapPlayer(_state.BoardState.BluePlayer, SilverArc.Messages.Ludo.PlayerColor.Blue);
        SnapPlayer(_state.BoardState.RedPlayer, SilverArc.Messages.Ludo.PlayerColor.Red);
        SnapPlayer(_state.BoardState.GreenPlayer, SilverArc.Messages.Ludo.PlayerColor.Green);

        _board.RenderPowerCells(_state.BoardState.PowerCells);
    }

    private void SnapPlayer(SilverArc.Messages.Ludo.LudoPlayerState playerState, SilverArc.Messages.Ludo.PlayerColor color)
    {
        if (playerState?.Tokens == null || _board == null)
            return;

        for (int i = 0; i < playerState.Tokens.Length; i++)
        {
            var node = _board.GetToken(color, i);
            if (node == null)
                continue;

            var target = ResolveTokenTarget(color, playerState.Tokens[i]);
            if (target != null)
                node.Position = target.Value;
        }
    }

    // ----------------------------------------------------------- Helpers

    private LudoMatchController FindMatchController()
    {
        for (Node n = GetParent(); n != null; n = n.GetParent())
        {
            if (n is LudoMatchController m)
                return m;
        }
        return null;
    }

    /// <summary>
    /// Lazily hooks panel slot clicks, panel clicks, hint bar cancel and dock slot clicks. Apply
    /// calls it on every snapshot until a panel has been found.
    /// </summary>
    private void TrySubscribePanels()
    {
        if (_panelsSubscribed || _match == null)
            return;

        bool subscribedSomething = false;
        foreach (var color in new[]
        {
            SilverArc.Messages.Ludo.PlayerColor.Yellow,
            SilverArc.Messages.Ludo.PlayerColor.Blue,
            SilverArc.Messages.Ludo.PlayerColor.Red,
            SilverArc.Messages.Ludo.PlayerColor.Green
        })
        {
            var panel = _match.PanelFor(color);
            if (panel == null)
                continue;
            // Each foreach iteration has its own color variable, so every lambda reports the color
            // of its own panel.
            panel.PowerSlotClicked += slot =>
            {
                GD.Print($"[Power] SOURCE=Panel color={color}");
                OnPanelPowerSlotClicked(color, slot);
            };
            panel.PanelClicked += () => OnOpponentPanelClicked(color);
            subscribedSomething = true;
        }

        var hintBar = _match.PowerHintBar;
        if (hintBar != null)
            hintBar.CancelPressed += OnHintBarCancelPressed;

        if (!_dockSubscribed)
        {
            var dock = _match.LocalPowerDock;
            if (dock != null)
            {
                // Dock slots stand for the local player's own inventory, so they are routed as
                // clicks on the local color's panel.
                dock.SlotClicked += slot =>
                {
                    GD.Print("[Power] SOURCE=Dock");
                    OnPanelPowerSlotClicked(MyColor(), slot);
                };
                _dockSubscribed = true;
            }
        }

        // The flag is set only once at least one panel exists, so later calls keep retrying while
        // no panels are available.
        if (subscribedSomething)
            _panelsSubscribed = true;
    }

    /// <summary>
    /// Unset when there is no match controller. Many input paths treat Unset as "no local player"
    /// and ignore the input.
    /// </summary>
    private SilverArc.Messages.Ludo.PlayerColor MyColor()
    {
        return _match?.MyColor ?? SilverArc.Messages.Ludo.PlayerColor.Unset;
    }

    /// <summary>
    /// Looks up a player in the last stored snapshot. Returns null before the first snapshot or for
    /// Unset.
    /// </summary>
    private SilverArc.Messages.Ludo.LudoPlayerState StateFor(SilverArc.Messages.Ludo.PlayerColor color)
    {
        if (_state == null)
            return null;

        var bs = _state.BoardState;
        return color switch
        {
            SilverArc.Messages.Ludo.PlayerColor.Yellow => bs.YellowPlayer,
            SilverArc.Messages.Ludo.PlayerColor.Blue => bs.BluePlayer,
            SilverArc.Messages.Ludo.PlayerColor.Red => bs.RedPlayer,
            SilverArc.Messages.Ludo.PlayerColor.Green => bs.GreenPlayer,
            _ => null
        };
    }

    // ------------------------------------------------------------------ input

    private void OnTokenClicked(LudoToken token)
    {
        if (_state == null || _board == null)
            return;

        var me = MyColor();

        // While targeting a power, the click is the target. Otherwise normal move-pick.
        if (_pendingPower != SilverArc.Messages.Ludo.LudoPowerType.None)
        {
            OnTokenClickedDuringPowerTargeting(token, me);
            return;
        }
        var bs = _state.BoardState;

        if (me == SilverArc.Messages.Ludo.PlayerColor.Unset)
            return;
        if (bs.CurrentTurnColor != me)
            return;
        if (bs.NeedsRoll)
            return;
        if (token.TokenColor != me)
            return;

        // When the token has no legal moves, an info toast is shown and any earlier selection
        // stays.
        var moves = _engine.GetAvailableMovesForToken(_state, me, token.TokenIndex);
        if (moves.Length == 0)
        {
            DialogManager.Instance.Toast("حرکتی نیست", ToastType.Info);
            return;
        }

        _selectedToken?.SetHighlighted(false);
        _selectedToken = token;
        _selectedMoves = moves;
        token.SetHighlighted(true);
        // Highlights each destination track index the engine offered.
        _board.HighlightTracks(moves.Select(m => m.ToTrackIndex));
    }

    /// <summary>
    /// Completes a move: the clicked cell must match one of the selected token's offered
    /// destinations.
    /// </summary>
    private void OnCellClicked(LudoCell cell)
    {
        if (_state == null || _board == null)
            return;

        var me = MyColor();
        if (_pendingPower != SilverArc.Messages.Ludo.LudoPowerType.None)
        {
            OnCellClickedDuringPowerTargeting(cell, me);
            return;
        }

        if (_selectedToken == null || _selectedMoves.Length == 0)
            return;

        // The center cell is mapped to 72, the same index ResolveTokenTarget uses, so it can match
        // a move's ToTrackIndex.
        int targetTrackIndex = cell.Type == LudoCellType.Center
            ? 72
            : cell.TrackIndex;

        SilverArc.Messages.Ludo.LudoMove chosen = null;
        // The first move with a matching destination wins when several share one.
        foreach (var m in _selectedMoves)
        {
            if (m.ToTrackIndex == targetTrackIndex)
            {
                chosen = m;
                break;
            }
        }

        if (chosen == null)
            return;

        // Only the request is sent. Tokens move when the resulting snapshot reaches Apply.
        _service?.SendTokenMove(chosen);
        ClearSelection();
    }

    private static System.Collections.Generic.IReadOnlyList<SilverArc.Messages.Ludo.LudoPowerInventoryItem> InventoryForColor(SilverArc.Messages.Ludo.LudoBoardStateData bs, SilverArc.Messages.Ludo.PlayerColor color)
    {
        return color switch
        {
            SilverArc.Messages.Ludo.PlayerColor.Yellow => bs.YellowPlayer?.PowerInventory,
            SilverArc.Messages.Ludo.PlayerColor.Blue => bs.BluePlayer?.PowerInventory,
            SilverArc.Messages.Ludo.PlayerColor.Red => bs.RedPlayer?.PowerInventory,
            SilverArc.Messages.Ludo.PlayerColor.Green => bs.GreenPlayer?.PowerInventory,
            _ => null
        };
    }

    /// <summary>
    /// Routes an inventory slot click. While a power is pending, a click on an opponent's slot is
    /// treated as a target. Otherwise only the local player's own slot, on their own turn, can
    /// start an activation.
    /// </summary>
    private void OnPanelPowerSlotClicked(SilverArc.Messages.Ludo.PlayerColor panelColor, int slotIndex)
    {
        var me = MyColor();
        var bs = _state?.BoardState;
        if (bs == null)
            return;

        GD.Print($"[Power] SlotClicked panel={panelColor} slot={slotIndex} pending={_pendingPower} myColor={me}");

        if (_pendingPower != SilverArc.Messages.Ludo.LudoPowerType.None && panelColor != me)
        {
            HandlePendingPowerTargetPanelSlot(panelColor, slotIndex);
            return;
        }

        if (panelColor != me)
            return;
        if (bs.CurrentTurnColor != me)
            return;

        var inventory = InventoryForColor(bs, me);
        if (inventory == null || slotIndex < 0 || slotIndex >= inventory.Count)
            return;

        BeginPowerActivationFromPanel(slotIndex, inventory[slotIndex].PowerType, me);
    }

    /// <summary>
    /// Only Thief uses opponent slot clicks. It sends the clicked slot's power and index, and any
    /// other pending power ignores the click.
    /// </summary>
    private void HandlePendingPowerTargetPanelSlot(SilverArc.Messages.Ludo.PlayerColor targetColor, int slotIndex)
    {
        if (_state == null)
            return;

        var me = MyColor();
        if (_pendingPower == SilverArc.Messages.Ludo.LudoPowerType.Thief)
        {
            var state = StateFor(targetColor);
            if (state?.PowerInventory == null || state.PowerInventory.Count == 0 || slotIndex >= state.PowerInventory.Count)
                return;

            var victimSlotType = state.PowerInventory[slotIndex].PowerType;
            GD.Print($"[Power] Thief target={targetColor} slot={slotIndex} power={victimSlotType}");
            SendActivation(new SilverArc.Messages.Ludo.LudoPowerActivation
            {
                ActivatingColor = me,
                PowerType = SilverArc.Messages.Ludo.LudoPowerType.Thief,
                TargetPlayerColor = targetColor,
                TargetPowerType = victimSlotType,
                TargetVictimSlotIndex = slotIndex
            });
            return;
        }
    }

    /// <summary>
    /// Starts a power from an own slot. A second click on the same slot cancels it, and any other
    /// choice first clears earlier selections. Shield only shows a hint. DoubleDice is sent
    /// immediately, and only before rolling. Every other power highlights valid targets and waits
    /// for a token or panel click.
    /// </summary>
    private void BeginPowerActivationFromPanel(int slotIndex, SilverArc.Messages.Ludo.LudoPowerType power, SilverArc.Messages.Ludo.PlayerColor myColor)
    {
        GD.Print($"[Power] BeginActivation slot={slotIndex} power={power} myColor={myColor}");
        if (_state == null || _board == null)
            return;
        if (myColor == SilverArc.Messages.Ludo.PlayerColor.Unset)
            return;

        var bs = _state.BoardState;
        if (bs.CurrentTurnColor != myColor)
        {
            DialogManager.Instance.Toast("نوبت شما نیست", ToastType.Info);
            return;
        }

        var me = StateFor(myColor);
        if (me?.PowerInventory == null || slotIndex >= me.PowerInventory.Count)
            return;

        // Toggle off: same slot again.
        if (_pendingPowerSource != null && _pendingPowerSource.Value.color == myColor && _pendingPowerSource.Value.slot == slotIndex)
        {
            ClearPowerActivation();
            return;
        }

        // Both clears run before the new pending fields are set, because ClearPowerActivation
        // would reset them otherwise.
        ClearSelection();
        ClearPowerActivation();

        // Shield is passive/defensive: there is no targeting phase and nothing is sent here.
        if (power == SilverArc.Messages.Ludo.LudoPowerType.Shield)
        {
            ShowPassiveShieldHint(myColor, slotIndex);
            return;
        }

        _pendingPowerSource = (myColor, slotIndex);
        _pendingPower = power;

        var icon = LudoPowerCatalog.IconFor(power);
        _match?.PowerHintBar?.Show(power, icon);

        var sourcePanel = _match?.PanelFor(myColor);
        switch (power)
        {
            case SilverArc.Messages.Ludo.LudoPowerType.DoubleDice:
                if (!bs.NeedsRoll)
                {
                    DialogManager.Instance.Toast("این پاور فقط پیش از تاس انداختن قابل استفاده است", ToastType.Info);
                    ClearPowerActivation();
                    return;
                }
                // Sending clears _pendingPower right away, so the dock selection at the end is
                // skipped for DoubleDice.
                LudoPowerVfx.PlayDoubleDiceBump(_match?.DiceButton);
                SendActivation(new SilverArc.Messages.Ludo.LudoPowerActivation { ActivatingColor = myColor, PowerType = power });
                break;

            case SilverArc.Messages.Ludo.LudoPowerType.Tornado:
                sourcePanel?.SetSlotSelected(slotIndex, true);
                HighlightOwnOnTrackTokens(myColor);
                break;

            case SilverArc.Messages.Ludo.LudoPowerType.Swap:
                sourcePanel?.SetSlotSelected(slotIndex, true);
                HighlightOwnOnTrackTokens(myColor);
                break;

            case SilverArc.Messages.Ludo.LudoPowerType.Thief:
                sourcePanel?.SetSlotSelected(slotIndex, true);
                _match?.PowerHintBar?.SetSecondaryLine("روی قدرتی که می‌خواهی بدزدی کلیک کن.");
                HighlightOpponentOccupiedInventorySlots(myColor);
                break;

            case SilverArc.Messages.Ludo.LudoPowerType.Freeze:
                sourcePanel?.SetSlotSelected(slotIndex, true);
                _match?.PowerHintBar?.SetSecondaryLine("روی بازیکنی که می‌خواهی فریز کنی کلیک کن.");
                SetAllOpponentPanelsTargetable(myColor, true);
                break;

            case SilverArc.Messages.Ludo.LudoPowerType.ReverseCurse:
                sourcePanel?.SetSlotSelected(slotIndex, true);
                HighlightOpponentOnTrackTokens(myColor);
                break;

            case SilverArc.Messages.Ludo.LudoPowerType.SpeedBoost:
                sourcePanel?.SetSlotSelected(slotIndex, true);
                HighlightOwnOnTrackTokens(myColor);
                break;

            // Any power not listed here cancels immediately instead of leaving an activation that
            // no click could finish.
            default:
                ClearPowerActivation();
                break;
        }

        // Marks the dock slot only when the power is still waiting for a target.
        if (_pendingPower != SilverArc.Messages.Ludo.LudoPowerType.None)
            _match?.LocalPowerDock?.SetSlotSelected(slotIndex, true);
    }

    /// <summary>
    /// Passive shield (no targeting). Shows the hint, marks the slot
    /// selected, and clears both after a brief timed window.
    /// </summary>
    private void ShowPassiveShieldHint(SilverArc.Messages.Ludo.PlayerColor color, int slotIndex)
    {
        if (_match?.PowerHintBar == null || _board == null)
            return;

        var icon = LudoPowerCatalog.IconFor(SilverArc.Messages.Ludo.LudoPowerType.Shield);
        _match.PowerHintBar.Show(SilverArc.Messages.Ludo.LudoPowerType.Shield, icon);

        var panel = _match.PanelFor(color);
        panel?.SetSlotSelected(slotIndex, true);

        // Clear the passive highlight after four seconds.
        GetTree().CreateTimer(4.0).Timeout += () =>
        {
            _match?.PowerHintBar?.Hide();
            panel?.ClearSlotSelection();
        };
    }

    /// <summary>
    /// Every send ends the local targeting. The outcome arrives later through a snapshot's
    /// LastPowerEvent.
    /// </summary>
    private void SendActivation(SilverArc.Messages.Ludo.LudoPowerActivation activation)
    {
        GD.Print($"[Power] SendActivation type={activation.PowerType} activating={activation.ActivatingColor} target={activation.TargetPlayerColor} targetToken={activation.TargetTokenIndex}");
        _service?.SendPowerActivation(activation);
        ClearPowerActivation();
    }

    /// <summary>
    /// Checks the clicked token against the pending power's target rules. Clicks that fail a check
    /// are ignored and targeting stays active.
    /// </summary>
    private void OnTokenClickedDuringPowerTargeting(LudoToken token, SilverArc.Messages.Ludo.PlayerColor myColor)
    {
        if (_state == null)
            return;

        switch (_pendingPower)
        {
            // Tornado targets one of the local player's own tokens on the main track.
            case SilverArc.Messages.Ludo.LudoPowerType.Tornado:
                if (token.TokenColor != myColor)
                    return;
                if (!IsOnMainTrack(myColor, token.TokenIndex))
                    return;
                LudoPowerVfx.PlayTornadoSpin(token);
                SendActivation(new SilverArc.Messages.Ludo.LudoPowerActivation
                {
                    ActivatingColor = myColor,
                    PowerType = SilverArc.Messages.Ludo.LudoPowerType.Tornado,
                    TargetTokenIndex = token.TokenIndex
                });
                break;

            case SilverArc.Messages.Ludo.LudoPowerType.Swap:
                // Swap is a two-step flow: first an own main-track token is stored, then an
                // opponent's main-track token completes the request with both indices.
                if (!_pendingSwapOwnTokenIndex.HasValue)
                {
                    if (token.TokenColor != myColor)
                        return;
                    if (!IsOnMainTrack(myColor, token.TokenIndex))
                        return;

                    _pendingSwapOwnTokenIndex = token.TokenIndex;
                    if (_board != null)
                        foreach (var t in _board.AllTokens())
                            t.SetHighlighted(false);
                    token.SetHighlighted(true);
                    _match?.PowerHintBar?.SetSecondaryLine("حالا توکن حریف را انتخاب کن.");
                    HighlightOpponentOnTrackTokens(myColor);
                    return;
                }

                if (token.TokenColor == myColor || token.TokenColor == SilverArc.Messages.Ludo.PlayerColor.Unset)
                    return;
                if (!IsOnMainTrack(token.TokenColor, token.TokenIndex))
                    return;

                SendActivation(new SilverArc.Messages.Ludo.LudoPowerActivation
                {
                    ActivatingColor = myColor,
                    PowerType = SilverArc.Messages.Ludo.LudoPowerType.Swap,
                    TargetTokenIndex = _pendingSwapOwnTokenIndex.Value,
                    TargetPlayerColor = token.TokenColor,
                    TargetOpponentTokenIndex = token.TokenIndex
                });
                break;

            case SilverArc.Messages.Ludo.LudoPowerType.SpeedBoost:
                if (token.TokenColor != myColor)
                    return;
                if (!IsOnMainTrack(myColor, token.TokenIndex))
                    return;
                // The index is set before SendActivation, which clears the other pending fields
                // but keeps this one for the trail in RenderPlayerTokens.
                SpawnPowerFx(PowerFx.PowerVariant.SpeedBoost, token);
                _pendingSpeedBoostTokenIndex = token.TokenIndex;
                SendActivation(new SilverArc.Messages.Ludo.LudoPowerActivation
                {
                    ActivatingColor = myColor,
                    PowerType = SilverArc.Messages.Ludo.LudoPowerType.SpeedBoost,
                    TargetTokenIndex = token.TokenIndex
                });
                break;

            // ReverseCurse targets an opponent token on the main track.
            case SilverArc.Messages.Ludo.LudoPowerType.ReverseCurse:
                if (token.TokenColor == myColor || token.TokenColor == SilverArc.Messages.Ludo.PlayerColor.Unset)
                    return;
                if (!IsOnMainTrack(token.TokenColor, token.TokenIndex))
                    return;
                SendActivation(new SilverArc.Messages.Ludo.LudoPowerActivation
                {
                    ActivatingColor = myColor,
                    PowerType = SilverArc.Messages.Ludo.LudoPowerType.ReverseCurse,
                    TargetPlayerColor = token.TokenColor,
                    TargetOpponentTokenIndex = token.TokenIndex
                });
                break;
        }
    }

    /// <summary>
    /// A cell click while a power is pending cancels the power.
    /// </summary>
    private void OnCellClickedDuringPowerTargeting(LudoCell cell, SilverArc.Messages.Ludo.PlayerColor myColor)
    {
        ClearPowerActivation();
    }

    /// <summary>
    /// Animates the stolen icon from the victim's slot to the attacker's newest slot. A negative
    /// VictimSlotIndex uses slot 0 and larger values clamp to 2. The landing slot is the attacker's
    /// post-steal count minus one, clamped to 0–2: a count of 0 gives 0, and a count of 3 gives 2.
    /// </summary>
    private void PlayThiefFlyFromEvent(SilverArc.Messages.Ludo.LudoPowerEvent ev)
    {
        if (_match == null)
            return;
        if (ev.StolenPower == SilverArc.Messages.Ludo.LudoPowerType.None)
            return;

        var stolenIcon = LudoPowerCatalog.IconFor(ev.StolenPower);
        var victimSlotIndex = ev.VictimSlotIndex >= 0
            ? Mathf.Clamp(ev.VictimSlotIndex, 0, 2)
            : 0;
        var victimSlot = _match.PanelFor(ev.Victim)?.GetPowerSlot(victimSlotIndex);
        if (victimSlot == null)
            return;

        var attackerState = StateFor(ev.Attacker);
        var attackerCount = attackerState?.PowerInventory?.Count ?? 0;
        var landingSlotIndex = Mathf.Clamp(attackerCount - 1, 0, 2);
        var attackerSlot = _match.PanelFor(ev.Attacker)?.GetPowerSlot(landingSlotIndex);
        if (attackerSlot == null)
            return;

        // Global slot centers, because the flight runs on the match controller rather than inside
        // either panel.
        var src = victimSlot.GlobalPosition + victimSlot.Size * 0.5f;
        var dst = attackerSlot.GlobalPosition + attackerSlot.Size * 0.5f;
        LudoPowerVfx.PlayThiefFly(_match, stolenIcon, src, dst);
    }

    /// <summary>
    /// Completes Freeze when an opponent's panel is clicked. Panel clicks do nothing for any other
    /// pending power, or when the click is on the local panel.
    /// </summary>
    private void OnOpponentPanelClicked(SilverArc.Messages.Ludo.PlayerColor clickedColor)
    {
        var myColor = MyColor();
        if (_pendingPower == SilverArc.Messages.Ludo.LudoPowerType.None)
            return;
        if (clickedColor == myColor)
            return;

        // Only Freeze targets a whole panel.
        if (_pendingPower == SilverArc.Messages.Ludo.LudoPowerType.Freeze)
        {
            GD.Print($"[Power] Freeze target={clickedColor}");
            SendActivation(new SilverArc.Messages.Ludo.LudoPowerActivation
            {
                ActivatingColor = myColor,
                PowerType = SilverArc.Messages.Ludo.LudoPowerType.Freeze,
                TargetPlayerColor = clickedColor
            });
        }
    }

    /// <summary>
    /// Applies the flag to the three colors other than the local one, skipping missing panels.
    /// </summary>
    private void SetAllOpponentPanelsTargetable(SilverArc.Messages.Ludo.PlayerColor myColor, bool targetable)
    {
        if (_match == null)
            return;

        foreach (var c in new[]
        {
            SilverArc.Messages.Ludo.PlayerColor.Yellow,
            SilverArc.Messages.Ludo.PlayerColor.Blue,
            SilverArc.Messages.Ludo.PlayerColor.Red,
            SilverArc.Messages.Ludo.PlayerColor.Green
        })
        {
            if (c == myColor)
                continue;
            _match.PanelFor(c)?.SetTargetable(targetable);
        }
    }

    /// <summary>
    /// Highlight the local player's own on-track tokens (Tornado / Swap / SpeedBoost).
    /// Reuses the board's existing token highlight.
    /// </summary>
    private void HighlightOwnOnTrackTokens(SilverArc.Messages.Ludo.PlayerColor myColor)
    {
        if (_board == null)
            return;

        var player = StateFor(myColor);
        if (player?.Tokens == null)
            return;

        for (var i = 0; i < player.Tokens.Length; i++)
        {
            var t = player.Tokens[i];
            if (!IsOnMainTrack(t))
                continue;
            _board.GetToken(myColor, i)?.SetHighlighted(true);
        }
    }

    /// <summary>
    /// Highlight every opponent token that is on the shared 52-cell main track
    /// (Swap / ReverseCurse target — home, finish and center tokens excluded).
    /// </summary>
    private void HighlightOpponentOnTrackTokens(SilverArc.Messages.Ludo.PlayerColor myColor)
    {
        if (_board == null || _state == null)
            return;

        foreach (var c in new[]
        {
            SilverArc.Messages.Ludo.PlayerColor.Yellow,
            SilverArc.Messages.Ludo.PlayerColor.Blue,
            SilverArc.Messages.Ludo.PlayerColor.Red,
            SilverArc.Messages.Ludo.PlayerColor.Green
        })
        {
            if (c == myColor)
                continue;
            var player = StateFor(c);
            if (player?.Tokens == null)
                continue;

            for (var i = 0; i < player.Tokens.Length; i++)
            {
                var t = player.Tokens[i];
                if (!IsOnMainTrack(t))
                    continue;
                _board.GetToken(c, i)?.SetHighlighted(true);
            }
        }
    }

    /// <summary>
    /// Makes each opponent panel clickable and marks its filled slots for Thief. For example, an
    /// opponent with two powers gets slots 0 and 1 marked.
    /// </summary>
    private void HighlightOpponentOccupiedInventorySlots(SilverArc.Messages.Ludo.PlayerColor myColor)
    {
        if (_match == null)
            return;

        foreach (var c in new[]
        {
            SilverArc.Messages.Ludo.PlayerColor.Yellow,
            SilverArc.Messages.Ludo.PlayerColor.Blue,
            SilverArc.Messages.Ludo.PlayerColor.Red,
            SilverArc.Messages.Ludo.PlayerColor.Green
        })
        {
            if (c == myColor)
                continue;
            var count = StateFor(c)?.PowerInventory?.Count ?? 0;
            var panel = _match.PanelFor(c);
            panel?.SetInventoryInteractive(true);
            for (var i = 0; i < count; i++)
                panel?.SetSlotSelected(i, true);
        }
    }

    /// <summary>
    /// Checks that the index is within range: a token index outside the player's array, or a
    /// missing player, gives false.
    /// </summary>
    private bool IsOnMainTrack(SilverArc.Messages.Ludo.PlayerColor color, int tokenIndex)
    {
        var player = StateFor(color);
        if (player?.Tokens == null || tokenIndex < 0 || tokenIndex >= player.Tokens.Length)
            return false;
        return IsOnMainTrack(player.Tokens[tokenIndex]);
    }

    /// <summary>
    /// The main track spans indices 0 to 51 inclusive. A null state counts as off the track.
    /// </summary>
    private static bool IsOnMainTrack(SilverArc.Messages.Ludo.LudoTokenState t)
    {
        if (t == null)
            return false;
        return t.TrackIndex >= 0 && t.TrackIndex < 52;
    }

    /// <summary>
    /// Compose a one-shot FX with optional local offset relative to an anchor node.
    /// The FX frees itself when its Finished signal fires.
    /// </summary>
    private void SpawnPowerFx(PowerFx.PowerVariant variant, Node anchor, Vector2 localOffset = default)
    {
        var fx = PowerFxScene.Instantiate<PowerFx>();
        fx.Variant = variant;
        fx.Position = localOffset;
        anchor.AddChild(fx);
        fx.Play();
        fx.Finished += fx.QueueFree;
    }

    /// <summary>
    /// Add/remove the persistent FrozenAura child on the player panel
    /// when their Frozen state flips on/off.
    /// </summary>
    private void UpdateFrozenAuras(SilverArc.Messages.Ludo.LudoBoardStateData bs)
    {
        foreach (var color in new[]
        {
            SilverArc.Messages.Ludo.PlayerColor.Yellow,
            SilverArc.Messages.Ludo.PlayerColor.Blue,
            SilverArc.Messages.Ludo.PlayerColor.Red,
            SilverArc.Messages.Ludo.PlayerColor.Green
        })
        {
            var isFrozen = color switch
            {
                SilverArc.Messages.Ludo.PlayerColor.Yellow => bs.YellowPlayer?.IsFrozen ?? false,
                SilverArc.Messages.Ludo.PlayerColor.Blue => bs.BluePlayer?.IsFrozen ?? false,
                SilverArc.Messages.Ludo.PlayerColor.Red => bs.RedPlayer?.IsFrozen ?? false,
                SilverArc.Messages.Ludo.PlayerColor.Green => bs.GreenPlayer?.IsFrozen ?? false,
                _ => false
            };

            var panel = _match?.PanelFor(color);
            if (panel == null)
                continue;

            var hasAuraNow = _activeAuras.ContainsKey(color);
            if (isFrozen && !hasAuraNow)
            {
                var aura = AuraFxScene.Instantiate<AuraFx>();
                aura.Variant = AuraFx.AuraVariant.Frozen;
                aura.Position = panel.Size * 0.5f;
                panel.AddChild(aura);
                aura.StartAura();
                _activeAuras[color] = aura;
            }
            else if (!isFrozen && hasAuraNow)
            {
                _activeAuras[color].StopAura();
                _activeAuras[color].QueueFree();
                _activeAuras.Remove(color);
            }
        }
    }
}
