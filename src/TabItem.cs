/*
 * A button that serves as one tab: Configure sets its text, lookup key and optional icon, and a
 * press shows its focus line, whitens its text and emits TabSelected with itself. Deselect
 * reverses that look but is never called here, so other code must clear the previously selected
 * tab.
 */
using Godot;

namespace Calbemex;

public partial class TabItem : Button
{
    private static readonly Color ColorSelected = Colors.White;
    private static readonly Color ColorDeselected = new Color(0f, 0.72f, 1f); // #00B8FF

    [Signal]
    public delegate void TabSelectedEventHandler(TabItem tab);

    public string TabKey { get; private set; } = "";

    private ColorRect _focusLine;

    public override void _Ready()
    {
        // _Ready must run before Select or Deselect, because both use _focusLine.
        _focusLine = GetNode<ColorRect>("%FocusLine");
        Pressed += OnPressed;
    }

    public void Configure(string displayText, string key, Texture2D icon = null)
    {
        Text = displayText;
        TabKey = key;
        if (icon != null)
        {
            Icon = icon;
            // The icon keeps its own size, with 8 px between icon and text; with no icon, the
            // earlier icon and spacing stay as they were.
            ExpandIcon = false;
            AddThemeConstantOverride("h_separation", 8);
        }
    }

    public void Select()
    {
        _focusLine.Visible = true;
        AddThemeColorOverride("font_color", ColorSelected);
    }

    public void Deselect()
    {
        _focusLine.Visible = false;
        AddThemeColorOverride("font_color", ColorDeselected);
    }

    private void OnPressed()
    {
        Select();
        EmitSignal(SignalName.TabSelected, this);
    }
}
