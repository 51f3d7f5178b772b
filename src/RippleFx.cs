using Godot;

namespace Calbemex;

/// <summary>
/// One-shot ripple burst: starts invisible at the start scale and expands
/// while its alpha falls at the same time.
/// </summary>
public partial class RippleFx : TextureRect
{
    public enum RippleVariant { Blue, White, Gold, Red }

    [Export] public RippleVariant Variant = RippleVariant.Blue;
    [Export] public float Duration = 0.35f;
    [Export] public Vector2 StartScale = new(0.3f, 0.3f);
    [Export] public Vector2 EndScale = new(1.5f, 1.5f);
    [Export] public float StartAlpha = 0.9f;

    private Color _tint;

    public override void _Ready()
    {
        // The tint is set only here, so changing Variant after _Ready has no effect.
        _tint = Variant switch
        {
            RippleVariant.White => new Color(1f, 1f, 1f, 1f),
            RippleVariant.Gold  => new Color(1f, 0.85f, 0.35f, 1f),
            RippleVariant.Red   => new Color(1f, 0.4f, 0.4f, 1f),
            _                   => new Color(0.4f, 0.75f, 1f, 1f),
        };
        // Ignore lets clicks pass through to the controls underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        // Fully transparent until Play, so nothing shows before the first burst.
        Modulate = new Color(_tint.R, _tint.G, _tint.B, 0f);
        Scale = StartScale;
        // A centered pivot makes it grow from the middle; Resized keeps it centered when the size
        // changes.
        Resized += UpdatePivot;
        UpdatePivot();
    }

    private void UpdatePivot() => PivotOffset = Size / 2;

    /// <summary>Plays one burst: the scale grows and the alpha falls to 0.</summary>
    public void Play()
    {
        // Reset both so each replay starts from the initial state.
        Modulate = new Color(_tint.R, _tint.G, _tint.B, StartAlpha);
        Scale = StartScale;

        var tween = CreateTween();
        tween.SetParallel(true);
        tween.TweenProperty(this, "scale", EndScale, Duration)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        // Tweening only alpha keeps the tint's RGB unchanged.
        tween.TweenProperty(this, "modulate:a", 0f, Duration)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }
}
