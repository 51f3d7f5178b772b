/*
 * Plays short 2D power effects: each public method null-checks its node, builds a tween bound to
 * that node with sine in-out easing, and plays a sound effect. Most effects tint Modulate away
 * from the node's current colour and back, sometimes pulsing Scale at the same time. The thief
 * effect instead adds a temporary icon under an overlay control, moves it between two global
 * points, and frees it on arrival. No state is kept between calls.
 */
using Godot;

namespace Calbemex;

/// <summary>
/// Static 2D VFX library: tweens, flying icon overlays, and SFX hookups for powers.
/// </summary>
internal static class LudoPowerVfx
{
    /// <summary>
    /// Shared activation sound; the dice bump and the thief flight use their own clips.
    /// </summary>
    private const string PowerActivateSfx = "res://assets/audio/sfx/power_activate.ogg";

    public static void PlayTornadoSpin(LudoToken token)
    {
        if (token == null)
        {
            return;
        }

        // A tween created from the token is bound to it and stops if the token leaves the tree.
        Tween tween = token.CreateTween();
        tween.SetTrans(Tween.TransitionType.Sine);
        tween.SetEase(Tween.EaseType.InOut);
        // Tau * 2 is two full turns in 0.6 s, ending at 4π, which looks the same as 0.
        tween.TweenProperty(token, "rotation", Mathf.Tau * 2f, 0.6f);
        // Resetting to 0 matters because the tween starts from the current value: left at 4π, the
        // next spin toward 4π would not move at all.
        tween.TweenCallback(Callable.From(() => token.Rotation = 0f));
        AudioManager.Instance.PlaySfx(PowerActivateSfx);
    }

    public static void PlayShieldPulse(PlayerPanel panel)
    {
        if (panel == null)
        {
            return;
        }

        // The captured colour is the end point of the return step, and its alpha is reused so the
        // tint never changes transparency.
        Color original = panel.Modulate;
        Tween tween = panel.CreateTween();
        tween.SetTrans(Tween.TransitionType.Sine);
        tween.SetEase(Tween.EaseType.InOut);
        // Parallel mode runs modulate and scale together for 0.2 s, and Chain makes the return
        // pair wait for both, so the pulse takes 0.4 s in total.
        tween.SetParallel(true);
        // Channels above 1 overbrighten the panel, here toward a warm gold.
        tween.TweenProperty(panel, "modulate", new Color(1.3f, 1.1f, 0.6f, original.A), 0.2f);
        tween.TweenProperty(panel, "scale", new Vector2(1.05f, 1.05f), 0.2f);
        tween.Chain();
        tween.TweenProperty(panel, "modulate", original, 0.2f);
        tween.TweenProperty(panel, "scale", Vector2.One, 0.2f);
        AudioManager.Instance.PlaySfx(PowerActivateSfx);
    }

    public static void PlayDoubleDiceBump(Button diceButton)
    {
        if (diceButton == null)
        {
            return;
        }

        Color original = diceButton.Modulate;
        Tween tween = diceButton.CreateTween();
        tween.SetTrans(Tween.TransitionType.Sine);
        tween.SetEase(Tween.EaseType.InOut);
        tween.SetParallel(true);
        // Scale grows around the button's pivot offset, not necessarily its centre.
        tween.TweenProperty(diceButton, "scale", new Vector2(1.2f, 1.2f), 0.15f);
        tween.TweenProperty(diceButton, "modulate", new Color(1.5f, 1.2f, 0.4f, original.A), 0.15f);
        tween.Chain();
        tween.TweenProperty(diceButton, "scale", Vector2.One, 0.15f);
        tween.TweenProperty(diceButton, "modulate", original, 0.15f);
        AudioManager.Instance.PlaySfx("res://assets/audio/sfx/dice_roll.ogg");
    }

    public static void PlayFreezeVfx(PlayerPanel panel)
    {
        if (panel == null)
        {
            return;
        }

        Color original = panel.Modulate;
        Tween tween = panel.CreateTween();
        tween.SetTrans(Tween.TransitionType.Sine);
        tween.SetEase(Tween.EaseType.InOut);
        // Without parallel mode these two steps run in sequence: 0.2 s into the icy tint, then 0.4
        // s back, 0.6 s in total.
        tween.TweenProperty(panel, "modulate", new Color(0.7f, 0.9f, 1.3f, original.A), 0.2f);
        tween.TweenProperty(panel, "modulate", original, 0.4f);
        AudioManager.Instance.PlaySfx(PowerActivateSfx);
    }

    public static void PlayReverseVfx(PlayerPanel panel)
    {
        if (panel == null)
        {
            return;
        }

        Color original = panel.Modulate;
        Tween tween = panel.CreateTween();
        tween.SetTrans(Tween.TransitionType.Sine);
        tween.SetEase(Tween.EaseType.InOut);
        // The steps run in sequence, 0.15 s into the violet tint and 0.3 s back.
        tween.TweenProperty(panel, "modulate", new Color(1.2f, 0.8f, 1.3f, original.A), 0.15f);
        tween.TweenProperty(panel, "modulate", original, 0.3f);
        AudioManager.Instance.PlaySfx(PowerActivateSfx);
    }

    public static void PlaySpeedBoostVfx(PlayerPanel panel)
    {
        if (panel == null)
        {
            return;
        }

        Color original = panel.Modulate;
        Tween tween = panel.CreateTween();
        tween.SetTrans(Tween.TransitionType.Sine);
        tween.SetEase(Tween.EaseType.InOut);
        tween.SetParallel(true);
        tween.TweenProperty(panel, "modulate", new Color(1.4f, 1f, 0.5f, original.A), 0.15f);
        tween.TweenProperty(panel, "scale", new Vector2(1.05f, 1.05f), 0.15f);
        tween.Chain();
        // The return takes 0.25 s, longer than the 0.15 s rise.
        tween.TweenProperty(panel, "modulate", original, 0.25f);
        tween.TweenProperty(panel, "scale", Vector2.One, 0.25f);
        AudioManager.Instance.PlaySfx(PowerActivateSfx);
    }

    public static void PlaySwapVfx(PlayerPanel actorPanel, PlayerPanel victimPanel)
    {
        // Each panel is null-checked inside FlashTealPanel, so a missing victim still flashes the
        // actor, and the sound plays even if both are null.
        FlashTealPanel(actorPanel);
        FlashTealPanel(victimPanel);
        AudioManager.Instance.PlaySfx(PowerActivateSfx);
    }

    private static void FlashTealPanel(PlayerPanel panel)
    {
        if (panel == null)
        {
            return;
        }

        Color original = panel.Modulate;
        Tween tween = panel.CreateTween();
        tween.SetTrans(Tween.TransitionType.Sine);
        tween.SetEase(Tween.EaseType.InOut);
        tween.TweenProperty(panel, "modulate", new Color(0.6f, 1.3f, 1.2f, original.A), 0.2f);
        tween.TweenProperty(panel, "modulate", original, 0.3f);
    }

    public static void PlayThiefFly(Control overlayParent, Texture2D icon, Vector2 startGlobal, Vector2 endGlobal)
    {
        if (overlayParent == null || icon == null)
        {
            return;
        }

        // A child's Position is relative to its parent, so both global points pass through the
        // inverse of the parent's global transform.
        Transform2D toLocal = overlayParent.GetGlobalTransform().AffineInverse();
        Vector2 startLocal = toLocal * startGlobal;
        Vector2 endLocal = toLocal * endGlobal;
        // Subtracting half the size centres the 48 px icon on each point: a local start of
        // (100,100) gives a Position of (76,76).
        Vector2 size = new Vector2(48f, 48f);

        var flyer = new TextureRect
        {
            Name = "ThiefFly",
            Texture = icon,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Size = size,
            Position = startLocal - size * 0.5f,
        };
        overlayParent.AddChild(flyer);

        Tween tween = flyer.CreateTween();
        tween.SetTrans(Tween.TransitionType.Sine);
        tween.SetEase(Tween.EaseType.InOut);
        tween.TweenProperty(flyer, "position", endLocal - size * 0.5f, 0.5f);
        // The callback runs after the 0.5 s move and removes the temporary icon.
        tween.TweenCallback(Callable.From(flyer.QueueFree));
        AudioManager.Instance.PlaySfx("res://assets/audio/sfx/piece_impact.ogg");
    }
}
