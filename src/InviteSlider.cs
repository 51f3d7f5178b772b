using Godot;

namespace Calbemex;

public partial class InviteSlider : Control
{
	[Signal] public delegate void ValueChangedEventHandler(double value);
	[Export] public double MinValue { get; set; } = 0;
	[Export] public double MaxValue { get; set; } = 100;
	[Export] public double Step { get; set; } = 1;

	double _value;
	[Export]
	public double Value
	{
		get => _value;
		// Every assignment, including from the inspector, goes through the snapping path and emits
		// ValueChanged only when the snapped value differs from the current one.
		set => SetValueInternal(value, emitSignal: true);
	}

	StyleBox _trackStyle, _fillStyle;
	Texture2D _markerTex;
	bool _pressing;

	public override void _Ready()
	{
		_trackStyle = GD.Load<StyleBox>("res://assets/theme/styles/slider_track.tres");
		_fillStyle  = GD.Load<StyleBox>("res://assets/theme/styles/slider_fill.tres");
		_markerTex  = GD.Load<Texture2D>("res://assets/ui/sliders/Slider_Icon05_Icon.png");
		MouseFilter = MouseFilterEnum.Stop;
		CustomMinimumSize = new Vector2(CustomMinimumSize.X, Mathf.Max(CustomMinimumSize.Y, 80));
		// Clamps any inspector-assigned value into range without snapping it or emitting the
		// signal.
		_value = Mathf.Clamp(_value, MinValue, MaxValue);
		QueueRedraw();
	}

	/// <summary>
	/// Lets other code update the slider to match outside state without raising ValueChanged.
	/// </summary>
	public void SetValueNoSignal(double v) => SetValueInternal(v, emitSignal: false);

	void SetValueInternal(double v, bool emitSignal)
	{
		var snapped = Snap(v);
		// Returning early skips both the redraw and the signal, so a drag that stays inside one
		// step emits nothing.
		if (Mathf.IsEqualApprox(snapped, _value)) return;
		_value = snapped;
		QueueRedraw();
		if (emitSignal) EmitSignal(SignalName.ValueChanged, _value);
	}

	double Snap(double v)
	{
		// With Step 5, an input of 12.6 rounds to 15 and is then clamped; a Step of zero or less
		// skips rounding.
		double r = Step > 0 ? Mathf.Snapped(v, Step) : v;
		return Mathf.Clamp(r, MinValue, MaxValue);
	}

	public override void _GuiInput(InputEvent @event)
	{
		if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
		{
			// A left release clears the flag, so later mouse motion stops changing the value.
			_pressing = mb.Pressed;
			if (_pressing)
			{
				SetFromX(mb.Position.X);
				AcceptEvent();
			}
		}
		else if (@event is InputEventMouseMotion mm && _pressing)
		{
			SetFromX(mm.Position.X);
			AcceptEvent();
		}
	}

	void SetFromX(float x)
	{
		if (Size.X <= 0f) return;
		// With a width of 200, x = 50 gives t = 0.25, which maps to 25 on the default 0–100 range.
		var t = Mathf.Clamp(x / Size.X, 0f, 1f);
		SetValueInternal(MinValue + t * (MaxValue - MinValue), emitSignal: true);
	}

	public override void _Draw()
	{
		float w = Size.X, h = Size.Y;
		if (w <= 0f || h <= 0f) return;

		float trackH = 36f;
		float trackY = h - trackH - 6f;
		DrawStyleBox(_trackStyle, new Rect2(0, trackY, w, trackH));

		double t = 0.0;
		// An empty or inverted range leaves t at 0, which avoids dividing by zero.
		if (MaxValue > MinValue)
			t = (_value - MinValue) / (MaxValue - MinValue);

		float fillX = (float)(w * t);
		// No fill is drawn when it would be 4 pixels wide or less.
		if (fillX > 4f)
			DrawStyleBox(_fillStyle, new Rect2(0, trackY + 4, fillX, trackH - 8));

		// Icon scaled up to overlap the track vertically; clamped so
		// it stays inside the control horizontally.
		float tw = _markerTex.GetWidth();
		float th = _markerTex.GetHeight();
		float scale = 1.4f;
		float sw = tw * scale;
		float sh = th * scale;
		float cx = Mathf.Clamp(fillX, sw * 0.5f, w - sw * 0.5f);
		// The icon's bottom edge sits 8 pixels below the top of the track.
		var dest = new Rect2(cx - sw * 0.5f, trackY - sh + 8f, sw, sh);
		DrawTextureRect(_markerTex, dest, false, new Color(0.33f, 0.78f, 1f, 1f));
	}
}
