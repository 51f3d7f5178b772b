/*
 * A flat button that shows one icon inside a styled slot and reports presses with its index
 * through the Clicked signal. _Ready builds the icon child and the first style. SetIcon, Clear and
 * SetSelected update state, and each change rebuilds the stylebox. PlayGainAnimationAsync cycles
 * through random icons on timers, then lands on the final icon with a scale bounce. _Notification
 * keeps the icon's pivot centred so that the bounce scales from the middle.
 */
using System;
using System.Threading.Tasks;
using Godot;

namespace Calbemex;

public partial class PowerSlot : Godot.Button
{
    [Signal]
    public delegate void ClickedEventHandler(int slotIndex);

    public int SlotIndex { get; set; }
    public bool IsEmpty { get; private set; } = true;
    public bool Selected { get; private set; }

    private TextureRect _icon = null!;

    public override void _Ready()
    {
        Flat = true;
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        ClipContents = false;
        _icon = new TextureRect
        {
            Name = "Icon",
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        _icon.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_icon);
        ApplyStyle();
        // The lambda reads SlotIndex at press time, so a later change to SlotIndex shows up in the
        // emitted value.
        Pressed += () => EmitSignal(SignalName.Clicked, SlotIndex);
    }

    public void SetIcon(Texture2D? texture, Color tint)
    {
        _icon.Texture = texture;
        _icon.Modulate = tint;
        // Emptiness follows the texture alone, so a non-null texture with a transparent tint still
        // counts as filled.
        IsEmpty = texture == null;
        ApplyStyle();
    }

    public void Clear() => SetIcon(null, Colors.White);

    public void SetSelected(bool selected)
    {
        // An unchanged value returns early and skips rebuilding the stylebox.
        if (Selected == selected) return;
        Selected = selected;
        ApplyStyle();
    }

    public async Task PlayGainAnimationAsync(Texture2D[] rouletteIcons, Texture2D finalIcon, Color finalTint)
    {
        // With no roulette icons, the final icon is set at once, with no tick sounds and no
        // bounce.
        if (rouletteIcons == null || rouletteIcons.Length == 0)
        {
            SetIcon(finalIcon, finalTint);
            return;
        }

        // Fast phase: 12 random ticks about 0.067 s apart, roughly 0.8 s in total. The preview
        // style looks filled, but IsEmpty stays as it was until SetIcon runs.
        for (int i = 0; i < 12; i++)
        {
            var tex = rouletteIcons[GD.RandRange(0, rouletteIcons.Length - 1)];
            _icon.Texture = tex;
            _icon.Modulate = Colors.White;
            ApplyStyle(previewing: true);
            AudioManager.Instance?.PlaySfx("res://assets/audio/sfx/power_roulette_tick.ogg");
            await ToSignal(GetTree().CreateTimer(0.067), SceneTreeTimer.SignalName.Timeout);
            // The slot may be freed or leave the tree while the timer runs, so it stops before
            // touching itself again.
            if (!IsInstanceValid(this) || !IsInsideTree()) return;
        }

        // Slowing phase: five ticks totalling 1.2 s, and only the fifth shows finalIcon with its
        // tint.
        float[] delays = { 0.12f, 0.18f, 0.25f, 0.30f, 0.35f };
        for (int i = 0; i < delays.Length; i++)
        {
            bool last = i == delays.Length - 1;
            var tex = last ? finalIcon : rouletteIcons[GD.RandRange(0, rouletteIcons.Length - 1)];
            _icon.Texture = tex;
            _icon.Modulate = last ? finalTint : Colors.White;
            ApplyStyle(previewing: !last);
            AudioManager.Instance?.PlaySfx("res://assets/audio/sfx/power_roulette_tick.ogg");
            await ToSignal(GetTree().CreateTimer(delays[i]), SceneTreeTimer.SignalName.Timeout);
            if (!IsInstanceValid(this) || !IsInsideTree()) return;
        }

        // SetIcon commits IsEmpty and the non-preview style that the ticks only imitated.
        SetIcon(finalIcon, finalTint);
        AudioManager.Instance?.PlaySfx("res://assets/audio/sfx/power_get.ogg");
        var tween = CreateTween();
        tween.SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        // The tweens run in sequence: the icon grows to 1.25x over 0.10 s, then returns to 1x over
        // 0.15 s.
        tween.TweenProperty(_icon, "scale", Vector2.One * 1.25f, 0.10f);
        tween.TweenProperty(_icon, "scale", Vector2.One, 0.15f);
        await ToSignal(tween, Tween.SignalName.Finished);
    }

    public override void _Notification(int what)
    {
        // The null check covers resize notifications that arrive before _Ready has created the
        // icon.
        if (what == NotificationResized && _icon != null)
            _icon.PivotOffset = Size / 2f;
    }

    private void ApplyStyle(bool previewing = false)
    {
        // The border colour ranks selected first, then filled or previewing, then empty; the
        // border is 3 px when selected and 2 px otherwise.
        bool haveOrPreview = !IsEmpty || previewing;
        var border = Selected ? new Color(1f, 0.95f, 0.55f, 1f)
                   : haveOrPreview ? new Color(1f, 0.82f, 0.27f, 1f)
                   : new Color(0.35f, 0.40f, 0.47f, 1f);
        var bg = haveOrPreview ? new Color(0.20f, 0.23f, 0.30f, 1f) : new Color(0.12f, 0.14f, 0.18f, 1f);
        int w = Selected ? 3 : 2;
        var sb = new StyleBoxFlat
        {
            BgColor = bg,
            BorderColor = border,
            BorderWidthLeft = w, BorderWidthRight = w, BorderWidthTop = w, BorderWidthBottom = w,
            CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
        };
        // One stylebox serves every state, so hover, press and focus leave the look unchanged.
        AddThemeStyleboxOverride("normal", sb);
        AddThemeStyleboxOverride("hover", sb);
        AddThemeStyleboxOverride("pressed", sb);
        AddThemeStyleboxOverride("focus", sb);
        AddThemeStyleboxOverride("disabled", sb);
    }
}
