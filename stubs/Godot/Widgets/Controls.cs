// Stand-in for Godot's other controls (labels, line edit, ranges, containers, panels, rects): they keep their
// values; containers do no layout.
using System;

namespace Godot;

public class Label : Control
{
    public Label() => MouseFilter = MouseFilterEnum.Ignore;

    public string Text { get; set { field = value ?? ""; UpdateRect(); } } = "";
    public LabelSettings? LabelSettings { get; set { field = value; UpdateRect(); } }
    public TextServer.AutowrapMode AutowrapMode { get; set { field = value; UpdateRect(); } }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set { field = value; UpdateRect(); } }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextDirection TextDirection { get; set; }

    // The text's size in the default font; a label that wraps or trims needs no width.
    private protected override Vector2 ContentMinimumSize()
    {
        int fontSize = LabelSettings?.FontSize ?? FontSizeOverride("font_size", 16);
        var font = LabelSettings?.Font ?? GetThemeFont("font");
        float width = 0f, height = 0f;
        foreach (var line in Text.Split('\n'))
        {
            var size = font.GetStringSize(line, HorizontalAlignment, -1f, fontSize);
            width = MathF.Max(width, size.X);
            height += size.Y;
        }
        bool fixedWidth = AutowrapMode == TextServer.AutowrapMode.Off && TextOverrunBehavior == TextServer.OverrunBehavior.NoTrimming;
        return new Vector2(fixedWidth ? width : 0f, height);
    }
}

public class LineEdit : Control
{
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);

    public event TextChangedEventHandler? TextChanged;
    public event TextSubmittedEventHandler? TextSubmitted;

    private int _caret;

    public string PlaceholderText { get; set; } = "";
    public bool Secret { get; set; }

    // Setting the text from code raises nothing and puts the caret at its end, as in Godot.
    public string Text
    {
        get;
        set { field = value ?? ""; _caret = field.Length; }
    } = "";

    // Typing: the text goes in at the caret, which moves past it, and TextChanged is raised.
    public void InsertTextAtCaret(string text)
    {
        int caret = _caret + text.Length;
        Text = Text.Insert(_caret, text);
        _caret = caret;
        TextChanged?.Invoke(Text);
        EmitSignal("text_changed", Text);
    }

    // Enter submits the text.
    private protected override void BuiltInGuiInput(InputEvent @event)
    {
        // Only the accept action is handled here: key presses insert no text, so typed text has to
        // arrive through InsertTextAtCaret. The action checked is ui_accept, whereas Godot 4's
        // LineEdit submits on ui_text_submit.
        if (!@event.IsActionPressed("ui_accept")) return;
        AcceptEvent();
        TextSubmitted?.Invoke(Text);
        EmitSignal("text_submitted", Text);
    }
}

// Godot's Range: the value is snapped to Step from MinValue and clamped to [MinValue, MaxValue]; a change raises
// ValueChanged. New bounds re-apply the value.
public class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    public event ValueChangedEventHandler? ValueChanged;

    private double _value, _min, _max = 100.0;

    public double Step { get; set; } = 1.0;

    public double Value
    {
        get => _value;
        set
        {
            double previous = _value;
            SetValueNoSignal(value);
            if (_value == previous) return;
            ValueChanged?.Invoke(_value);
            EmitSignal("value_changed", _value);
        }
    }

    public double MinValue
    {
        get => _min;
        set
        {
            _min = value;
            _max = Math.Max(_max, _min);
            Value = _value;
        }
    }

    public double MaxValue
    {
        get => _max;
        set
        {
            _max = Math.Max(value, _min);
            Value = _value;
        }
    }

    public void SetValueNoSignal(double value)
    {
        if (Step > 0) value = Math.Round((value - _min) / Step) * Step + _min;
        _value = Math.Clamp(value, _min, _max);
    }
}

public class ProgressBar : Range
{
    public ProgressBar() => Step = 0.01;
}

public class Slider : Range { }
public class HSlider : Slider { }
public class ScrollBar : Range { }
public class VScrollBar : ScrollBar { }

public class SpinBox : Range
{
    /// <summary>
    /// The line edit is never added as a child, and its text is not tied to Value, unlike Godot's
    /// SpinBox, which shows the value in it and applies what is submitted.
    /// </summary>
    private readonly LineEdit _lineEdit = new();
    public LineEdit GetLineEdit() => _lineEdit;
}

public class Container : Control
{
    public Container() => MouseFilter = MouseFilterEnum.Pass;
}

public class BoxContainer : Container
{
    public enum AlignmentMode { Begin, Center, End }
    public AlignmentMode Alignment { get; set; }
    public bool Vertical { get; set; }
}

public class HBoxContainer : BoxContainer { }

public class VBoxContainer : BoxContainer
{
    public VBoxContainer() => Vertical = true;
}

public class GridContainer : Container
{
    public int Columns { get; set; } = 1;
}

public class MarginContainer : Container { }
public class CenterContainer : Container { }
public class PanelContainer : Container
{
    public PanelContainer() => MouseFilter = MouseFilterEnum.Stop;
}

public class ScrollContainer : Container
{
    public enum ScrollMode { Disabled, Auto, ShowAlways, ShowNever, Reserve }

    private readonly VScrollBar _vScrollBar = new();

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public int ScrollDeadzone { get; set; }
    /// <summary>
    /// Only negative values are clamped here. In Godot this offset is the vertical scroll bar's
    /// value, capped at the scrollable height; here GetVScrollBar() returns a bar that never
    /// follows it.
    /// </summary>
    public int ScrollVertical { get; set => field = Math.Max(0, value); }

    public VScrollBar GetVScrollBar() => _vScrollBar;

    // Scrolls vertically just enough for the control's rect to be in view.
    public void EnsureControlVisible(Control control)
    {
        // Godot's version also scrolls horizontally to bring the control into view, while this one
        // leaves the horizontal offset alone.
        float top = control.GetGlobalRect().Position.Y - GetGlobalRect().Position.Y;
        float bottom = top + control.Size.Y;
        if (top < 0f) ScrollVertical += (int)top;
        else if (bottom > Size.Y) ScrollVertical += (int)MathF.Ceiling(bottom - Size.Y);
    }
}

public class Panel : Control { }

public class ColorRect : Control
{
    public Color Color { get; set; } = new(1f, 1f, 1f);
}

public class TextureRect : Control
{
    public enum ExpandModeEnum { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
    public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }

    public TextureRect() => MouseFilter = MouseFilterEnum.Pass;

    public Texture2D? Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

public class NinePatchRect : Control
{
    public NinePatchRect() => MouseFilter = MouseFilterEnum.Ignore;
}
public class Separator : Control { }
public class HSeparator : Separator { }
