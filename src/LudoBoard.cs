using System.Collections.Generic;
using System.Linq;
using Godot;
using SilverArc.Messages.Ludo;

namespace Calbemex;

/// <summary>
/// Orchestrates the custom Ludo board: owns the cell/token index and exposes
/// lookup + highlight APIs. Visuals are split across child scripts —
/// <see cref="LudoCell"/> for each tile and <see cref="LudoToken"/> for each
/// token. Cell layout lives in the .tscn; this script just indexes them.
/// </summary>
[GlobalClass]
public partial class LudoBoard : Control
{
    [Export] public NodePath TokenContainerPath { get; set; } = "TokenContainer";
    [Export] public NodePath PowerOverlayContainerPath { get; set; } = "PowerCellOverlayContainer";

    private Control? _tokenContainer;
    private Control? _powerOverlayContainer;
    private readonly Dictionary<int, LudoCell> _cellsByTrackIndex = new();
    private readonly Dictionary<(PlayerColor, int), LudoCell> _startSlots = new();
    private readonly Dictionary<(PlayerColor, int), LudoCell> _homePath = new();
    private readonly Dictionary<(PlayerColor, int), LudoToken> _tokens = new();
    private LudoCell? _centerCell;
    private readonly List<TextureRect> _powerOverlayPool = new();
    // Active power cell track indices from the previous render — used to detect new cells
    private HashSet<int> _knownPowerCellPositions = new();
    private static Texture2D? _questionMarkIcon;
    private bool _powerCellsInitialized;

    public override void _Ready()
    {
        // Both containers may be missing. Tokens are then never indexed, and power-cell rendering
        // does nothing.
        _tokenContainer = GetNodeOrNull<Control>(TokenContainerPath);
        _powerOverlayContainer = GetNodeOrNull<Control>(PowerOverlayContainerPath);
        IndexCells();
        IndexTokens();
    }

    // ── Indexing ──

    private void IndexCells()
    {
        _cellsByTrackIndex.Clear();
        _startSlots.Clear();
        _homePath.Clear();
        _centerCell = null;

        foreach (var child in GetChildren().OfType<LudoCell>())
        {
            switch (child.Type)
            {
                // Cells with a negative TrackIndex are left out of the track index. Later
                // duplicates of an index overwrite earlier ones.
                case LudoCellType.Track when child.TrackIndex >= 0:
                    _cellsByTrackIndex[child.TrackIndex] = child;
                    break;
                // A home-path cell with a track index goes into both maps, so track lookups and
                // highlighting can reach it.
                case LudoCellType.HomePath when child.TrackIndex >= 0:
                    _cellsByTrackIndex[child.TrackIndex] = child; // treat home path as track for render
                    _homePath[(child.CellOwner, child.CellIndex)] = child;
                    break;
                case LudoCellType.HomePath:
                    _homePath[(child.CellOwner, child.CellIndex)] = child;
                    break;
                case LudoCellType.StartPosition:
                    _startSlots[(child.CellOwner, child.CellIndex)] = child;
                    break;
                case LudoCellType.Center:
                    _centerCell = child;
                    break;
            }
        }
    }

    private void IndexTokens()
    {
        _tokens.Clear();
        if (_tokenContainer is null)
            return;
        foreach (var child in _tokenContainer.GetChildren().OfType<LudoToken>())
            _tokens[(child.TokenColor, child.TokenIndex)] = child;
    }

    // ── Lookups ──

    public LudoCell? GetCellByTrackIndex(int trackIndex) =>
        _cellsByTrackIndex.TryGetValue(trackIndex, out var cell) ? cell : null;

    public LudoCell? GetStartSlot(PlayerColor color, int cellIndex) =>
        _startSlots.TryGetValue((color, cellIndex), out var cell) ? cell : null;

    public LudoCell? GetCenter() => _centerCell;

    public LudoToken? GetToken(PlayerColor color, int tokenIndex) =>
        _tokens.TryGetValue((color, tokenIndex), out var t) ? t : null;

    public IEnumerable<LudoToken> AllTokens() => _tokens.Values;

    /// <summary>
    /// Reads the current children each time, unlike the track index, which is built only in _Ready.
    /// </summary>
    public IEnumerable<LudoCell> AllCells() => GetChildren().OfType<LudoCell>();

    // ── Coordinate helpers ──

    /// Returns the cell's centre in this board's local coordinate space — the
    /// same space tokens use for positioning, so siblings of tokens (power
    /// cell overlays) can map a cell to a position without going through
    /// global coordinates.
    public Vector2 GetCellCenterLocal(LudoCell cell)
    {
        var rect = cell.GetRect();
        // Uses Position plus half the size, so it stays correct only while cells are direct
        // children of this board.
        return cell.Position + rect.Size * 0.5f;
    }

    // ── Highlights ──

    public void ClearHighlights()
    {
        foreach (var child in GetChildren().OfType<LudoCell>())
            child.SetHighlighted(false);
    }

    public void HighlightTracks(IEnumerable<int> trackIndices)
    {
        // Clearing first means each call replaces the previous highlight set rather than adding to
        // it.
        ClearHighlights();
        foreach (var idx in trackIndices)
        {
            if (_cellsByTrackIndex.TryGetValue(idx, out var cell))
                cell.SetHighlighted(true);
            else if (idx == 72 && _centerCell is not null)
                _centerCell.SetHighlighted(true);
        }
    }

    // ── Power Cells ──

    public void RenderPowerCells(IReadOnlyList<LudoPowerCellData> cells)
    {
        if (_powerOverlayContainer is null) return;

        // A null list counts as zero cells, which hides every pooled overlay.
        int needed = cells?.Count ?? 0;

        // Grow pool as needed
        while (_powerOverlayPool.Count < needed)
        {
            var rect = new TextureRect
            {
                Name = $"PowerOverlay_{_powerOverlayPool.Count}",
                Texture = GetQuestionIcon(),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
                Size = new Vector2(48, 48),
                PivotOffset = new Vector2(24, 24),  // center of 48×48 so scale pulses from center
            };
            _powerOverlayContainer.AddChild(rect);
            _powerOverlayPool.Add(rect);
            StartPulse(rect);
        }

        // Positions that are genuinely new (not present last render) get a pop-in.
        // Skip pop-in on the very first render so power cells already on the board
        // don't all trigger the animation when the UI first loads.
        var currentPositions = new HashSet<int>();
        // A track index listed twice lands in the set once, so duplicates never count as new.
        for (int i = 0; i < needed; i++)
            currentPositions.Add(cells![i].TrackIndex);
        // Only indices absent from the previous call pop in; an index that moves to another list
        // slot keeps its state and gets no animation.
        var newPositions = _powerCellsInitialized
            ? currentPositions.Except(_knownPowerCellPositions).ToHashSet()
            : new HashSet<int>();
        _knownPowerCellPositions = currentPositions;
        _powerCellsInitialized = true;

        for (int i = 0; i < _powerOverlayPool.Count; i++)
        {
            var rect = _powerOverlayPool[i];
            if (i < needed)
            {
                var data = cells![i];
                var cell = GetCellByTrackIndex(data.TrackIndex);
                // A track index with no indexed cell hides its overlay instead of placing it at
                // the origin.
                if (cell == null) { rect.Visible = false; continue; }

                var center = GetCellCenterLocal(cell);
                // Centers the 48×48 overlay on the cell. For example, a cell center of (100, 60)
                // gives a position of (76, 36).
                rect.Position = center - rect.Size * 0.5f;
                rect.Visible = true;

                // A cell that has just appeared starts at zero scale and grows to full size with a
                // slight overshoot over 0.30 s.
                if (newPositions.Contains(data.TrackIndex))
                {
                    rect.Scale = Vector2.Zero;
                    var popIn = rect.CreateTween();
                    popIn.SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
                    popIn.TweenProperty(rect, "scale", Vector2.One, 0.30f);
                }
            }
            else
            {
                rect.Visible = false;
            }
        }
    }

    private static void StartPulse(TextureRect rect)
    {
        var tween = rect.CreateTween();
        // With no arguments, the loop runs indefinitely, pulsing up to 1.10 and back every 0.8 s.
        tween.SetLoops();
        tween.SetTrans(Tween.TransitionType.Sine);
        tween.SetEase(Tween.EaseType.InOut);
        tween.TweenProperty(rect, "scale", new Vector2(1.10f, 1.10f), 0.4f);
        tween.TweenProperty(rect, "scale", Vector2.One, 0.4f);
    }

    public Control? PowerOverlayContainer => _powerOverlayContainer;

    private static Texture2D? GetQuestionIcon()
    {
        // The icon is cached across all boards. A missing file is not cached, so it is checked
        // again on each call and the overlays get no texture.
        if (_questionMarkIcon != null) return _questionMarkIcon;
        const string path = "res://assets/game/powers/power_question.png";
        if (!ResourceLoader.Exists(path))
            return null;
        _questionMarkIcon = GD.Load<Texture2D>(path);
        return _questionMarkIcon;
    }
}
