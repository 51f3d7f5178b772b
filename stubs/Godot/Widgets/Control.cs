// Stand-in for Godot's Control: anchors and offsets place it in its parent's rect (Godot's rules, no container
// layout), theme overrides are kept, and PushGuiInput (a host hook) delivers GUI input as the viewport would.
using System;
using System.Collections.Generic;

namespace Godot;

public class Control : CanvasItem
{
    public const long NotificationResized = 40;

    public enum LayoutPreset
    {
        TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center,
        LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect,
    }
    public enum LayoutPresetMode { Minsize, KeepWidth, KeepHeight, KeepSize }
    public enum MouseFilterEnum { Stop, Pass, Ignore }
    [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
    public enum FocusModeEnum { None, Click, All }
    public enum CursorShape { Arrow, Ibeam, PointingHand }
    public enum GrowDirection { Begin, End, Both }
    public enum TextDirection { Auto, Ltr, Rtl, Inherited }

    public delegate void GuiInputEventHandler(InputEvent @event);

    public event GuiInputEventHandler? GuiInput;
    public event Action? Resized;

    // Left, top, right, bottom.
    private readonly float[] _anchor = new float[4];
    private readonly float[] _offset = new float[4];
    private Vector2 _position, _size, _customMinimumSize;
    private bool _accepted;
    private readonly Dictionary<string, Color> _colorOverrides = new();
    private readonly Dictionary<string, int> _constantOverrides = new();
    private readonly Dictionary<string, int> _fontSizeOverrides = new();
    private readonly Dictionary<string, StyleBox> _styleboxOverrides = new();
    private static readonly Font DefaultFont = new();

    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public FocusModeEnum FocusMode { get; set; }
    public CursorShape MouseDefaultCursorShape { get; set; }
    public string TooltipText { get; set; } = "";
    public bool ClipContents { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public float Rotation { get; set; }
    public Vector2 PivotOffset { get; set; }

    public GrowDirection GrowHorizontal { get; set { field = value; UpdateRect(); } } = GrowDirection.End;

    public float AnchorLeft { get => _anchor[0]; set => SetAnchor(0, value, false); }
    public float AnchorTop { get => _anchor[1]; set => SetAnchor(1, value, false); }
    public float AnchorRight { get => _anchor[2]; set => SetAnchor(2, value, false); }
    public float AnchorBottom { get => _anchor[3]; set => SetAnchor(3, value, false); }
    public float OffsetLeft { get => _offset[0]; set { _offset[0] = value; UpdateRect(); } }
    public float OffsetTop { get => _offset[1]; set { _offset[1] = value; UpdateRect(); } }
    public float OffsetRight { get => _offset[2]; set { _offset[2] = value; UpdateRect(); } }
    public float OffsetBottom { get => _offset[3]; set { _offset[3] = value; UpdateRect(); } }

    public Vector2 Position
    {
        get => _position;
        set { ComputeOffsets(value, _size); UpdateRect(); }
    }

    public Vector2 Size
    {
        get => _size;
        set
        {
            var min = GetCombinedMinimumSize();
            ComputeOffsets(_position, new Vector2(MathF.Max(value.X, min.X), MathF.Max(value.Y, min.Y)));
            UpdateRect();
        }
    }

    public Vector2 CustomMinimumSize
    {
        get => _customMinimumSize;
        set { _customMinimumSize = value; UpdateRect(); }
    }

    public Vector2 GlobalPosition
    {
        get => GetGlobalTransform().Origin;
        set
        {
            var parent = GetParent() as CanvasItem;
            Position = parent != null ? parent.GetGlobalTransform().AffineInverse() * value : value;
        }
    }

    // The control's own transform in its parent: position, then rotation and scale around the pivot.
    private protected override Transform2D LocalTransform()
    {
        var xform = new Transform2D(Rotation, Scale, 0f, Vector2.Zero);
        xform.Origin = _position + PivotOffset - (xform.X * PivotOffset.X + xform.Y * PivotOffset.Y);
        return xform;
    }

    public Rect2 GetRect() => RectUnder(LocalTransform());
    public Rect2 GetGlobalRect() => RectUnder(GetGlobalTransform());

    private Rect2 RectUnder(Transform2D xform) =>
        new(xform.Origin, new Vector2(_size.X * xform.X.Length(), _size.Y * xform.Y.Length()));

    // Minimum size of the control's own content (text for labels); Godot's get_minimum_size.
    private protected virtual Vector2 ContentMinimumSize() => Vector2.Zero;

    public Vector2 GetCombinedMinimumSize()
    {
        var content = ContentMinimumSize();
        return new Vector2(MathF.Max(content.X, _customMinimumSize.X), MathF.Max(content.Y, _customMinimumSize.Y));
    }

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        var (l, t, r, b) = PresetAnchors(preset);
        SetAnchor(0, l, keepOffsets);
        SetAnchor(1, t, keepOffsets);
        SetAnchor(2, r, keepOffsets);
        SetAnchor(3, b, keepOffsets);
    }

    // Anchors per the preset, then offsets that place the control (at its minimum size, or its current size as the
    // mode keeps) at that spot of the parent rect, margin pixels inside.
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        SetAnchorsPreset(preset, true);
        var min = GetCombinedMinimumSize();
        float w = resizeMode is LayoutPresetMode.KeepWidth or LayoutPresetMode.KeepSize ? _size.X : min.X;
        float h = resizeMode is LayoutPresetMode.KeepHeight or LayoutPresetMode.KeepSize ? _size.Y : min.Y;
        _offset[0] = PresetOffset(_anchor[0], _anchor[2], w, margin, true);
        _offset[2] = PresetOffset(_anchor[2], _anchor[0], w, margin, false);
        _offset[1] = PresetOffset(_anchor[1], _anchor[3], h, margin, true);
        _offset[3] = PresetOffset(_anchor[3], _anchor[1], h, margin, false);
        UpdateRect();
    }

    private static float PresetOffset(float anchor, float opposite, float length, int margin, bool begin)
    {
        if (anchor != opposite) return begin ? margin : -margin; // stretched side: sits on the parent's edge
        if (anchor == 0f) return begin ? margin : margin + length;
        if (anchor == 1f) return begin ? -margin - length : -margin;
        return begin ? -length / 2f : length / 2f;
    }

    private static (float, float, float, float) PresetAnchors(LayoutPreset preset) => preset switch
    {
        LayoutPreset.TopLeft => (0f, 0f, 0f, 0f),
        LayoutPreset.TopRight => (1f, 0f, 1f, 0f),
        LayoutPreset.BottomLeft => (0f, 1f, 0f, 1f),
        LayoutPreset.BottomRight => (1f, 1f, 1f, 1f),
        LayoutPreset.CenterLeft => (0f, 0.5f, 0f, 0.5f),
        LayoutPreset.CenterTop => (0.5f, 0f, 0.5f, 0f),
        LayoutPreset.CenterRight => (1f, 0.5f, 1f, 0.5f),
        LayoutPreset.CenterBottom => (0.5f, 1f, 0.5f, 1f),
        LayoutPreset.Center => (0.5f, 0.5f, 0.5f, 0.5f),
        LayoutPreset.LeftWide => (0f, 0f, 0f, 1f),
        LayoutPreset.TopWide => (0f, 0f, 1f, 0f),
        LayoutPreset.RightWide => (1f, 0f, 1f, 1f),
        LayoutPreset.BottomWide => (0f, 1f, 1f, 1f),
        LayoutPreset.VcenterWide => (0f, 0.5f, 1f, 0.5f),
        LayoutPreset.HcenterWide => (0.5f, 0f, 0.5f, 1f),
        _ => (0f, 0f, 1f, 1f),
    };

    // Godot's set_anchor: without keepOffset the control keeps its place (offsets follow the new anchor); an anchor
    // that passes its opposite pushes it along.
    private void SetAnchor(int side, float value, bool keepOffset)
    {
        int opposite = (side + 2) % 4;
        float range = side % 2 == 0 ? ParentRectSize().X : ParentRectSize().Y;
        float previous = _offset[side] + _anchor[side] * range;
        float previousOpposite = _offset[opposite] + _anchor[opposite] * range;
        _anchor[side] = value;
        if ((side < 2 && value > _anchor[opposite]) || (side >= 2 && value < _anchor[opposite]))
            _anchor[opposite] = value;
        if (!keepOffset)
        {
            _offset[side] = previous - _anchor[side] * range;
            _offset[opposite] = previousOpposite - _anchor[opposite] * range;
        }
        UpdateRect();
    }

    private void ComputeOffsets(Vector2 position, Vector2 size)
    {
        var parent = ParentRectSize();
        _offset[0] = position.X - _anchor[0] * parent.X;
        _offset[1] = position.Y - _anchor[1] * parent.Y;
        _offset[2] = position.X + size.X - _anchor[2] * parent.X;
        _offset[3] = position.Y + size.Y - _anchor[3] * parent.Y;
    }

    // The rect anchors refer to: the parent control's size, nothing under another canvas item, else the viewport.
    private Vector2 ParentRectSize()
    {
        if (!IsInsideTree()) return Vector2.Zero;
        return GetParent() switch
        {
            Control parent => parent._size,
            CanvasItem => Vector2.Zero,
            _ => GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero,
        };
    }

    // Godot's _size_changed: the rect from anchors and offsets, grown to the minimum size (leftwards as well when
    // GrowHorizontal says so); a new size notifies the control and its child controls.
    private protected void UpdateRect()
    {
        var parent = ParentRectSize();
        var pos = new Vector2(_anchor[0] * parent.X + _offset[0], _anchor[1] * parent.Y + _offset[1]);
        var size = new Vector2(_anchor[2] * parent.X + _offset[2], _anchor[3] * parent.Y + _offset[3]) - pos;
        var min = GetCombinedMinimumSize();
        if (min.X > size.X)
        {
            if (GrowHorizontal == GrowDirection.Begin) pos.X += size.X - min.X;
            else if (GrowHorizontal == GrowDirection.Both) pos.X += 0.5f * (size.X - min.X);
            size.X = min.X;
        }
        size.Y = MathF.Max(size.Y, min.Y); // grows downwards
        _position = pos;
        if (size == _size) return;
        _size = size;
        _Notification((int)NotificationResized);
        Raise(Resized, "resized");
        foreach (var child in GetChildren())
            if (child is Control control && control.IsInsideTree()) control.UpdateRect();
    }

    public override void _EnterTree()
    {
        base._EnterTree();
        UpdateRect();
    }

    public void AddThemeColorOverride(StringName name, Color color) => _colorOverrides[name.ToString()] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => _constantOverrides[name.ToString()] = constant;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _styleboxOverrides[name.ToString()] = stylebox;

    public void AddThemeFontSizeOverride(StringName name, int fontSize)
    {
        _fontSizeOverrides[name.ToString()] = fontSize;
        UpdateRect();
    }

    public bool HasThemeStyleboxOverride(StringName name) => _styleboxOverrides.ContainsKey(name.ToString());

    // There is no project theme: overrides are answered, otherwise null (callers check for it).
    public StyleBox? GetThemeStylebox(StringName name, StringName? themeType = null) =>
        _styleboxOverrides.GetValueOrDefault(name.ToString());

    // Every control draws with the one default font.
    public Font GetThemeFont(StringName name, StringName? themeType = null) => DefaultFont;

    private protected int FontSizeOverride(string name, int fallback) => _fontSizeOverrides.GetValueOrDefault(name, fallback);

    // No focus handling headless.
    public void GrabFocus() { }

    public void AcceptEvent() => _accepted = true;

    public virtual void _GuiInput(InputEvent @event) { }

    // The control's built-in reaction to GUI input (buttons, line edits).
    private protected virtual void BuiltInGuiInput(InputEvent @event) { }

    // Host hook: GUI input aimed at this control. Like the viewport: the gui_input signal, then _GuiInput, then the
    // built-in handling; an event that is not accepted passes up to the parent control unless the filter is Stop.
    // Controls that ignore the mouse are skipped; a hidden control gets nothing.
    public void PushGuiInput(InputEvent @event)
    {
        if (!IsVisibleInTree()) return;
        for (var control = this; control != null; control = control.GetParent() as Control)
        {
            if (control.MouseFilter == MouseFilterEnum.Ignore) continue;
            control._accepted = false;
            if (control.GuiInput != null) control.GuiInput(@event);
            control.EmitSignal("gui_input", @event);
            if (!control._accepted) control._GuiInput(@event);
            if (!control._accepted) control.BuiltInGuiInput(@event);
            if (control._accepted || control.MouseFilter == MouseFilterEnum.Stop) return;
        }
    }
}
