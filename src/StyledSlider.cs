using Godot;

namespace Calbemex;

/// <summary>
/// Track style: 17 separate 8x60 chunks tiling the full width (none overlapping); chunks left of
/// the current value render <see cref="FillColor"/>, chunks right render <see cref="TrackColor"/>.
/// A yellow notch handle (<c>Slider_Handle_Icon.png</c>) sits on top at the value position. Click or
/// drag anywhere on the bar to set the value.
/// </summary>
public partial class StyledSlider : Control
{
    [Export] public float MinValue { get; set; } = 0f;
    [Export] public float MaxValue { get; set; } = 1f;
    [Export] public float Step { get; set; } = 0.05f;

    private const int ChunkCount = 17;
    private const float ChunkWidth = 8f;
    private const float ChunkHeight = 60f;
    private static readonly Color TrackColor = new Color(0.012f, 0.188f, 0.369f, 1f);
    private static readonly Color FillColor = new Color(0.965f, 0.659f, 0.078f, 1f);

    private float _value = 1f;

    [Export]
    public float Value
    {
        get => _value;
        set
        {
            // Snapping runs before the comparison, so drag moves that land on the same step emit
            // no ValueChanged.
            var snapped = Snap(value);
            if (Mathf.IsEqualApprox(snapped, _value)) return;
            _value = snapped;
            QueueRedraw();
            EmitSignal(SignalName.ValueChanged, _value);
        }
    }

    [Signal] public delegate void ValueChangedEventHandler(float value);

    private Texture2D _handleTex;
    private bool _pressing;

    public override void _Ready()
    {
        _handleTex = GD.Load<Texture2D>("res://assets/ui/sliders/Slider_Handle_Icon.png");
        MouseFilter = MouseFilterEnum.Stop;
        QueueRedraw();
    }

    /// <summary>Set the value without emitting ValueChanged - used when the slider needs to refresh
    /// from external state without ping-ponging.</summary>
    public void SetValueNoSignal(float v)
    {
        _value = Snap(v);
        QueueRedraw();
    }

    private float Snap(float v)
    {
        // Snaps first, then clamps, so the result stays within MinValue..MaxValue even when the
        // range is not a whole number of steps. With Step 0.05, an input of 0.437 becomes 0.45. A
        // Step of zero or less turns snapping off.
        return Mathf.Clamp(Step > 0f ? Mathf.Snapped(v, Step) : v, MinValue, MaxValue);
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            // Releasing the button clears the drag flag, so only pressed-state motion moves the
            // value.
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

    private void SetFromX(float x)
    {
        if (Size.X <= 0f) return;
        // Clamping pins the value to MinValue or MaxValue when a drag leaves the bar.
        float ratio = Mathf.Clamp(x / Size.X, 0f, 1f);
        Value = MinValue + ratio * (MaxValue - MinValue);
    }

    public override void _Draw()
    {
        float w = Size.X;
        float h = Size.Y;
        if (w <= 0f || h <= 0f) return;

        float chunkH = Mathf.Min(ChunkHeight, h);
        float chunkY = (h - chunkH) * 0.5f;

        // Expand gaps to fill the full slider width: 17×8 + 16×gap = w  →  gap = (w − 136) / 16
        float gap = 0f;
        // Example: w = 200 gives gap = (200 - 136) / 16 = 4, which puts the last chunk's right
        // edge exactly at 200.
        gap = (w - ChunkCount * ChunkWidth) / (ChunkCount - 1);

        float ratio = 0f;
        // An empty or inverted range leaves ratio at 0 and avoids dividing by zero.
        if (MaxValue > MinValue)
            ratio = (_value - MinValue) / (MaxValue - MinValue);

        // ratio 0.25 gives 4.25, which rounds to 4 lit chunks.
        int lit = (int)Mathf.Round(ratio * ChunkCount);
        for (int i = 0; i < ChunkCount; i++)
        {
            float x = i * (ChunkWidth + gap);
            var c = i < lit ? FillColor : TrackColor;
            DrawRect(new Rect2(x, chunkY, ChunkWidth, chunkH), c);
        }

        if (_handleTex != null)
        {
            float handleNatW = _handleTex.GetWidth();
            float handleNatH = _handleTex.GetHeight();
            if (handleNatW > 0f && handleNatH > 0f)
            {
                // The handle is 1.7 times the chunk height but never taller than the control.
                float drawH = Mathf.Min(h, chunkH * 1.7f);
                float scale = drawH / handleNatH;
                float drawW = handleNatW * scale;
                // Travel excludes the handle's own width, so at ratio 1 its right edge meets the
                // bar's end.
                float travel = w - drawW;
                float handleX = ratio * travel;
                float handleY = (h - drawH) * 0.5f;
                DrawTextureRect(_handleTex, new Rect2(handleX, handleY, drawW, drawH), false);
            }
        }
    }
}
