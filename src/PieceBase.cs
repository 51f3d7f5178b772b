using System.Threading.Tasks;
using Godot;

namespace Calbemex;

/// <summary>
/// Base class for all room pieces. Animation methods live on the piece so callers
/// animate a piece via one MoveToAsync or AnimateAlongAsync call, using plain
/// Tween-based motion.
/// </summary>
public abstract partial class PieceBase : Control
{
    private Tween _activeTween;

    /// <summary>
    /// Default duration for hop animations. Individual callers can override per call.
    /// </summary>
    [Export]
    public float HopDuration { get; set; } = 0.2f;

    /// <summary>
    /// Sets this piece's position without animation, cancelling any running tween.
    /// </summary>
    public void SnapTo(Vector2 localPosition)
    {
        // Without this, the running tween would keep writing position and override the snap.
        _activeTween?.Kill();
        _activeTween = null;
        Position = localPosition;
    }

    /// <summary>
    /// Animates this piece to a target position. Duration defaults to HopDuration.
    /// The optional <paramref name="sfxPath"/> kicks an SFX the instant the tween
    /// starts (not when the signal fires) so the player's ear and the animation are
    /// in lockstep.
    /// </summary>
    public async Task MoveToAsync(
        Vector2 localTarget,
        float? duration = null,
        Tween.TransitionType trans = Tween.TransitionType.Sine,
        Tween.EaseType ease = Tween.EaseType.InOut,
        string sfxPath = null)
    {
        _activeTween?.Kill();
        if (!string.IsNullOrEmpty(sfxPath))
            AudioManager.Instance.PlaySfx(sfxPath);
        _activeTween = CreateTween();
        _activeTween.SetTrans(trans).SetEase(ease);
        _activeTween.TweenProperty(this, "position", localTarget, duration ?? HopDuration);
        // Godot does not emit Finished for a killed tween, so this await completes only if the
        // motion runs to the end, not when SnapTo or a newer move cuts it off.
        await ToSignal(_activeTween, Tween.SignalName.Finished);
    }

    /// <summary>
    /// Animates along a sequence of waypoints, hopping to each one in turn.
    /// Each hop lasts <paramref name="perHop"/>, defaulting to HopDuration.
    /// </summary>
    public async Task AnimateAlongAsync(
        Vector2[] waypoints,
        float? perHop = null,
        Tween.TransitionType trans = Tween.TransitionType.Sine,
        Tween.EaseType ease = Tween.EaseType.InOut,
        string sfxPath = null)
    {
        // An empty path returns at once, leaving any running tween going and playing no sound.
        if (waypoints == null || waypoints.Length == 0) return;
        _activeTween?.Kill();
        if (!string.IsNullOrEmpty(sfxPath))
            AudioManager.Instance.PlaySfx(sfxPath);
        _activeTween = CreateTween();
        _activeTween.SetTrans(trans).SetEase(ease);
        foreach (var wp in waypoints)
            _activeTween.TweenProperty(this, "position", wp, perHop ?? HopDuration);
        await ToSignal(_activeTween, Tween.SignalName.Finished);
    }
}
