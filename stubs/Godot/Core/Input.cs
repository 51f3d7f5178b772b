// Stand-in for Godot's input events: keys, mouse buttons and the two built-in UI actions the scripts test.
namespace Godot;

public enum Key : long
{
    None = 0, Space = 32,
    Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Escape = 4194305, Tab = 4194306, Backspace = 4194308, Enter = 4194309, KpEnter = 4194310,
    F1 = 4194332, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
}

public enum MouseButton : long { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5 }

public class InputEvent : Resource
{
    /// <summary>The default action map: ui_cancel is Escape; ui_accept is Enter, keypad Enter or Space.</summary>
    public virtual bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => false;
}

public class InputEventWithModifiers : InputEvent { }

public class InputEventKey : InputEventWithModifiers
{
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }
    public bool Echo { get; set; }

    public override bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false)
    {
        // Only the default keys of ui_cancel and ui_accept match, and exactMatch is ignored; Godot
        // checks the project's InputMap, so custom or remapped actions are false here.
        if (!Pressed || (Echo && !allowEcho)) return false;
        return action.ToString() switch
        {
            "ui_cancel" => Keycode == Key.Escape,
            "ui_accept" => Keycode is Key.Enter or Key.KpEnter or Key.Space,
            _ => false,
        };
    }
}

public class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventMouseMotion : InputEventMouse { }
