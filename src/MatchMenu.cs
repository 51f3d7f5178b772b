/*
 * Runs the in-match pause menu, which is shown or hidden through the scrim node's Visible flag.
 * Open and Toggle set the flag, and both close buttons clear it. Each action button clears it
 * before raising its event, so the subscriber acts after the menu is already hidden.
 */
using Godot;
using System;

namespace Calbemex;

public partial class MatchMenu : Control
{
    private Control _scrim;
    private Button _resign, _leave, _close, _cornerClose, _settings;

    public event Action ResignRequested;
    public event Action SettingsRequested;
    public event Action LeaveRequested;

    public override void _Ready()
    {
        _scrim        = GetNode<Control>("%Scrim");
        _resign       = GetNode<Button>("%ResignBtn");
        _leave        = GetNode<Button>("%LeaveBtn");
        _close        = GetNode<Button>("%CloseBtn");
        _cornerClose  = GetNode<Button>("%CornerCloseBtn");
        _settings     = GetNode<Button>("%SettingsBtn");

        _close.Pressed       += () => _scrim.Visible = false;
        _cornerClose.Pressed += () => _scrim.Visible = false;
        _resign.Pressed      += OnResign;
        _leave.Pressed       += OnLeave;
        _settings.Pressed    += OnSettings;

        // When this scene runs as the current scene instead of being placed inside a match, the
        // menu starts open so it can be seen without a host calling Open.
        if (GetTree().CurrentScene == this) _scrim.Visible = true;
    }

    /// <summary>
    /// With no subscriber, the null-conditional invoke skips the event, so pressing the button only
    /// hides the menu.
    /// </summary>
    private void OnResign() { _scrim.Visible = false; ResignRequested?.Invoke(); }
    private void OnSettings() { _scrim.Visible = false; SettingsRequested?.Invoke(); }
    private void OnLeave()    { _scrim.Visible = false; LeaveRequested?.Invoke(); }

    public void Open()   => _scrim.Visible = true;
    public void Toggle() => _scrim.Visible = !_scrim.Visible;
}
