/*
 * Drives a Snakes & Ladders board view from server state snapshots. Each ApplyState call stores
 * the snapshot in _lastState and builds the board lazily once the control has a usable size. It
 * then updates tokens, power cells, inventories and one-shot effects by comparing with what was
 * seen before. Local input has two paths: the dice sends a roll, and inventory slots either send a
 * power at once or start a targeting mode on the opponent panels. Targeting mode attaches
 * per-panel handlers that ClearPowerTargeting must detach. Resizes rebuild the board from the
 * stored definition and replay the last state.
 */
using System.Collections.Generic;
using Godot;
using SilverArc;
using SilverArc.Messages;
using SilverArc.SnakesAndLadders;

namespace Calbemex;

/// <summary>
/// Snakes & Ladders game controller. Owns the 10x10 board, tokens, dice, and local
/// state sync from server <c>SnlStateData</c> messages.
/// </summary>
public partial class SnlGameController : Control
{
    /// <summary>
    /// Board container; OnBoardResized listens to its Resized signal and reads its size to decide
    /// whether a rebuild is possible.
    /// </summary>
    private Control _board = null!;
    /// <summary>
    /// Parent of the board renderer; BuildBoard frees all of its children before adding a new
    /// renderer.
    /// </summary>
    private Node2D _cells = null!;
    private Node2D _pieces = null!;
    private Node2D _tokens = null!;
    /// <summary>
    /// Optional: looked up with GetNodeOrNull, so every use is null-guarded.
    /// </summary>
    private SnlDice? _diceVisual;
    private SnlBoardRenderer? _boardRenderer;
    private PlayerPanel? _localPanel;
    /// <summary>
    /// Opponent panels registered by BindOpponentPanels, held without duplicates; targeting mode
    /// only attaches handlers to panels in this list.
    /// </summary>
    private readonly List<PlayerPanel> _subscribedOpponentPanels = new();

    // Per-panel handler refs so Cancel / unbind can detach exactly the listener
    // attached for the current power selection.
    private readonly Dictionary<PlayerPanel, PlayerPanel.PowerSlotClickedEventHandler>
        _slotHandlers = new();
    private readonly Dictionary<PlayerPanel, PlayerPanel.PanelClickedEventHandler>
        _panelHandlers = new();

    /// <summary>
    /// Index i holds the token for players[i] in the current snapshot; UpdateTokens grows or
    /// shrinks the list to match the player count.
    /// </summary>
    private readonly List<SnlToken> _tokenNodes = new();
    /// <summary>
    /// Cells currently marked as power cells on the renderer; diffed against each new snapshot so
    /// only changes touch the cells.
    /// </summary>
    private readonly HashSet<int> _activePowerCells = new();
    /// <summary>
    /// Cells marked occupied on the last update, so cells that empty out can be unmarked.
    /// </summary>
    private readonly HashSet<int> _occupiedCells = new();

    // Previous inventory-count snapshot per color, used for power-gain flash.
    private readonly Dictionary<int, int> _prevSnlInventoryCount = new();
    /// <summary>
    /// False until the first inventory snapshot is recorded, so inventories that already exist on
    /// the first frame do not trigger a gain flash.
    /// </summary>
    private bool _snlInventoryRecorded;

    // Frozen overlays per panel (lazily created).
    private readonly Dictionary<PlayerPanel, ColorRect> _frozenOverlays = new();

    private LocalPowerDock? _localPowerDock;
    private LudoPowerHintBar? _hintBar;
    /// <summary>
    /// Hash of the last power event shown, so a repeated snapshot carrying the same event does not
    /// toast again.
    /// </summary>
    private ulong _lastPowerEventHash;
    /// <summary>
    /// PowerNone means no targeting is in progress; any other value is the offensive power waiting
    /// for a target.
    /// </summary>
    private SnlPowerType _pendingPower = SnlPowerType.PowerNone;
    private bool _boardBuilt;
    private SnlSeatManager? _seats;
    private SnlBoardDefinition? _boardDef;
    /// <summary>
    /// Hash of the last snake/ladder transition animated by UpdateTokens; the effect hash below is
    /// tracked on its own so both run once per move.
    /// </summary>
    private ulong _lastTransitionAnimHash;
    private ulong _lastMoveFxHash;
    /// <summary>
    /// Latest snapshot; replayed after resizes and read by the click handlers to look up
    /// inventories.
    /// </summary>
    private SnlStateData? _lastState;

    /// <summary>
    /// Loaded once for the type; the spawn helpers skip the effect if the load returned null.
    /// </summary>
    private static readonly PackedScene? HitFxScene =
        GD.Load<PackedScene>("res://scenes/shared/hit_fx.tscn");
    private static readonly PackedScene? GlowFxScene =
        GD.Load<PackedScene>("res://scenes/shared/glow_fx.tscn");

    public override void _Ready()
    {
        // The % prefix resolves scene-unique names, so these nodes must exist in this scene or
        // GetNode fails.
        _board  = GetNode<Control>("%Board");
        _cells  = GetNode<Node2D>("%Cells");
        _pieces = GetNode<Node2D>("%Pieces");
        _tokens = GetNode<Node2D>("%Tokens");

        // The dice is looked up from the owning scene root when there is one, because it may sit
        // outside this control's subtree.
        var scene = Owner ?? (Node)this;
        _diceVisual = scene.GetNodeOrNull<SnlDice>("%DiceVisual");
        if (_diceVisual is not null)
            _diceVisual.Clicked += OnDiceClicked;

        _board.Resized += OnBoardResized;
    }

    public void ApplyState(SnlStateData state)
    {
        // Stored before the size check so OnBoardResized can replay this snapshot if the board
        // could not be built yet.
        _lastState = state;
        var board = state.BoardState;

        // Build board lazily on first valid frame.
        if (!_boardBuilt)
        {
            var rect = GetRect().Size;
            // A control under 10 px on either axis has not been laid out yet; building now would
            // give near-zero cell sizes, so the frame is skipped and a later resize retries.
            if (rect.X < 10 || rect.Y < 10) return;
            // The board definition is taken only from the first buildable snapshot and reused for
            // every later rebuild.
            _boardDef = board.Board;
            BuildBoard(_boardDef);
            _boardBuilt = true;
        }

        // Tokens come first because UpdateTokens sets cell occupancy on the renderer that
        // BuildBoard just created.
        UpdateTokens(board);
        UpdatePowerCells(board);
        // Must run before UpdatePowerInventories so the gain flash is compared against the
        // previous counts.
        DiffSnlInventoryFeedback(state);
        UpdatePowerInventories(state);
        HandlePowerEvent(board.LastPowerEvent);
        HandleLastMoveFx(board.LastMove);

        // Update dice face from server value.
        var dice = board.PendingDiceValues is { Length: > 0 } ? board.PendingDiceValues[0] : board.LastDiceValue;
        // Values outside 1–6, such as 0 before any roll, leave the current face as it is.
        if (dice >= 1 && dice <= 6)
            _diceVisual?.ShowFace(dice);

        var localId = GameManager.Instance?.MyTitlePlayerId ?? "";
        // An empty local id never matches, so an unidentified client never gets the dice.
        var isMyTurn = !string.IsNullOrEmpty(localId) &&
                       (board.CurrentPlayer?.PlayerId == localId);
        // The dice is clickable only when it is the local player's turn and the server still
        // expects a roll.
        var isLocalTurn = isMyTurn && board.NeedsRoll;

        if (_diceVisual is not null)
        {
            Color? myColor = null;
            // The dice is tinted with the local seat color when the seat manager can resolve it;
            // otherwise null is passed.
            if (_seats is not null && _seats.TryGetColorForPlayerId(localId, out var colorIdx))
                myColor = PlayerPanelColors.For(colorIdx);
            _diceVisual.SetClickable(isLocalTurn, myColor);
        }

        // The dock gets the plain turn flag, not the roll flag, so powers stay usable during the
        // local turn even after rolling.
        RenderLocalDock(state, isMyTurn);
    }

    private void RenderLocalDock(SnlStateData state, bool isLocalTurn)
    {
        // Unlike the panel view, the local player is found here by player id, and only the first
        // matching player is used.
        if (_localPowerDock is null) return;

        var localId = GameManager.Instance?.MyTitlePlayerId ?? "";
        if (string.IsNullOrEmpty(localId)) return;

        // Three slots; a slot with no inventory entry keeps a null texture and the default color,
        // which renders as empty.
        var texes  = new Texture2D?[3];
        var colors = new Color[3];
        foreach (var p in state.BoardState.Players)
        {
            if (p.PlayerId != localId) continue;
            for (int i = 0; i < 3; i++)
            {
                var inv = p.PowerInventory;
                if (inv is not null && i < inv.Count)
                {
                    texes[i]  = SnlPowerCatalog.IconFor(inv[i].PowerType);
                    colors[i] = SnlPowerCatalog.TintFor(inv[i].PowerType);
                }
            }
            break;
        }
        _localPowerDock.Render(texes, colors);
        _localPowerDock.SetActive(isLocalTurn);
    }

    public override void _ExitTree()
    {
        // Detaches every signal hookup made by _Ready and the Bind methods; ClearPowerTargeting
        // then removes any handlers still attached to opponent panels.
        if (_diceVisual is not null) _diceVisual.Clicked -= OnDiceClicked;
        if (_board is not null) _board.Resized -= OnBoardResized;
        if (_localPanel is not null) _localPanel.PowerSlotClicked -= OnLocalSlotClicked;
        if (_localPowerDock is not null) _localPowerDock.SlotClicked -= OnLocalSlotClicked;
        if (_hintBar is not null) _hintBar.CancelPressed -= OnHintBarCancelPressed;
        ClearPowerTargeting();
    }

    public void BindLocalPanel(PlayerPanel panel)
    {
        // The old panel is detached before the new one is attached, so rebinding never leaves two
        // panels firing the slot handler.
        if (_localPanel is not null) _localPanel.PowerSlotClicked -= OnLocalSlotClicked;
        _localPanel = panel;
        // Both the local panel and the dock route slot clicks to the same handler, so either one
        // can start or cancel targeting.
        if (_localPanel is not null) _localPanel.PowerSlotClicked += OnLocalSlotClicked;
    }

    public void BindLocalPowerDock(LocalPowerDock dock)
    {
        if (_localPowerDock is not null) _localPowerDock.SlotClicked -= OnLocalSlotClicked;
        _localPowerDock = dock;
        if (_localPowerDock is not null) _localPowerDock.SlotClicked += OnLocalSlotClicked;
    }

    /// <summary>
    /// Without a seat manager, inventory rendering, gain flashes and slot lookups all return early.
    /// </summary>
    public void BindSeatManager(SnlSeatManager seats) => _seats = seats;

    public void BindHintBar(LudoPowerHintBar bar)
    {
        if (_hintBar is not null) _hintBar.CancelPressed -= OnHintBarCancelPressed;
        _hintBar = bar;
        if (_hintBar is not null) _hintBar.CancelPressed += OnHintBarCancelPressed;
    }

    /// <summary>
    /// Only records panels; handlers are attached per targeting session in BeginTargetingForPower.
    /// Null and already-registered panels are skipped.
    /// </summary>
    public void BindOpponentPanels(params PlayerPanel[] panels)
    {
        foreach (var p in panels)
        {
            if (p is null) continue;
            if (_subscribedOpponentPanels.Contains(p)) continue;
            _subscribedOpponentPanels.Add(p);
        }
    }

    // ---- Board builder ----

    private void BuildBoard(SnlBoardDefinition board)
    {
        // QueueFree defers deletion to the end of the frame, so old nodes may still be present
        // while the new renderer is added.
        foreach (var child in _cells.GetChildren())   child.QueueFree();
        foreach (var child in _pieces.GetChildren()) child.QueueFree();

        var boardRect = GetRect();
        var s = boardRect.Size;
        // The board is square, using the smaller side of this control; for a 700×600 rect, side =
        // 600 and cellSize = 600 / Cols.
        float side = Mathf.Min(s.X, s.Y);
        var boardSize = new Vector2(side, side);
        var cellSize  = side / SnlBoardLayout.Cols;
        var renderer = new SnlBoardRenderer { BoardSize = boardSize };
        _cells.AddChild(renderer);
        _boardRenderer = renderer;
        // Ladders (above cells, below snakes).
        foreach (var l in board.Ladders)
        {
            // Ladders join cell centers, while snakes below use attach points computed toward the
            // opposite end.
            var from = SnlBoardLayout.CellCenter(l.From, boardSize);
            var to   = SnlBoardLayout.CellCenter(l.To, boardSize);
            var ladder = new LadderRenderer();
            ScaleLadder(ladder, cellSize);
            renderer.AddChild(ladder);
            // Z index 2 for ladders and 3 for snakes keeps snakes drawn over ladders wherever they
            // cross.
            ladder.ZIndex = 2;
            ladder.Refresh(from, to);
        }

        // Snakes (per-color serpent renderers, above ladders and cells).
        var colors = SnakeRenderer.Colors.All;
        int colorIdx = 0;
        foreach (var snakeDef in board.Snakes)
        {
            var from = SnlBoardLayout.CellAttachPoint(snakeDef.From, snakeDef.To, boardSize);
            var to = SnlBoardLayout.CellAttachPoint(snakeDef.To, snakeDef.From, boardSize);
            // Colors cycle through the palette with a modulo, so a board with more snakes than
            // colors repeats them in order.
            var snake = new SnakeRenderer { BodyColor = colors[colorIdx++ % colors.Length] };
            float dist = from.DistanceTo(to);
            ScaleSnakeByDistance(snake, dist, cellSize);
            renderer.AddChild(snake);
            snake.ZIndex = 3;
            snake.Refresh(from, to);
        }
    }

    private void OnBoardResized()
    {
        // If the first snapshot arrived before layout, the resize retries the whole ApplyState,
        // which builds the board and refreshes everything.
        if (!_boardBuilt && _lastState is not null)
        {
            ApplyState(_lastState);
            return;
        }
        if (!_boardBuilt || _boardDef is null || _lastState is null) return;

        var size = _board.GetRect().Size;
        if (size.X < 10 || size.Y < 10) return;

        // Rebuilding creates fresh cell nodes with no marks, so _activePowerCells is cleared to
        // make UpdatePowerCells re-mark every live power cell.
        BuildBoard(_boardDef);
        _activePowerCells.Clear();
        // Occupied cells need no reset: UpdateTokens marks every occupied cell on each call, not
        // just new ones.
        UpdateTokens(_lastState.BoardState);
        UpdatePowerCells(_lastState.BoardState);
    }

    private void UpdatePowerCells(SnlBoardStateData boardState)
    {
        if (_boardRenderer is null) return;

        // Gather the set of cells that currently have power cells live.
        var newCells = new HashSet<int>();
        if (boardState.PowerCells is not null)
        {
            foreach (var pc in boardState.PowerCells)
                newCells.Add(pc.Cell);
        }

        // Mark newly-added power cells.
        foreach (var pos in newCells)
        {
            // Only changed cells are touched. With old {12, 40} and new {40, 57}, cell 57 is
            // marked, cell 12 is unmarked, and 40 is left as it is.
            if (!_activePowerCells.Contains(pos))
                _boardRenderer.GetCell(pos)?.SetPowerCell(true);
        }

        // Unmark power cells that left.
        foreach (var pos in _activePowerCells)
        {
            if (!newCells.Contains(pos))
                _boardRenderer.GetCell(pos)?.SetPowerCell(false);
        }

        // The set is rebuilt in place instead of replaced because the field is readonly.
        _activePowerCells.Clear();
        foreach (var pos in newCells)
            _activePowerCells.Add(pos);
    }

    // ---- Token rendering ----

    private void UpdateTokens(SnlBoardStateData boardState)
    {
        var players = boardState.Players;
        // A null or empty player list leaves the existing tokens and occupancy untouched.
        if (players is null || players.Length == 0) return;

        var boardRect = GetRect();
        var s = boardRect.Size;
        float side = Mathf.Min(s.X, s.Y);
        var boardSize = new Vector2(side, side);
        var cellSize = side / SnlBoardLayout.Cols;

        var lastMove = boardState.LastMove;
        // Only snake or ladder moves get the two-step slide; ordinary moves go straight to the
        // final cell.
        bool moveFlash = lastMove is not null && (lastMove.HitSnake || lastMove.HitLadder);
        string? flashPlayerId = null;
        Vector2 flashLandedPos = Vector2.Zero;
        if (moveFlash)
        {
            // Hash once per transition.
            ulong transitionHash =
                ((ulong)(((lastMove!.PlayerId?.GetHashCode() ?? 0) & 0xFFFFL) << 32))
                | ((ulong)(byte)lastMove!.FromPosition << 24)
                | ((ulong)(byte)lastMove.LandedPosition << 16)
                | ((ulong)(byte)lastMove.FinalPosition << 8)
                | (ulong)(lastMove.HitSnake ? 1 : 2);
            // The same transition seen again in a later snapshot is ignored, so the slide plays
            // once even though LastMove stays set.
            if (transitionHash == _lastTransitionAnimHash) moveFlash = false;
            else
            {
                _lastTransitionAnimHash = transitionHash;
                flashPlayerId = lastMove.PlayerId;
                flashLandedPos = SnlBoardLayout.CellCenter(lastMove.LandedPosition, boardSize);
            }
        }

        // Ensure one token node per player.
        while (_tokenNodes.Count < players.Length)
        {
            // PlayerIndex is fixed when the token is created, so token i always stands for seat i
            // in the players array.
            var tok = new SnlToken { PlayerIndex = _tokenNodes.Count };
            _tokens.AddChild(tok);
            _tokenNodes.Add(tok);
        }
        while (_tokenNodes.Count > players.Length)
        {
            // Extra tokens are removed from the end, keeping the index-to-player mapping for the
            // remaining ones.
            var extra = _tokenNodes[^1];
            _tokenNodes.RemoveAt(_tokenNodes.Count - 1);
            extra.QueueFree();
        }

        // Group tokens by destination position.
        var groups = new Dictionary<int, List<int>>();
        for (int i = 0; i < players.Length; i++)
        {
            int pos = players[i].Position;
            // A position of 0 or below means the player is off the board; such players join no
            // group and their token is hidden below.
            if (pos <= 0) continue;
            if (!groups.ContainsKey(pos)) groups[pos] = new List<int>();
            groups[pos].Add(i);
        }

        // Update occupancy tracking for newly occupied/vacated cells.
        foreach (var oldPos in _occupiedCells)
        {
            // Cells in the old set but missing from the new groups are unmarked before every
            // occupied cell is marked again.
            if (!groups.ContainsKey(oldPos))
                _boardRenderer?.GetCell(oldPos)?.SetOccupied(false);
        }
        foreach (var newPos in groups.Keys)
            _boardRenderer?.GetCell(newPos)?.SetOccupied(true);
        _occupiedCells.Clear();
        foreach (var key in groups.Keys) _occupiedCells.Add(key);

        // Token spacing unit: 18 % of the cell size.
        float tokenDiameter = cellSize * 0.18f;

        // Each token is placed at its cell center, shifted when the cell is shared.
        for (int i = 0; i < players.Length; i++)
        {
            var tok = _tokenNodes[i];
            int pos = players[i].Position;
            if (pos <= 0)
            {
                tok.Visible = false;
                continue;
            }
            tok.Visible = true;

            var center = SnlBoardLayout.CellCenter(pos, boardSize);

            // Multi-ball offset within cell.
            var group = groups[pos];
            int idx  = group.IndexOf(i);
            // Solo mode tells the token whether it is alone in its cell.
            tok.SetSolo(group.Count == 1);
            if (group.Count == 2)
            {
                // With two tokens the offset is ±tokenDiameter: with cellSize 60, tokenDiameter =
                // 10.8, so index 0 moves −10.8 px and index 1 moves +10.8 px in x.
                float offset = (idx - 0.5f) * tokenDiameter * 2f;
                center += new Vector2(offset, 0);
            }
            else if (group.Count >= 3)
            {
                // Three or more tokens fill a 2-wide grid: index 0 goes to (−d,−d), 1 to (+d,−d),
                // 2 to (−d,+d) and 3 to (+d,+d). A fifth token (index 4, row 2) lands at y = +3d,
                // outside the 2×2 block.
                int col = idx & 1;
                int row = idx >> 1;
                float offX = (col - 0.5f) * tokenDiameter * 2f;
                float offY = (row - 0.5f) * tokenDiameter * 2f;
                center += new Vector2(offX, offY);
            }

            // Token positions are top-left corners, so half the token size is subtracted to center
            // it on the computed point.
            var halfSize = tok.Size * 0.5f;
            var finalPos = center - halfSize;

            if (moveFlash && players[i].PlayerId == flashPlayerId)
            {
                // Server has already placed the player at FinalPosition.
                // Animate: landedPos → finalPos so the "hit" pose is briefly visible.
                var landedPos = flashLandedPos - halfSize;
                // The task is discarded on purpose; the slide runs on its own while the loop
                // places the other tokens.
                _ = SlideTokenAsync(tok, landedPos, finalPos);
            }
            else
            {
                _ = tok.MoveToAsync(finalPos);
            }
        }
    }

    private static async System.Threading.Tasks.Task SlideTokenAsync(
        SnlToken token, Vector2 landedPos, Vector2 finalPos)
    {
        // Two steps: 0.22 s to the cell where the die landed, then 0.5 s along the snake or ladder
        // to the final cell.
        await token.MoveToAsync(landedPos, 0.22f);
        await token.MoveToAsync(finalPos, 0.5f);
    }

    // ---- Input ----

    private void OnDiceClicked()
    {
        // The dice is disabled before the roll is sent so a double click cannot send two rolls;
        // the next snapshot re-enables it if a roll is still needed.
        _diceVisual?.SetClickable(false);
        GameManager.Instance?.Snl?.SendRoll();
    }

    // ---- Power inventory UI + targeting ----

    private void DiffSnlInventoryFeedback(SnlStateData state)
    {
        // Detect inventory growth → spawn flash on the new slot.
        if (_seats is null) return;
        foreach (var player in state.BoardState.Players)
        {
            int currentCount = player.PowerInventory?.Count ?? 0;
            // A flash happens only after a baseline exists and the count for this color grew. A
            // color seen for the first time just records its count.
            if (_snlInventoryRecorded
                && _prevSnlInventoryCount.TryGetValue(player.ColorIndex, out var prev)
                && currentCount > prev)
            {
                // The new power is taken to be in the last slot: going from 1 to 2 entries flashes
                // slot 1.
                int slotIdx = currentCount - 1;
                var pt      = player.PowerInventory![slotIdx].PowerType;
                var panel   = _seats.PanelFor(player.ColorIndex);
                if (panel is not null)
                {
                    var flashTex  = SnlPowerCatalog.IconFor(pt);
                    var flashColor = SnlPowerCatalog.TintFor(pt);
                    if (flashTex is not null)
                        panel.PlayPowerGainAsync(slotIdx, SnlPowerCatalog.AllIcons(), flashTex, flashColor);
                }
            }
            // The count is updated on every pass, so a shrink after stealing or use just lowers
            // the baseline without any effect.
            _prevSnlInventoryCount[player.ColorIndex] = currentCount;
        }
        _snlInventoryRecorded = true;
    }

    private void UpdatePowerInventories(SnlStateData state)
    {
        if (_seats is null) return;
        const int slotCount = 3;

        foreach (var player in state.BoardState.Players)
        {
            var panel = _seats.PanelFor(player.ColorIndex);
            if (panel is null) continue;

            // Same three-slot layout as the local dock; slots past the inventory length stay
            // empty.
            var texes  = new Texture2D?[slotCount];
            var colors = new Color[slotCount];
            for (int i = 0; i < slotCount; i++)
            {
                var inv = player.PowerInventory;
                if (inv is not null && i < inv.Count)
                {
                    texes[i]  = SnlPowerCatalog.IconFor(inv[i].PowerType);
                    colors[i] = SnlPowerCatalog.TintFor(inv[i].PowerType);
                }
            }
            panel.RenderInventory(texes, colors);
            panel.SetShieldActive(player.HasShield);
            // Shield and frozen state are reapplied every snapshot, so clearing either on the
            // server removes it here on the next frame.
            ApplyFrozenOverlay(panel, player.IsFrozen);
        }
    }

    private void ApplyFrozenOverlay(PlayerPanel panel, bool frozen)
    {
        // One overlay per panel, created the first time it is needed and then only shown or
        // hidden.
        if (!_frozenOverlays.TryGetValue(panel, out var overlay))
        {
            // Ignore mouse filter lets clicks pass through the tint to the panel, so a frozen
            // panel stays targetable.
            overlay = new ColorRect
            {
                Name        = "FrozenOverlay",
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Color       = new Color(0.55f, 0.82f, 0.98f, 0.30f),
                Visible     = false,
            };
            overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            panel.AddChild(overlay);
            _frozenOverlays[panel] = overlay;
        }
        overlay.Visible = frozen;
    }

    private void OnLocalSlotClicked(int slotIndex)
    {
        // Any slot click while targeting cancels it, so clicking the slot again works as a toggle
        // off.
        if (_pendingPower != SnlPowerType.PowerNone)
        {
            ClearPowerTargeting();
            return;
        }

        // Look up power at this slot in local inventory.
        var myColor = _seats?.MyColorIndex ?? -1;
        if (myColor < 0 || _lastState is null) return;
        SnlPlayerState? mePlayer = null;
        foreach (var p in _lastState.BoardState.Players)
            if (p.ColorIndex == myColor) { mePlayer = p; break; }
        var inv = mePlayer?.PowerInventory;
        if (inv is null || slotIndex >= inv.Count) return;
        var power = inv[slotIndex].PowerType;
        if (power == SnlPowerType.PowerNone) return;

        // Shield patch — already active.
        if (power == SnlPowerType.PowerShield)
        {
            // A shield in the inventory is already active, so clicking it only shows an info toast
            // and sends nothing.
            DialogManager.Instance?.Toast("سپر فعال است — اولین حملهٔ حریف را خنثی می\u200Cکند.", ToastType.Info);
            return;
        }

        // Self-targeting powers → send immediately.
        if (SnlPowerCatalog.IsSelfPower(power))
        {
            GameManager.Instance?.Snl?.SendPowerActivation(new SnlPowerActivation { PowerType = power });
            return;
        }

        // Offensive — enter targeting mode.
        if (SnlPowerCatalog.IsOffensivePower(power))
            BeginTargetingForPower(power);
    }

    private void BeginTargetingForPower(SnlPowerType power)
    {
        if (_lastState is null) return;
        var localId = GameManager.Instance?.MyTitlePlayerId ?? "";

        // Targeting opens only if some other player with a non-empty id has not won; otherwise a
        // toast is shown and no state changes.
        bool hasOpponent = false;
        foreach (var p in _lastState.BoardState.Players)
        {
            if (string.IsNullOrEmpty(p.PlayerId)) continue;
            if (p.PlayerId == localId) continue;
            if (p.HasWon) continue;
            hasOpponent = true;
            break;
        }
        if (!hasOpponent)
        {
            DialogManager.Instance?.Toast("حریفی برای هدف\u200Cگیری نیست.", ToastType.Info);
            return;
        }

        // Set before handlers are attached; the click handlers check it to ignore clicks that
        // arrive after a cancel.
        _pendingPower = power;
        var powerTex  = SnlPowerCatalog.IconFor(power);
        var powerName = SnlPowerCatalog.NameOf(power);

        if (power == SnlPowerType.PowerThiefReal)
        {
            // The thief targets a slot, not a player, so opponent inventories become clickable and
            // their filled slots are highlighted.
            HighlightOpponentOccupiedSlots(localId);
            foreach (var panel in _subscribedOpponentPanels)
            {
                panel.SetInventoryInteractive(true);
                // Each lambda captures its own panel so the handler knows which opponent was
                // clicked. The exact delegate is stored so ClearPowerTargeting can unsubscribe it.
                var captured = panel;
                PlayerPanel.PowerSlotClickedEventHandler handler =
                    (slot) => OnOpponentSlotClickedForPanel(captured, slot);
                _slotHandlers[captured] = handler;
                captured.PowerSlotClicked += handler;
            }
            _hintBar?.Show(powerTex, powerName, "روی قدرتی که می\u200Cخواهی بدزدی کلیک کن.");
        }
        else
        {
            // Freeze and other offensive powers target a whole player, so panels are made
            // targetable and listen for a panel click.
            foreach (var panel in _subscribedOpponentPanels)
            {
                var captured = panel;
                PlayerPanel.PanelClickedEventHandler handler = () => OnOpponentPanelClickedForPanel(captured);
                _panelHandlers[captured] = handler;
                captured.SetTargetable(true);
                captured.PanelClicked += handler;
            }
            // Freeze gets its own hint; every other panel-targeted power uses the push-back hint.
            string hint = power == SnlPowerType.PowerFreezeReal
                ? "روی بازیکنی که می\u200Cخواهی فریز کنی کلیک کن."
                : "روی بازیکنی که می\u200Cخواهی به عقب برانی کلیک کن.";
            _hintBar?.Show(powerTex, powerName, hint);
        }
    }

    private void OnOpponentSlotClickedForPanel(PlayerPanel panel, int slotIndex)
    {
        // Ignores slot clicks unless the pending power is the thief.
        if (_pendingPower != SnlPowerType.PowerThiefReal) return;
        if (_lastState is null) return;

        var victimId = panel.PlayerId;
        if (string.IsNullOrEmpty(victimId)) return;

        // The victim is found by the panel's player id in the stored snapshot, and the clicked
        // slot must hold a real power.
        SnlPlayerState? victim = System.Linq.Enumerable.FirstOrDefault(
            _lastState.BoardState.Players, p => p.PlayerId == victimId);
        var inv = victim?.PowerInventory;
        if (inv is null || slotIndex >= inv.Count) return;

        var stolen = inv[slotIndex].PowerType;
        if (stolen == SnlPowerType.PowerNone) return;

        GD.Print($"[SnlPower] Thief target={victimId} slot={slotIndex} power={stolen}");
        // Sends the stolen power type and slot index along with the victim, then leaves targeting
        // mode.
        GameManager.Instance?.Snl?.SendPowerActivation(new SnlPowerActivation
        {
            PowerType           = SnlPowerType.PowerThiefReal,
            TargetPlayerId      = victimId,
            TargetPowerType     = stolen,
            TargetVictimSlotIndex = slotIndex,
        });
        ClearPowerTargeting();
    }

    private void OnOpponentPanelClickedForPanel(PlayerPanel panel)
    {
        // A stray panel click after a cancel finds PowerNone and does nothing.
        if (_pendingPower == SnlPowerType.PowerNone) return;
        var id = panel.PlayerId;
        if (string.IsNullOrEmpty(id)) return;

        GD.Print($"[SnlPower] {_pendingPower} target={id}");
        GameManager.Instance?.Snl?.SendPowerActivation(new SnlPowerActivation
        {
            PowerType       = _pendingPower,
            TargetPlayerId  = id,
        });
        ClearPowerTargeting();
    }

    private void OnHintBarCancelPressed() => ClearPowerTargeting();

    private void ClearPowerTargeting()
    {
        // Resetting first means clicks arriving later are ignored. The method can run with nothing
        // pending and then only resets the panels.
        _pendingPower = SnlPowerType.PowerNone;
        foreach (var panel in _subscribedOpponentPanels)
        {
            // Only panels that got a handler in this session are unsubscribed; the dictionary
            // entries are removed so a later session starts fresh.
            if (_slotHandlers.TryGetValue(panel, out var slotHandler))
            {
                panel.PowerSlotClicked -= slotHandler;
                _slotHandlers.Remove(panel);
                panel.SetInventoryInteractive(false);
            }
            if (_panelHandlers.TryGetValue(panel, out var panelHandler))
            {
                panel.PanelClicked -= panelHandler;
                _panelHandlers.Remove(panel);
            }
            // Targetable and slot-selection state are cleared on every registered panel, whatever
            // mode was active.
            panel.SetTargetable(false);
            panel.ClearSlotSelection();
        }
        _hintBar?.Hide();
    }

    private void HighlightOpponentOccupiedSlots(string localId)
    {
        if (_lastState is null) return;
        foreach (var panel in _subscribedOpponentPanels)
        {
            var victimId = panel.PlayerId;
            // Panels with no id, or the local player's panel, are skipped.
            if (string.IsNullOrEmpty(victimId) || victimId == localId) continue;
            var player = System.Linq.Enumerable.FirstOrDefault(
                _lastState.BoardState.Players, p => p.PlayerId == victimId);
            var inv = player?.PowerInventory;
            if (inv is null) continue;
            // Marks every index that has an inventory entry, up to the inventory length.
            for (int i = 0; i < inv.Count; i++)
                panel.SetSlotSelected(i, true);
        }
    }

    private void HandlePowerEvent(SnlPowerEvent? evt)
    {
        if (evt is null) return;
        // Combines the event object's hash code with its power and outcome (outcome shifted 8
        // bits) using XOR. An event with the same hash as the last one is treated as already
        // shown.
        ulong hash = (ulong)evt.GetHashCode()
                   ^ ((ulong)evt.Power)
                   ^ (((ulong)(int)evt.Outcome) << 8);
        if (hash == _lastPowerEventHash) return;
        _lastPowerEventHash = hash;

        // Each outcome maps to a fixed toast; Applied adds the power name, and outcomes not listed
        // show nothing.
        string? msg = evt.Outcome switch
        {
            SnlPowerEventOutcome.Resisted     => "سپر حریف حمله را خنثی کرد!",
            SnlPowerEventOutcome.ThiefNoTarget  => "دزد چیزی نیافت.",
            SnlPowerEventOutcome.ThiefNoSpace   => "انبار قدرت\u200Cها پر است.",
            SnlPowerEventOutcome.InvalidTarget  => "هدف معتبری یافت نشد.",
            SnlPowerEventOutcome.TargetNotFound => "هدف نامعتبر.",
            SnlPowerEventOutcome.AlreadyOwns    => "این قدرت قبلاً در انبار است.",
            SnlPowerEventOutcome.Applied        => SnlPowerCatalog.NameOf(evt.Power) + " اعمال شد.",
            _                                   => null,
        };
        if (!string.IsNullOrEmpty(msg))
            DialogManager.Instance?.Toast(msg, ToastType.Info);
    }

    private void HandleLastMoveFx(SnlMoveResult? move)
    {
        // Only snake or ladder hits get an effect, and only once the board renderer exists.
        if (move is null || (!move.HitSnake && !move.HitLadder)) return;
        if (_boardRenderer is null) return;

        // Because << binds tighter than ^, this is (from<<20) ^ (landed<<10) ^ final, then XOR
        // 0xA5 for a snake or 0x5A for a ladder. For 14→17→7 on a snake: 14680064 ^ 17408 ^ 7 ^
        // 0xA5.
        ulong hash = (ulong)((long)move.FromPosition << 20 ^ (long)move.LandedPosition << 10 ^ move.FinalPosition) ^ (ulong)(move.HitSnake ? 0xA5 : 0x5A);
        if (hash == _lastMoveFxHash) return;
        _lastMoveFxHash = hash;

        var size = GetRect().Size;
        float side = Mathf.Min(size.X, size.Y);
        var boardSize = new Vector2(side, side);
        var landedCenter = SnlBoardLayout.CellCenter(move.LandedPosition, boardSize);

        // Snakes get the capture hit effect and ladders a glow, both on the cell where the die
        // landed, not the final cell.
        if (move.HitSnake)       SpawnHitFx(landedCenter);
        else                     SpawnGlowFx(landedCenter);
    }

    private void SpawnHitFx(Vector2 center)
    {
        if (HitFxScene is null || _boardRenderer is null) return;
        var fx = HitFxScene.Instantiate<HitFx>();
        fx.Variant = HitFx.HitVariant.Capture;
        fx.Position = center;
        _boardRenderer.AddChild(fx);
        fx.Play();
        // The timer keeps running while the tree is paused, so the effect is still freed. The
        // validity check skips nodes already freed with the board.
        GetTree().CreateTimer(1.2f, processAlways: true).Timeout +=
            () => { if (GodotObject.IsInstanceValid(fx)) fx.QueueFree(); };
    }

    private void SpawnGlowFx(Vector2 center)
    {
        if (GlowFxScene is null || _boardRenderer is null) return;
        var fx = GlowFxScene.Instantiate<GlowFx>();
        // The glow is a fixed 96×96 control, so its top-left is set 48 px up and left of the
        // center to center it.
        fx.SetTint(new Color(1.0f, 0.9f, 0.4f, 1.0f), 0.35f, 0.85f);
        fx.CustomMinimumSize = new Vector2(96, 96);
        fx.Size     = new Vector2(96, 96);
        fx.Position = center - new Vector2(48, 48);
        _boardRenderer.AddChild(fx);
        GetTree().CreateTimer(0.9f, processAlways: true).Timeout +=
            () => { if (GodotObject.IsInstanceValid(fx)) fx.QueueFree(); };
    }

    // ---- Per-element scaling helpers ----

    /// Head and body sizes scale with the cell size, clamped to 14–26 px.
    private static void ScaleSnakeByDistance(SnakeRenderer r, float dist, float cellSize)
    {
        const float unit = 0.22f;
        // For cellSize 60, 60 × 0.22 = 13.2 is clamped to 14; for cellSize 100 it gives 22, with
        // shoulder half-width 8.36 and tail half-width 3.74.
        float length = Mathf.Clamp(cellSize * unit, 14f, 26f);
        r.HeadRadius    = length;
        r.ShoulderHalf  = length * 0.38f;
        r.TailHalf      = length * 0.17f;
        r.CurveFactor   = 0.33f;
        r.Segments      = 28;
        r.ScaleCount    = 5;
        // ---- Idle: gentle S-wiggle ----
        r.IdleWiggle    = true;
        r.WiggleAmplitude = 17.4f;
        r.WiggleSpeed   = 2.0f;
        // ---- Body breathing ----
        r.BodyBreathing = true;
        r.BreathAmplitude = 0f;
        r.BreathSpeed     = 0.82f;
    }

    /// Fixed ladder rail and rung metrics.
    private static void ScaleLadder(LadderRenderer r, float cellSize)
    {
        // These values are fixed pixel sizes; the rails and rungs do not change with the cell
        // size.
        r.RailSpacing    = 48f;
        r.RailWidth      = 5f;
        r.RungWidth      = 5f;
        r.RungOverhang   = 8.4f;
        r.RungSpacing    = 38f;
        r.RungAngleDeg   = 13.1f;
        r.MinRungs       = 2;
        r.StrokeWidth    = 1.9f;
    }
}
