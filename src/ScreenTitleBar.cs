using Godot;

namespace Calbemex;

/// <summary>
/// Shared title bar for full-screen screens: a close button and an optional image action.
/// </summary>
public partial class ScreenTitleBar : VBoxContainer
{
    [Signal] public delegate void CloseRequestedEventHandler();
    [Signal] public delegate void ActionRequestedEventHandler();

    private Button _closeButton = null!;
    private Button _actionButton = null!;

    public override void _Ready()
    {
        _closeButton = GetNode<Button>("TitleRow/CloseButton");
        // Closing is left to whoever listens for the signal.
        _closeButton.Pressed += () => EmitSignal(SignalName.CloseRequested);
        _actionButton = GetNode<Button>("TitleRow/ActionButton");
        _actionButton.Pressed += () => EmitSignal(SignalName.ActionRequested);
    }

    /// <summary>Sets the right button's icon, enables it and optionally sets a tooltip.</summary>
    public void SetAction(Texture2D icon, string tooltip = "")
    {
        // This lets SetAction run before _Ready has looked up the button.
        if (_actionButton == null)
            _actionButton = GetNode<Button>("TitleRow/ActionButton");
        _actionButton.Icon = icon;
        _actionButton.Disabled = false;
        // Stop lets the button receive clicks and keeps them from reaching controls behind it.
        _actionButton.MouseFilter = MouseFilterEnum.Stop;
        // An empty tooltip keeps the previous text instead of clearing it.
        if (!string.IsNullOrEmpty(tooltip))
            _actionButton.TooltipText = tooltip;
    }
}
