using Godot;
using System.Threading.Tasks;
using System;
using SilverArc.Messages;
using System.Collections.Generic;

namespace Calbemex;

/// <summary>
/// Renders a backgammon board as 24 generic <see cref="BackgammonColumn"/> stacks.
///
/// Layout (each row IS an HBoxContainer; columns are its direct children, stretching to fill):
///   LeftSide/Up    -> indices 12..17 (top-left, left->right)
///   LeftSide/Down  -> indices 11..6  (bottom-left, left->right)
///   RightSide/Up   -> indices 18..23 (top-right, left->right)
///   RightSide/Down -> indices 5..0   (bottom-right, left->right)
///
/// HBoxContainer fills its parent by default, and each column is set to
/// expand horizontally and vertically within the row (`SizeFlagsHorizontal/Vertical = Expand|Fill`).
/// So every row is divided into 6 equal-width columns without manual sizing.
/// To re-layout, just resize the row containers in the editor.
/// </summary>
public partial class BackgammonBoard : Control
{
    [Signal]
    public delegate void PointClickedEventHandler(int pointIndex);

    // One scene instance per point column.
    private static readonly PackedScene ColumnScene = GD.Load<PackedScene>("res://scenes/game/backgammon/backgammon_column.tscn");

    private HBoxContainer _leftUp;
    private HBoxContainer _leftDown;
    private HBoxContainer _rightUp;
    private HBoxContainer _rightDown;
    private BackgammonDice _dice;
    private Label _barOverlay;
    private BackgammonColumn _barUp;
    private BackgammonColumn _barDown;
    private BackgammonColumn _outColumnWhite;
    private BackgammonColumn _outColumnBlack;
    private Control _debugOverlay;
    private Control _animationLayer;

    private const int BarRowWhite = 32;
    private const int BarRowBlack = 33;

    /// <summary>All 24 point columns, indexed by game point. Used for animation/registration lookups.</summary>
    private readonly BackgammonColumn[] _columns = new BackgammonColumn[24];

    public BackgammonDice Dice => _dice;

    private bool _showColumnIndices;
    private BackgammonStateData _previousState;
    private BackgammonStateData _pendingState;
    private bool _animating;

    public override void _Ready()
    {
        _leftUp = GetNode<HBoxContainer>("LeftSide/Up");
        _leftDown = GetNode<HBoxContainer>("LeftSide/Down");
        _rightUp = GetNode<HBoxContainer>("RightSide/Up");
        _rightDown = GetNode<HBoxContainer>("RightSide/Down");
        _dice = GetNode<BackgammonDice>("%Dice");
        _barOverlay = GetNode<Label>("%BarOverlay");
        _barUp = GetNode<BackgammonColumn>("%BarUp");
        _barDown = GetNode<BackgammonColumn>("%BarDown");

        // Bar columns get row index -1 and are not wired to PointClicked, so clicks on the bar
        // emit nothing.
        _barUp.Configure(pointIndex: -1, direction: ColumnStackDirection.TopDown, showIndex: false);
        _barDown.Configure(pointIndex: -1, direction: ColumnStackDirection.BottomUp, showIndex: false);

        _outColumnWhite = GetNode<BackgammonColumn>("%OutColumnWhite");
        _outColumnBlack = GetNode<BackgammonColumn>("%OutColumnBlack");
        _outColumnWhite.Configure(pointIndex: 30, direction: ColumnStackDirection.TopDown, showIndex: false);
        _outColumnBlack.Configure(pointIndex: 31, direction: ColumnStackDirection.BottomUp, showIndex: false);

        _outColumnWhite.ColumnClicked += (int idx) => EmitSignal(SignalName.PointClicked, idx);
        _outColumnBlack.ColumnClicked += (int idx) => EmitSignal(SignalName.PointClicked, idx);

        _debugOverlay = GetNode<Control>("%DebugOverlay");
        _animationLayer = new Control { Name = "AnimationLayer", MouseFilter = MouseFilterEnum.Ignore, AnchorRight = 1, AnchorBottom = 1 };
        AddChild(_animationLayer);

        // The debug overlay, point indices and mock starting position are shown only when this
        // board is run as its own scene in a debug build.
        bool isBoardScene = GetTree().CurrentScene == this;
        _debugOverlay.Visible = isBoardScene && OS.IsDebugBuild();
        _showColumnIndices = isBoardScene && OS.IsDebugBuild();

        BuildColumns();

        if (isBoardScene)
        {
            Render(MockBackgammonScenes.StartingPosition(), animate: false);
            if (OS.IsDebugBuild()) SpawnDebugAdjuster();
        }
    }

    private void SpawnDebugAdjuster()
    {
        var adjuster = new DebugBoardAdjuster
        {
            AnchorLeft = 1,
            AnchorRight = 1,
            AnchorTop = 0,
            AnchorBottom = 0,
            OffsetLeft = -380,
            OffsetTop = 52,
            OffsetRight = -12,
            OffsetBottom = 420,
            GrowHorizontal = Control.GrowDirection.Begin,
        };
        AddChild(adjuster);
        adjuster.Bind(GetNode<Control>("%LeftSide"), GetNode<Control>("%RightSide"));
    }

    private void BuildColumns()
    {
        AddColumns(_leftUp, startPoint: 12, step: 1, direction: ColumnStackDirection.TopDown);
        AddColumns(_rightUp, startPoint: 18, step: 1, direction: ColumnStackDirection.TopDown);
        AddColumns(_leftDown, startPoint: 11, step: -1, direction: ColumnStackDirection.BottomUp);
        AddColumns(_rightDown, startPoint: 5, step: -1, direction: ColumnStackDirection.BottomUp);
    }

    /// <summary>
    /// Instantiates 6 columns into <paramref name="row"/>. The columns are set to EXPAND_FILL
    /// and split the row's space equally — so each column ends up ~1/6 of the row, automatically.
    ///
    /// <paramref name="startPoint"/> is the point index of the first column in the row and
    /// <paramref name="step"/> (+1 or -1) is added for each following column.
    /// </summary>
    private void AddColumns(HBoxContainer row, int startPoint, int step, ColumnStackDirection direction)
    {
        var rowColumns = new List<BackgammonColumn>();
        for (int i = 0; i < 6; i++)
        {
            int pointIndex = startPoint + step * i;
            var column = ColumnScene.Instantiate<BackgammonColumn>();
            column.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            column.SizeFlagsVertical = SizeFlags.ExpandFill;
            row.AddChild(column);
            column.Configure(pointIndex, direction, _showColumnIndices);
            column.ColumnClicked += (int idx) => EmitSignal(SignalName.PointClicked, idx);
            // Every point 0..23 is filled exactly once by the four rows, 6 columns each, so later
            // lookups never hit null.
            _columns[pointIndex] = column;
            rowColumns.Add(column);
        }

        // Every column in this row shares the same height.
        row.Resized += () =>
        {
            // Layout may report zero height before the first sizing pass. Skipping that pass
            // avoids collapsing the columns.
            if (row.Size.Y <= 0) return;
            foreach (var c in rowColumns)
                c.Size = new Vector2(c.Size.X, row.Size.Y);
        };
        // A deferred call covers the case where the row already has its final size, since Resized
        // may then never fire.
        Callable.From(() =>
        {
            if (row.Size.Y <= 0) return;
            foreach (var c in rowColumns)
                c.Size = new Vector2(c.Size.X, row.Size.Y);
        }).CallDeferred();
    }

    /// <summary>
    /// Update the visual tally to match previousState -> state.
    /// When <paramref name="animate"/> is true, we detect a single piece move/hit
    /// and play a physical slide before applying the board counts.
    /// </summary>
    public void Render(BackgammonStateData state, bool animate = true)
    {
        var diceFaces = new List<int>(state.BoardState.Dice ?? Array.Empty<int>());
        _dice.SetFaces(diceFaces, animate);
        _barOverlay.Text = $"Bar  |  White: {state.BoardState.Player1State.PiecesOnBar}    Black: {state.BoardState.Player2State.PiecesOnBar}";

        // If already animating, defer the new state until the current animation finishes.
        if (_animating)
        {
            _pendingState = state;
            return;
        }

        if (animate && _previousState != null
            && TryDetectSingleMove(_previousState, state, out int from, out int to, out PieceColor color, out bool wasHit, out PieceColor hitColor))
        {
            // The task is discarded on purpose. _animating guards re-entry, and the finally block
            // always applies the board, so a failure still leaves the board drawn.
            _ = AnimateMoveAndApply(state, from, to, color, wasHit, hitColor);
            return;
        }

        if (animate && _previousState != null
            && TryDetectHitUndo(_previousState, state, out int hitPoint, out int sourcePoint, out PieceColor victimColor))
        {
            _ = AnimateHitUndoAndApply(state, hitPoint, sourcePoint, victimColor);
            return;
        }

        // Without animation the board is redrawn directly. This is also the path taken when the
        // diff is not one recognisable move.
        ApplyBoardCounts(state, animate: false);
        _previousState = state;
    }

    private void ApplyBoardCounts(BackgammonStateData state, bool animate)
    {
        var board = state.BoardState.Board;
        for (int i = 0; i < 24; i++)
        {
            // A null point entry is drawn as empty.
            var pointState = board[i] ?? new PointState(0, PieceColor.None);
            _columns[i].SetBeads(pointState.count, pointState.color, animate);
        }
        _barDown.SetBeads(state.BoardState.Player1State.PiecesOnBar, PieceColor.Player1, animate: false);
        _barUp.SetBeads(state.BoardState.Player2State.PiecesOnBar, PieceColor.Player2, animate: false);
        _outColumnWhite.SetBeads(state.BoardState.Player1State.PiecesOffBoard, PieceColor.Player1, animate: false);
        _outColumnBlack.SetBeads(state.BoardState.Player2State.PiecesOffBoard, PieceColor.Player2, animate: false);
    }

    private async Task AnimateMoveAndApply(BackgammonStateData state, int fromIdx, int toIdx,
        PieceColor color, bool wasHit = false, PieceColor hitColor = PieceColor.None)
    {
        _animating = true;
        try
        {
            // The columns are resolved before detaching, because the source may be the bar (32/33)
            // or an off-board tray (30/31), not only points 0..23.
            var from = ResolveColumn(fromIdx);
            var dest = ResolveColumn(toIdx);

            var bead = from.DetachTopBead(_animationLayer);
            if (bead != null)
            {
                // The next-slot position is read while the moving bead is already detached, so it
                // reflects the destination as it is currently drawn.
                var destPos = dest.GetNextBeadGlobalPosition(out var beadSize);

                // On a hit, land on top of the victim bead that is still shown on the point.
                if (wasHit && dest.GetTopBeadGlobalPosition() is Vector2 hitPos)
                    destPos = hitPos;
                bead.CustomMinimumSize = beadSize;
                bead.Size = beadSize;

                AudioManager.Instance.PlaySfx("res://assets/audio/sfx/piece_move.ogg");

                var tween = CreateTween();
                tween.SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                tween.TweenProperty(bead, "global_position", destPos, 0.40f);
                await ToSignal(tween, Tween.SignalName.Finished);

                // The flying bead is only a visual copy. The real counts come from
                // ApplyBoardCounts in the finally block, which rebuilds every column.
                bead.QueueFree();

                // If the move hit an opponent piece, animate it to the bar.
                if (wasHit)
                {
                    var barTarget = hitColor == PieceColor.Player1 ? _barDown : _barUp;
                    // The victim is still drawn on the destination, because board counts have not
                    // been applied yet. Detaching its top bead here gives the piece to fly to the
                    // bar.
                    var victim = dest.DetachTopBead(_animationLayer);
                    if (victim != null)
                    {
                        var toBarPos = barTarget.GetNextBeadGlobalPosition(out var victimSize);
                        victim.CustomMinimumSize = victimSize;
                        victim.Size = victimSize;

                        AudioManager.Instance.PlaySfx("res://assets/audio/sfx/piece_impact.ogg");

                        var barTween = CreateTween();
                        barTween.SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                        barTween.TweenProperty(victim, "global_position", toBarPos, 0.30f);
                        await ToSignal(barTween, Tween.SignalName.Finished);

                        victim.QueueFree();
                    }
                }
            }
        }
        finally
        {
            // Apply pending state if one arrived during animation, otherwise the move result.
            var finalState = _pendingState ?? state;
            _pendingState = null;
            ApplyBoardCounts(finalState, animate: false);
            _previousState = finalState;
            _animating = false;
        }
    }

    /// <summary>Resolves a point index (0–23), bar row index (32/33) or off-board index (30/31) to a column.</summary>
    private BackgammonColumn ResolveColumn(int idx)
    {
        // Index 32 is the white bar, drawn in the bottom bar column, and 33 the black bar in the
        // top one, matching the colours used in ApplyBoardCounts.
        if (idx == BarRowWhite) return _barDown;
        if (idx == BarRowBlack) return _barUp;
        if (idx == 30) return _outColumnWhite;
        if (idx == 31) return _outColumnBlack;
        // Any other index outside 0..23 throws IndexOutOfRangeException here.
        return _columns[idx];
    }

    /// <summary>
    /// Infers a single checker move by diffing two snapshots. Counts points that gained or lost
    /// checkers; any second gain or loss aborts with false, so a two-checker move or a full turn
    /// applied at once falls back to a plain redraw.
    /// </summary>
    private static bool TryDetectSingleMove(BackgammonStateData prev, BackgammonStateData next,
        out int from, out int to, out PieceColor color, out bool wasHit, out PieceColor hitColor)
    {
        from = -1; to = -1; color = PieceColor.None;
        wasHit = false; hitColor = PieceColor.None;

        var prevBoard = prev.BoardState?.Board;
        var nextBoard = next.BoardState?.Board;
        if (prevBoard == null || nextBoard == null) return false;

        int decreasedCount = 0;
        int increasedCount = 0;

        for (int i = 0; i < 24; i++)
        {
            var currentPrevPoint = prevBoard[i] ?? new PointState(0, PieceColor.None);
            var currentNextPoint = nextBoard[i] ?? new PointState(0, PieceColor.None);

            // If the point changed color while occupied before and after, a move to it is a hit.
            bool destHasOpp = currentPrevPoint.count > 0 && currentNextPoint.count > 0 && currentPrevPoint.color != currentNextPoint.color;

            if (currentNextPoint.count > currentPrevPoint.count || destHasOpp)
            {
                if (destHasOpp)
                {
                    wasHit = true;
                    hitColor = currentPrevPoint.color;
                }

                if (++increasedCount > 1) return false;
                to = i;
                color = currentNextPoint.color;
            }
            else if (currentNextPoint.count < currentPrevPoint.count)
            {
                if (++decreasedCount > 1) return false;
                from = i;
            }
        }

        // Off-board (bear-off) - treat as a virtual target; never marks wasHit
        var prevOff1 = prev.BoardState?.Player1State.PiecesOffBoard ?? 0;
        var nextOff1 = next.BoardState?.Player1State.PiecesOffBoard ?? 0;
        if (nextOff1 > prevOff1) { if (++increasedCount > 1) return false; to = 30; color = PieceColor.Player1; }
        if (nextOff1 < prevOff1) { if (++decreasedCount > 1) return false; from = 30; }

        var prevOff2 = prev.BoardState?.Player2State.PiecesOffBoard ?? 0;
        var nextOff2 = next.BoardState?.Player2State.PiecesOffBoard ?? 0;
        if (nextOff2 > prevOff2) { if (++increasedCount > 1) return false; to = 31; color = PieceColor.Player2; }
        if (nextOff2 < prevOff2) { if (++decreasedCount > 1) return false; from = 31; }

        // Bar - ignore counts that were already accounted for by a hit
        var prevBar1 = prev.BoardState?.Player1State.PiecesOnBar ?? 0;
        var nextBar1 = next.BoardState?.Player1State.PiecesOnBar ?? 0;
        // A checker entering from the bar shows up as the bar count dropping, so the bar becomes
        // the source.
        if (nextBar1 < prevBar1) { if (++decreasedCount > 1) return false; from = BarRowWhite; }
        // When a hit was already found on the board, the victim's bar count rising is part of that
        // same move and must not count as a second destination. Otherwise every hit would be
        // rejected.
        if (nextBar1 > prevBar1 && !wasHit) { if (++increasedCount > 1) return false; to = BarRowWhite; color = PieceColor.Player1; }

        var prevBar2 = prev.BoardState?.Player2State.PiecesOnBar ?? 0;
        var nextBar2 = next.BoardState?.Player2State.PiecesOnBar ?? 0;
        if (nextBar2 < prevBar2) { if (++decreasedCount > 1) return false; from = BarRowBlack; }
        if (nextBar2 > prevBar2 && !wasHit) { if (++increasedCount > 1) return false; to = BarRowBlack; color = PieceColor.Player2; }

        // Exactly one from, one to, different indices => high-confidence single move
        return decreasedCount == 1 && increasedCount == 1 && from != to;
    }

    /// <summary>
    /// Detects an undone hit: the hit point goes back from the attacker to the victim,
    /// the attacker returns to its source point, the victim leaves the bar, and all other
    /// point counts are unchanged.
    /// </summary>
    private bool TryDetectHitUndo(BackgammonStateData prev, BackgammonStateData next,
        out int hitPoint, out int sourcePoint, out PieceColor victimColor)
    {
        hitPoint = -1;
        sourcePoint = -1;
        victimColor = PieceColor.None;

        var prevBoard = prev.BoardState?.Board;
        var nextBoard = next.BoardState?.Board;
        if (prevBoard == null || nextBoard == null) return false;

        var attackerColor = PieceColor.None;

        for (int i = 0; i < 24; i++)
        {
            var p = prevBoard[i] ?? new PointState(0, PieceColor.None);
            var n = nextBoard[i] ?? new PointState(0, PieceColor.None);
            // Points with equal count and colour are skipped. Empty points with a stray colour
            // also count as unchanged, because an empty point's colour carries no meaning.
            if (p.count == n.count && (p.count == 0 || p.color == n.color)) continue;

            // The hit point keeps its count of 1 but flips back from the attacker's colour to the
            // victim's, so equal nonzero counts with different colours identify it.
            bool destRestored = p.count > 0 && n.count > 0 && p.count == n.count
                && p.color != n.color;
            // The source gains a checker, either on an empty point or on one already holding the
            // same colour.
            bool sourceRestored = n.count > p.count
                && (p.count == 0 || p.color == n.color);

            if (destRestored)
            {
                // A second hit point or a second source means this is not a single undone hit.
                if (hitPoint != -1) return false;
                hitPoint = i;
                attackerColor = p.color;
                victimColor = n.color;
            }
            else if (sourceRestored)
            {
                if (sourcePoint != -1) return false;
                sourcePoint = i;
            }
            else return false;
        }

        if (hitPoint == -1 || sourcePoint == -1) return false;

        // The attacking checker must be the one returned to the source.
        var nextAtSource = nextBoard[sourcePoint] ?? new PointState(0, PieceColor.None);
        // This rejects a diff where some unrelated checker of the victim's colour happened to
        // arrive elsewhere.
        if (nextAtSource.color != attackerColor) return false;

        int prevBar = victimColor == PieceColor.Player1 ? prev.BoardState?.Player1State.PiecesOnBar ?? 0 : prev.BoardState?.Player2State.PiecesOnBar ?? 0;
        int nextBar = victimColor == PieceColor.Player1 ? next.BoardState?.Player1State.PiecesOnBar ?? 0 : next.BoardState?.Player2State.PiecesOnBar ?? 0;
        // Exactly one victim checker must leave the bar. Any other bar change means the snapshots
        // differ by more than the undo.
        return nextBar == prevBar - 1;
    }

    private async Task AnimateHitUndoAndApply(BackgammonStateData state, int hitPoint,
        int sourcePoint, PieceColor victimColor)
    {
        _animating = true;
        try
        {
            // Both indices come from TryDetectHitUndo, which only yields points 0..23, so indexing
            // _columns directly is in range.
            var hitColumn = _columns[hitPoint];
            var sourceColumn = _columns[sourcePoint];
            var barColumn = victimColor == PieceColor.Player1 ? _barDown : _barUp;

            var victim = barColumn.DetachTopBead(_animationLayer);
            if (victim != null)
            {
                // Until the snapshot is applied, the hit point still shows the attacker,
                // so aim at its top bead when there is one.
                var restorePoint = hitColumn.GetNextBeadGlobalPosition(out var size);
                if (hitColumn.GetTopBeadGlobalPosition() is Vector2 targetBead)
                    restorePoint = targetBead;
                victim.CustomMinimumSize = size;
                victim.Size = size;
                var victimTween = CreateTween();
                victimTween.SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                victimTween.TweenProperty(victim, "global_position", restorePoint, 0.30f);
                await ToSignal(victimTween, Tween.SignalName.Finished);
                victim.QueueFree();
            }

            // The attacker is detached only after the victim has landed. Its top bead is still the
            // attacker because the victim bead was freed rather than added to the column.
            var attacker = hitColumn.DetachTopBead(_animationLayer);
            if (attacker != null)
            {
                var restoreSource = sourceColumn.GetNextBeadGlobalPosition(out var size);
                attacker.CustomMinimumSize = size;
                attacker.Size = size;
                var attackerTween = CreateTween();
                attackerTween.SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                attackerTween.TweenProperty(attacker, "global_position", restoreSource, 0.40f);
                await ToSignal(attackerTween, Tween.SignalName.Finished);
                attacker.QueueFree();
            }
        }
        finally
        {
            var finalState = _pendingState ?? state;
            _pendingState = null;
            ApplyBoardCounts(finalState, animate: false);
            _previousState = finalState;
            _animating = false;
        }
    }

    // ---- Highlighting driven by the game UI ----

    public void ClearHighlights()
    {
        for (int i = 0; i < 24; i++)
            _columns[i]?.SetState(ColumnVisualState.Normal);
        _outColumnWhite?.SetState(ColumnVisualState.Normal);
        _outColumnBlack?.SetState(ColumnVisualState.Normal);
    }

    public void HighlightSelection(int selectedPoint, IReadOnlyCollection<int> destinations)
    {
        ClearHighlights();
        // Out-of-range selections, for example the bar, are ignored instead of throwing.
        if (selectedPoint >= 0 && selectedPoint < 24)
            _columns[selectedPoint].SetState(ColumnVisualState.Selected);
        foreach (int d in destinations)
            if (d >= 0 && d < 24) _columns[d].SetState(ColumnVisualState.Destination);
            else if (d == 30) _outColumnWhite.SetState(ColumnVisualState.Destination);
            else if (d == 31) _outColumnBlack.SetState(ColumnVisualState.Destination);
    }

    public void HighlightAvailable(IReadOnlyCollection<int> origins)
    {
        ClearHighlights();
        foreach (int o in origins)
            if (o >= 0 && o < 24)
                _columns[o].SetState(ColumnVisualState.Available);
    }
}
