using Godot;

namespace Calbemex;

/// <summary>
/// A tap-to-toggle switch with a tweened handle slide, matching the Calbemex
/// Main_Settings toggle art (a track with an on/off handle, plus a dimmed
/// full-rect touch button on top). Emits <see cref="Toggled"/> whenever
/// the tap handler runs; <see cref="SetValue"/> changes state from the
/// outside without firing the signal.
/// </summary>
public partial class SliderToggle : Control
{
    [Signal] public delegate void ToggledEventHandler(bool isOn);

    /// <summary>Track tint while ON (Main_Settings: 247/168/20).</summary>
    private static readonly Color OnColor = new(0.965f, 0.659f, 0.078f);

    /// <summary>Track tint while OFF (Main_Settings: 128/128/128).</summary>
    private static readonly Color OffColor = new(0.5f, 0.5f, 0.5f);

    [Export] public bool IsOn { get; set; }

    [Export] public float AnimationDuration { get; set; } = 0.25f;

    /// <summary>Handle resting x (as a 0..1 fraction of the slack) in the OFF state.</summary>
    [Export] public float OffPosition { get; set; } = 0.0f;

    /// <summary>Handle resting x (as a 0..1 fraction of the slack) in the ON state.</summary>
    [Export] public float OnPosition { get; set; } = 1.0f;

    private NinePatchRect _bg = null!;
    private TextureRect _handle = null!;
    private Button _touch = null!;
    private Texture2D? _handleOnTex;
    private Texture2D? _handleOffTex;

    private Tween? _tween;

    public override void _Ready()
    {
        _bg = GetNode<NinePatchRect>("Bg");
        _handle = GetNode<TextureRect>("Handle");
        _touch = GetNode<Button>("TouchArea");

        _handleOnTex = GD.Load<Texture2D>("res://assets/ui/icons/Switch_Handle_On.png");
        _handleOffTex = GD.Load<Texture2D>("res://assets/ui/icons/Switch_Handle_Off.png");

        _touch.Pressed += OnPressed;
        ApplyState(IsOn, false);
    }

    /// <summary>
    /// Sets <see cref="IsOn"/> from code, optionally animated, without firing Toggled.
    /// </summary>
    public void SetValue(bool value, bool animate = true)
    {
        // An unchanged value returns early so no new tween restarts the slide.
        if (IsOn == value)
        {
            return;
        }

        IsOn = value;
        ApplyState(value, animate);
    }

    /// <summary>
    /// Sets state without emitting Toggled (for restoring saved settings).
    /// </summary>
    public void SetValueNoSignal(bool value)
    {
        // Unlike SetValue, this skips the equality check and always snaps the handle, so restored
        // settings redraw even when unchanged.
        IsOn = value;
        ApplyState(value, false);
    }

    private void OnPressed()
    {
        // Only a user tap emits Toggled; both setters change state silently.
        IsOn = !IsOn;
        ApplyState(IsOn, true);
        EmitSignal(SignalName.Toggled, IsOn);
    }

    private void ApplyState(bool state, bool animate)
    {
        // ApplyState can run before _Ready has fetched the child nodes; skipping then is fine
        // because _Ready reapplies IsOn itself.
        if (!IsNodeReady())
        {
            return;
        }

        _bg.SelfModulate = state ? OnColor : OffColor;

        if (_handleOnTex is not null && _handleOffTex is not null)
        {
            _handle.Texture = state ? _handleOnTex : _handleOffTex;
        }

        var targetX = GetHandleX(state);

        // A running slide is killed first so a quick second tap cannot leave two tweens fighting
        // over the handle position.
        _tween?.Kill();

        if (animate)
        {
            _tween = CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
            _tween.TweenProperty(_handle, "position:x", targetX, AnimationDuration);
        }
        else
        {
            var pos = _handle.Position;
            pos.X = targetX;
            _handle.Position = pos;
        }
    }

    private float GetHandleX(bool state)
    {
        var fraction = state ? OnPosition : OffPosition;
        // Slack is the travel left once the handle width is taken off, so with a 120 wide control
        // and a 40 wide handle, OnPosition 1.0 gives x = 80.
        var slack = Size.X - _handle.Size.X;
        return slack * fraction;
    }
}
