/*
 * Draws one board point as a Godot control: it keeps a stack of bead nodes it creates itself, lays
 * them out along its height, tints and pulses its background and outline by visual state, and
 * emits a click signal with its point index. SetBeads adds or frees beads to match a count and
 * then calls LayoutBeads. GetNextBeadGlobalPosition repeats the same layout math for one more
 * bead, so a moving bead can be aimed before it joins. SetState stores the pulse colours that
 * _Process animates while a highlight state is active.
 */
using System.Collections.Generic;
using Godot;
using SilverArc.Messages;

namespace Calbemex;

public partial class BackgammonColumn : Control {
	private static readonly PackedScene BeadScene = GD.Load<PackedScene>("res://scenes/game/backgammon/backgammon_bead.tscn");
	private static readonly Color NormalColor = new(0f, 0f, 0f, 0f);
	private static readonly Color AvailableColor = new(1f, 0.82f, 0.35f, 0.28f);
	private static readonly Color SelectedColor = new(1f, 0.55f, 0.15f, 0.42f);
	private static readonly Color DestinationColor = new(0.45f, 1f, 0.5f, 0.32f);
	private static readonly Color DisabledColor = new(0.4f, 0.4f, 0.4f, 0.5f);
	private static readonly Color AvailableBorder = new(1f, 0.85f, 0.25f, 0.95f);
	private static readonly Color SelectedBorder = new(1f, 0.6f, 0.1f, 1f);
	private static readonly Color DestinationBorder = new(0.35f, 1f, 0.45f, 0.95f);
	/// <summary>
	/// Index 0 is the first bead placed, nearest the stack's base; the last entry is the top bead,
	/// which removal, detaching and top-position lookups all use.
	/// </summary>
	private readonly List<BackgammonBead> _beads = new();

	private ColorRect _background;
	private Control _beadContainer;
	private Label _indexLabel;
	private GlowFx _glow;
	private Panel _outline;
	private StyleBoxFlat _outlineStyle;

	/// <summary>
	/// Base colours captured by SetState; _Process scales only their alpha, so the hue stays fixed
	/// while pulsing.
	/// </summary>
	private Color _pulseFillColor;
	private Color _pulseBorderColor;
	private bool _pulseActive;
	private float _pulseTime;

	public int PointIndex { get; private set; }
	public ColumnStackDirection StackDirection { get; private set; } = ColumnStackDirection.BottomUp;
	public float BeadOverlap { get; set; } = 0.8f;
	public float BeadWidthRatio { get; set; } = 0.82f;
	public float BeadMaxSize { get; set; } = 140f;

	public override void _Ready() {
		_background = GetNode<ColorRect>("%Background");
		_beadContainer = GetNode<Control>("%BeadContainer");
		_indexLabel = GetNode<Label>("%IndexLabel");
		_glow = GetNode<GlowFx>("%Glow");
		_glow.Visible = false;

		_outlineStyle = new StyleBoxFlat {
			BgColor = new Color(0, 0, 0, 0),
			BorderWidthLeft = 3,
			BorderWidthRight = 3,
			BorderWidthTop = 3,
			BorderWidthBottom = 3,
			BorderColor = new Color(1, 1, 1, 0),
			CornerRadiusTopLeft = 10,
			CornerRadiusTopRight = 10,
			CornerRadiusBottomLeft = 10,
			CornerRadiusBottomRight = 10,
		};

		// The outline ignores the mouse so clicks still reach this control's _GuiInput, and it is
		// moved to the front so its border draws over the background and beads.
		_outline = new Panel {
			MouseFilter = MouseFilterEnum.Ignore,
			Visible = false,
		};
		_outline.AddThemeStyleboxOverride("panel", _outlineStyle);
		_outline.AnchorRight = 1f;
		_outline.AnchorBottom = 1f;
		AddChild(_outline);
		_outline.MoveToFront();

		// A container resize re-runs the layout without animation, so beads snap to the new
		// geometry.
		_beadContainer.Resized += () => LayoutBeads(animate: false);

		SetState(ColumnVisualState.Normal);

		// Preview mode when this scene is opened directly (not embedded in the board scene).
		if (GetTree().CurrentScene == this) {
			Configure(5, ColumnStackDirection.BottomUp, OS.IsDebugBuild());
			SetBeads(5, PieceColor.White, animate: false);
			SetState(ColumnVisualState.Available);
		}
	}

	public void Configure(int pointIndex, ColumnStackDirection direction, bool showIndex = false) {
		PointIndex = pointIndex;
		StackDirection = direction;
		// Before the node is in the tree the label is not yet fetched, so only the index and
		// direction are stored and the label is left unchanged.
		if (IsInsideTree()) {
			_indexLabel.Text = (pointIndex + 1).ToString();
			_indexLabel.Visible = showIndex;
			LayoutBeads(false);
		}
	}

	public void SetState(ColumnVisualState state) {
		var fill = state switch {
			ColumnVisualState.Available => AvailableColor,
			ColumnVisualState.Selected => SelectedColor,
			ColumnVisualState.Destination => DestinationColor,
			ColumnVisualState.Disabled => DisabledColor,
			_ => NormalColor,
		};

		// Disabled gets a grey fill but a transparent border, and it does not pulse because it is
		// not in the pulse-active set below.
		var border = state switch {
			ColumnVisualState.Available => AvailableBorder,
			ColumnVisualState.Selected => SelectedBorder,
			ColumnVisualState.Destination => DestinationBorder,
			_ => new Color(0, 0, 0, 0),
		};

		if (_background != null) {
			_background.Color = fill;
		}

		_pulseFillColor = fill;
		_pulseBorderColor = border;
		_pulseActive = state is ColumnVisualState.Available or ColumnVisualState.Selected or ColumnVisualState.Destination;

		if (_outline != null && _outlineStyle != null) {
			_outline.Visible = _pulseActive;
			_outlineStyle.BorderColor = border;
		}

		// Turning processing off stops _Process entirely, and resetting the phase makes the next
		// pulse start at sin(0), which is mid brightness.
		if (!_pulseActive) {
			_pulseTime = 0f;
			SetProcess(false);
		} else {
			SetProcess(true);
		}

		if (_glow != null) {
			_glow.Visible = false;
		}
	}

	public override void _Process(double delta) {
		if (!_pulseActive) {
			return;
		}

		// The phase advances 2.4 radians per second, about one cycle every 2.6 seconds. For
		// Available, the 0.28 fill alpha swings between 0.182 and 0.28, and the 0.95 border alpha
		// swings between 0.57 and 0.95.
		_pulseTime += (float)delta * 2.4f;
		var t = 0.5f + 0.5f * Mathf.Sin(_pulseTime);
		var fillAlpha = _pulseFillColor.A * Mathf.Lerp(0.65f, 1f, t);
		var borderAlpha = _pulseBorderColor.A * Mathf.Lerp(0.6f, 1f, t);

		if (_background != null) {
			_background.Color = new Color(_pulseFillColor.R, _pulseFillColor.G, _pulseFillColor.B, fillAlpha);
		}

		if (_outlineStyle != null) {
			_outlineStyle.BorderColor = new Color(_pulseBorderColor.R, _pulseBorderColor.G, _pulseBorderColor.B, borderAlpha);
		}
	}

	public void SetBeads(int count, PieceColor color, bool animate = true) {
		// Surplus beads are taken from the top of the stack and queued for freeing; missing ones
		// are instanced into the container.
		while (_beads.Count > count) {
			var last = _beads[^1];
			_beads.RemoveAt(_beads.Count - 1);
			last.QueueFree();
		}

		while (_beads.Count < count) {
			var bead = BeadScene.Instantiate<BackgammonBead>();
			_beadContainer.AddChild(bead);
			_beads.Add(bead);
		}

		// Every bead gets the same colour, so a column shows a single side's pieces.
		foreach (var bead in _beads) {
			bead.SetColor(color);
		}

		LayoutBeads(animate);
	}

	public void Clear() {
		foreach (var bead in _beads) {
			bead.QueueFree();
		}
		_beads.Clear();
	}

	/// <summary>
	/// The global position is read before reparenting and written back after, so the bead stays
	/// where it was on screen. Returns null when the column is empty.
	/// </summary>
	public BackgammonBead DetachTopBead(Node reparentTo) {
		if (_beads.Count == 0) {
			return null;
		}

		var bead = _beads[^1];
		_beads.RemoveAt(_beads.Count - 1);
		var globalPosition = bead.GlobalPosition;
		_beadContainer.RemoveChild(bead);
		reparentTo.AddChild(bead);
		bead.GlobalPosition = globalPosition;
		return bead;
	}

	public Vector2? GetTopBeadGlobalPosition() => _beads.Count > 0 ? _beads[^1].GlobalPosition : null;

	/// <summary>
	/// Mirrors LayoutBeads for index Count. Example: w=100, h=500 gives beadW=82, step=65.6 and
	/// maxStack=7. With 7 beads already placed, nextCount=8 exceeds 7, so the spacing shrinks to
	/// 418/7≈59.7 and BottomUp y=500−82−7·59.7≈0, the top edge.
	/// </summary>
	public Vector2 GetNextBeadGlobalPosition(out Vector2 beadSize) {
		var h = _beadContainer.Size.Y > 0 ? _beadContainer.Size.Y : Size.Y;
		var w = _beadContainer.Size.X > 0 ? _beadContainer.Size.X : Size.X;
		var beadW = Mathf.Min(Mathf.Floor(w * BeadWidthRatio), BeadMaxSize);
		beadSize = new Vector2(beadW, beadW);

		var step = beadW * BeadOverlap;
		var nextCount = _beads.Count + 1;
		var maxStack = Mathf.Max(1, Mathf.FloorToInt((h - beadW) / step) + 1);
		var adaptive = nextCount > maxStack ? (h - beadW) / Mathf.Max(1, nextCount - 1) : step;
		var index = _beads.Count;
		var y = StackDirection == ColumnStackDirection.BottomUp
			? h - beadW - index * adaptive
			: index * adaptive;
		var x = w / 2f - beadW / 2f;
		return _beadContainer.GlobalPosition + new Vector2(x, y);
	}

	private void LayoutBeads(bool animate) {
		if (_beads.Count == 0) {
			return;
		}

		var h = _beadContainer.Size.Y > 0 ? _beadContainer.Size.Y : Size.Y;
		var w = _beadContainer.Size.X > 0 ? _beadContainer.Size.X : Size.X;
		// Before the first layout pass the sizes can be zero, so the layout is retried on a
		// deferred call with the same animate flag.
		if (h <= 0 || w <= 0) {
			Callable.From(() => LayoutBeads(animate)).CallDeferred();
			return;
		}

		var beadW = Mathf.Min(Mathf.Floor(w * BeadWidthRatio), BeadMaxSize);
		var beadSize = new Vector2(beadW, beadW);

		foreach (var bead in _beads) {
			bead.CustomMinimumSize = beadSize;
			bead.Size = beadSize;
		}

		var step = beadW * BeadOverlap;
		var maxStack = Mathf.Max(1, Mathf.FloorToInt((h - beadW) / step) + 1);
		// Overflowing stacks are compressed so the first and last bead exactly span the usable
		// height h−beadW.
		var adaptive = _beads.Count > maxStack ? (h - beadW) / Mathf.Max(1, _beads.Count - 1) : step;

		for (var i = 0; i < _beads.Count; i++) {
			var y = StackDirection == ColumnStackDirection.BottomUp
				? h - beadW - i * adaptive
				: i * adaptive;
			var x = w / 2f - beadW / 2f;
			var targetPosition = new Vector2(x, y);
			if (animate) {
				_beads[i].TweenTo(targetPosition);
			} else {
				_beads[i].SnapTo(targetPosition);
			}
		}
	}

	[Signal]
	public delegate void ColumnClickedEventHandler(int pointIndex);

	/// <summary>
	/// Only a left-button press counts; accepting the event stops it from propagating further.
	/// </summary>
	public override void _GuiInput(InputEvent @event) {
		if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) {
			EmitSignal(SignalName.ColumnClicked, PointIndex);
			AcceptEvent();
		}
	}
}
