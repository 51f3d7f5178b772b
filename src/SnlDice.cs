using System.Collections.Generic;
using Godot;

namespace Calbemex;

/// <summary>
/// A single clickable, theme-aware dice. Owns two child nodes found through exported paths:
/// <see cref="SpritePath"/> (a TextureRect showing the face) and
/// <see cref="FramePath"/> (a Panel node whose stylebox changes when the die
/// becomes clickable). Face textures come from the shared <c>DiceThemeSettings</c>
/// static class and are cached per theme.
/// </summary>
public partial class SnlDice : Control
{
    [Export] public NodePath SpritePath { get; set; } = "Sprite";

    [Export] public NodePath FramePath { get; set; } = "Frame";

    [Signal] public delegate void ClickedEventHandler();

    // Per-theme face cache. Each theme key maps to its own 6-face array.
    // Using a single static cache keyed by theme avoids reloading on every die instantiation.
    private static readonly Dictionary<DiceTheme, Texture2D[]> FaceCache = new();
    private static readonly PackedScene RollFxScene =
        GD.Load<PackedScene>("res://scenes/shared/dice_roll_fx.tscn");

    private static readonly Color DimColor = new(0.55f, 0.55f, 0.55f, 1f);

    private TextureRect _sprite;
    private Panel _frame;
    private int _lastValue;
    private Color _frameBorderColor = new(0.76f, 0.76f, 0.76f, 1f);
    private bool _firstShow = true;

    // Current clickable state — feeds the per-frame pulse in _Process.
    private bool _clickable;
    private float _pulsePhase;
    private Color _pulseBaseColor = new(1f, 1f, 1f, 1f);

    // Tracks the in-flight SetClickable tween so a rapid clickable→not toggle
    // can kill the still-running fade-in before queueing the dim-out (without
    // this the two tweens fight and the die can get stuck mid-fade).
    private Tween _modulateTween;

    // ── Godot virtuals ──────────────────────────────────────────────────────

    public override void _Ready()
    {
        _sprite = GetNodeOrNull<TextureRect>(SpritePath);
        _frame = GetNodeOrNull<Panel>(FramePath);
        // The sprite starts dimmed so an idle die never flashes full brightness before
        // SetClickable is first called.
        if (_sprite != null) _sprite.Modulate = DimColor;
        MouseFilter = MouseFilterEnum.Stop;
        ApplyFrameStyle();
        // Unsubscribed in _ExitTree; without that, the static event would keep calling
        // RefreshTextures on a die that has left the tree.
        DiceThemeSettings.ThemeChanged += RefreshTextures;
        // Runs while _firstShow is still true, so the initial face is set without sound, pop or
        // burst.
        ShowFace(1);
    }

    public override void _Process(double delta)
    {
        // The pulse only runs while clickable; SetClickable(false) has already put the grey border
        // back.
        if (!_clickable || _frame == null) return;
        // Drive a smooth pulse on the frame's border and shadow.
        _pulsePhase += (float)delta * 3.2f;
        // Maps the phase onto 0..1, so the border alpha swings between 0.6 and the accent's own
        // alpha. At 3.2 rad/s one full cycle takes about 2 seconds.
        var t = 0.5f + 0.5f * Mathf.Sin(_pulsePhase);
        var alphaLo = new Color(_pulseBaseColor.R, _pulseBaseColor.G, _pulseBaseColor.B, 0.6f);
        var alphaHi = _pulseBaseColor;
        _frameBorderColor = alphaLo.Lerp(alphaHi, t);
        ApplyFrameStyle();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (!_clickable) return;
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            // Stops the click from also reaching the controls underneath.
            AcceptEvent();
            EmitSignal(SignalName.Clicked);
        }
    }

    /// <summary>
    /// Toggle whether this die is ready for the local player to activate. When
    /// <paramref name="clickable"/> is true the frame gets a glowing border and a soft
    /// pulse animation (driven from <c>_Process</c> via <see cref="_pulsePhase"/>) so the
    /// affordance is unmissable. Pass the accent color of the local player so the
    /// halo tints with their identity.
    /// When false the die dims and the pulse phase resets.
    /// </summary>
    public void SetClickable(bool clickable, Color? accent = null)
    {
        _clickable = clickable;
        // A null accent keeps the previous colour, so later calls can toggle without passing it
        // again.
        if (accent.HasValue) _pulseBaseColor = accent.Value;

        if (_sprite != null)
        {
            var target = clickable ? Colors.White : DimColor;
            // Kill any in-flight modulate tween before starting a new one — back-to-back
            // toggles otherwise leave whichever stale tween landed last in charge.
            _modulateTween?.Kill();
            _modulateTween = _sprite.CreateTween();
            _modulateTween.TweenProperty(_sprite, "modulate", target, 0.2)
                          .SetTrans(Tween.TransitionType.Sine)
                          .SetEase(Tween.EaseType.Out);
        }

        if (!clickable)
        {
            // Resetting the phase makes the next pulse start at its midpoint rather than wherever
            // it stopped.
            _pulsePhase = 0f;
            _frameBorderColor = new Color(0.76f, 0.76f, 0.76f, 1f);
        }
        ApplyFrameStyle();
    }

    public override void _ExitTree()
    {
        DiceThemeSettings.ThemeChanged -= RefreshTextures;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // The F2 theme cycle only works in debug builds. Every die instance handles the key, so
        // with several dice one press cycles the theme several times.
        if (!OS.IsDebugBuild()) return;
        if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.F2 })
        {
            DiceThemeSettings.CycleTheme();
        }
    }

    // ── Public API ──────────────────────────────────────────────────────────

    public void ShowFace(int face)
    {
        if (_sprite == null) return;
        // Out-of-range faces are clamped for the texture lookup, but the raw value is still stored
        // in _lastValue. For example, 9 shows face 6 and is stored as 9.
        int index = Mathf.Clamp(face, 1, 6) - 1;
        var faces = GetFaces();
        _sprite.Texture = faces[index];
        _sprite.Visible = true;
        // An effect only plays when the face changes, so rolling the same number twice in a row
        // stays silent.
        if (!_firstShow && face != _lastValue)
            PlayRollEffect(face == 6);
        _lastValue = face;
        _firstShow = false;
    }

    public void SetFrameColor(Color color)
    {
        // Short-circuit when nothing changed and a frame stylebox is already applied,
        // so repeated calls with the same color don't rebuild the StyleBoxFlat.
        if (color == _frameBorderColor &&
            (_frame?.HasThemeStyleboxOverride("panel") ?? false))
            return;

        _frameBorderColor = color;
        ApplyFrameStyle();
    }

    // ── Private ─────────────────────────────────────────────────────────────

    private void RefreshTextures()
    {
        // _lastValue is 0 only before the first ShowFace, which runs in _Ready whenever the sprite
        // exists.
        if (_lastValue > 0)
            ShowFace(_lastValue);
    }

    private void ApplyFrameStyle()
    {
        if (_frame == null) return;
        int borderWidth = _clickable ? 4 : 2;
        // Soft glow around the frame when clickable. The shadow breathes via _Process.
        int shadowSize = 0;
        var shadowColor = new Color(0, 0, 0, 0);

        if (_clickable)
        {
            float t = 0.5f + 0.5f * Mathf.Sin(_pulsePhase);
            // Shadow size breathes from 6 to 14 px and alpha from 0.25 to 0.6, in step with the
            // border pulse.
            shadowSize = Mathf.RoundToInt(Mathf.Lerp(6f, 14f, t));
            float a = Mathf.Lerp(0.25f, 0.6f, t);
            shadowColor = new Color(_pulseBaseColor.R, _pulseBaseColor.G, _pulseBaseColor.B, a);
        }

        // A new StyleBoxFlat is built on every call, including once per frame while the die is
        // clickable.
        var style = new StyleBoxFlat
        {
            BgColor = _clickable ? new Color(0.12f, 0.15f, 0.20f, 1f) : new Color(0.08f, 0.10f, 0.13f, 1f),
            BorderColor = _frameBorderColor,
            BorderWidthLeft = borderWidth,
            BorderWidthRight = borderWidth,
            BorderWidthTop = borderWidth,
            BorderWidthBottom = borderWidth,
            CornerRadiusTopLeft = 8,
            CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8,
            CornerRadiusBottomRight = 8,
            ShadowColor = shadowColor,
            ShadowSize = shadowSize,
            ShadowOffset = Vector2.Zero
        };
        _frame.AddThemeStyleboxOverride("panel", style);
    }

    private void PlayRollEffect(bool lucky)
    {
        AudioManager.Instance.PlaySfx("res://assets/audio/sfx/dice_roll.ogg");

        if (_sprite != null && _sprite.Visible) TweenPop(_sprite);

        if (RollFxScene == null) return;
        // The burst is attached to the frame when there is one, so it shares the frame's
        // coordinate space.
        var parent = _frame ?? (Node)this;
        var fx = RollFxScene.Instantiate<DiceRollFx>();
        fx.Variant = lucky
            ? DiceRollFx.DiceVariant.Lucky
            : DiceRollFx.DiceVariant.Normal;
        // This fixed offset assumes a die of about 120×120 px.
        fx.Position = new Vector2(60, 60);
        parent.AddChild(fx);
        // Deferred so Play runs after the node has fully entered the tree.
        fx.CallDeferred("Play");
        // Passing true keeps the cleanup timer running while the tree is paused, so the burst is
        // still freed.
        GetTree().CreateTimer(0.8f, true).Timeout += () =>
        {
            // Explicit guard so we don't trip the engine's freed-instance error on the
            // odd path where the parent die was already QueueFree'd before this timer fired.
            if (GodotObject.IsInstanceValid(fx)) fx.QueueFree();
        };
    }

    private static void TweenPop(TextureRect rect)
    {
        // Pivot at the centre makes the pop scale outward evenly instead of growing from the
        // top-left corner.
        rect.PivotOffset = rect.Size * 0.5f;
        rect.Scale = new Vector2(1.25f, 1.25f);

        var pop = rect.CreateTween();
        pop.TweenProperty(rect, "scale", Vector2.One, 0.25)
           .SetTrans(Tween.TransitionType.Back)
           .SetEase(Tween.EaseType.Out);
    }

    private static Texture2D[] GetFaces()
    {
        var theme = DiceThemeSettings.Current;
        // Each theme is loaded once for the process and shared by all dice; cached arrays are
        // never evicted.
        if (!FaceCache.TryGetValue(theme, out var faces))
        {
            faces = DiceThemeSettings.LoadTheme(theme);
            FaceCache[theme] = faces;
        }
        return faces;
    }
}
