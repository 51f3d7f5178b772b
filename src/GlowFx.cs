using Godot;

namespace Calbemex;

/// <summary>
/// هاله‌ی درخشان دور آیتم. پس‌زمینه‌اش باید یک TextureRect با glow_circle باشه؛
/// این اسکریپت اون رو پالس می‌ده (شفافیت + بزرگی) و رنگ Variant رو می‌گیره.
/// </summary>
public partial class GlowFx : TextureRect
{
    public enum GlowVariant
    {
        Gold,
        Purple,
        Blue,
        Green,
    }

    [Export] public GlowVariant Variant = GlowVariant.Gold;
    [Export] public float PulseSpeed = 2.2f;
    [Export] public float MinAlpha = 0.3f;
    [Export] public float MaxAlpha = 0.7f;
    [Export] public float MinScale = 0.9f;
    [Export] public float MaxScale = 1.1f;

    private Color _tint = default!;
    private float _time = 0f;

    public override void _Ready()
    {
        // This overwrites any tint set before the node entered the tree, so SetTint must come
        // after _Ready for its colour to stick.
        _tint = Variant switch
        {
            GlowVariant.Purple => new Color(0.85f, 0.45f, 1f, 1f),
            GlowVariant.Blue => new Color(0.5f, 0.8f, 1f, 1f),
            GlowVariant.Green => new Color(0.5f, 1f, 0.6f, 1f),
            _ => new Color(1f, 0.9f, 0.4f, 1f),
        };

        // Glow پشت آیتم است — کلیک‌ها رد می‌شن.
        MouseFilter = MouseFilterEnum.Ignore;

        // برای اینکه scale از دور مرکز باشه، pivot وسط رو نشونه می‌کنیم.
        Resized += UpdatePivot;
        UpdatePivot();
    }

    /// <summary>
    /// پس از Instantiate می‌شه رنگ و بازه‌ی شفافیت رو set کرد.
    /// </summary>
    public void SetTint(Color tint, float minA = 0.3f, float maxA = 0.7f)
    {
        _tint = tint;
        MinAlpha = minA;
        MaxAlpha = maxA;
    }

    private void UpdatePivot()
    {
        PivotOffset = Size / 2;
    }

    public override void _Process(double delta)
    {
        // PulseSpeed is in radians per second: at 2.2 one pulse lasts about 2.9 s.
        _time += (float)delta * PulseSpeed;

        // t در بازه‌ی [0,1] و بین min..max لرز.
        float t = 0.5f + 0.5f * Mathf.Sin(_time);
        // With the defaults, t = 0.5 gives scale 1.0 and alpha 0.5.
        float scale = Mathf.Lerp(MinScale, MaxScale, t);
        Scale = new Vector2(scale, scale);

        float alpha = Mathf.Lerp(MinAlpha, MaxAlpha, t);
        // The tint's own alpha is discarded, and only the MinAlpha..MaxAlpha range sets
        // transparency.
        Modulate = new Color(_tint.R, _tint.G, _tint.B, alpha);
    }
}
