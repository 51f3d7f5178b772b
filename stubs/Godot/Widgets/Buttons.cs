// Stand-in for Godot's buttons: a left click (press then release, through Control.PushGuiInput) raises ButtonDown,
// ButtonUp and Pressed unless Disabled; in toggle mode it also flips ButtonPressed and raises Toggled first.
using System;
using System.Collections.Generic;

namespace Godot;

public class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);

    public event Action? Pressed;
    public event Action? ButtonDown;
    public event Action? ButtonUp;
    public event ToggledEventHandler? Toggled;

    private bool _pressed, _pressAttempt;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    // As in Godot, only a toggle-mode button keeps a pressed state; a change raises Toggled.
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || _pressed == value) return;
            _pressed = value;
            RaiseToggled();
        }
    }

    public void SetPressedNoSignal(bool pressed)
    {
        if (ToggleMode) _pressed = pressed;
    }

    private void RaiseToggled()
    {
        Toggled?.Invoke(_pressed);
        EmitSignal("toggled", _pressed);
    }

    private protected override void BuiltInGuiInput(InputEvent @event)
    {
        if (Disabled || @event is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mouse) return;
        if (mouse.Pressed)
        {
            _pressAttempt = true;
            Raise(ButtonDown, "button_down");
            return;
        }
        if (_pressAttempt)
        {
            if (ToggleMode)
            {
                _pressed = !_pressed;
                RaiseToggled();
            }
            Raise(Pressed, "pressed");
        }
        _pressAttempt = false;
        Raise(ButtonUp, "button_up");
    }
}

public class Button : BaseButton
{
    public string Text { get; set; } = "";
    public Texture2D? Icon { get; set; }
    public bool Flat { get; set; }
    public bool ExpandIcon { get; set; }
}

public class TextureButton : BaseButton { }

public class CheckBox : Button
{
    public CheckBox() => ToggleMode = true;
}

public class CheckButton : Button
{
    public CheckButton() => ToggleMode = true;
}

public class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    // Raised by the item popup, which is not there headless.
#pragma warning disable CS0067
    public event ItemSelectedEventHandler? ItemSelected;
#pragma warning restore CS0067

    private readonly List<(string Label, int Id)> _items = new();

    public void AddItem(string label, int id = -1) => _items.Add((label, id < 0 ? _items.Count : id));
}

public class ColorPickerButton : Button
{
    public delegate void ColorChangedEventHandler(Color color);

    // Raised by the colour picker popup, which is not there headless.
#pragma warning disable CS0067
    public event ColorChangedEventHandler? ColorChanged;
#pragma warning restore CS0067

    public Color Color { get; set; } = new(0f, 0f, 0f);
}
