/*
 * Shows a short-lived message pill whose background, border, icon and icon tint are picked from
 * its ToastType. Configure can come before or after the node enters the tree: values wait in the
 * pending fields, and ApplyConfig applies them once _Ready has resolved the nodes, or at once if
 * the node is already ready. Its whole life is a fade-in, a hold and a fade-out, 3.1 seconds in
 * total, and it then frees itself.
 */
using Godot;

namespace Calbemex;

/// <summary>
/// Toast pill: fades in, holds for 2.5s, then fades out and removes itself.
/// Configure() stores the message/type and ApplyConfig() runs once _Ready
/// has resolved the label and icon nodes.
/// </summary>
public partial class ToastController : PanelContainer, IToast
{
    private Label _label;
    private TextureRect _icon;
    private string _pendingMessage = "";
    private ToastType _pendingType = ToastType.Info;
    /// <summary>
    /// Stays false until _Ready has looked up _label and _icon, so ApplyConfig never runs against
    /// null nodes.
    /// </summary>
    private bool _ready;

    public void Configure(string message, ToastType type)
    {
        _pendingMessage = message;
        _pendingType = type;
        if (_ready)
        {
            ApplyConfig();
        }
    }

    public override void _Ready()
    {
        _label = GetNode<Label>("%ToastLabel");
        _icon = GetNode<TextureRect>("%ToastIcon");
        _ready = true;
        ApplyConfig();
        // Start fully transparent so AnimateIn can fade it in.
        Modulate = new Color(Modulate, 0f);
        AnimateIn();
    }

    private void ApplyConfig()
    {
        _label.Text = _pendingMessage;
        // A new StyleBoxFlat is built on every call, so calling Configure again after _Ready
        // replaces the panel style.
        AddThemeStyleboxOverride("panel", BuildStyleBox(_pendingType));
        _icon.Texture = GD.Load<Texture2D>(IconPathFor(_pendingType));
        _icon.Modulate = IconTintFor(_pendingType);
    }

    private static StyleBoxFlat BuildStyleBox(ToastType type)
    {
        // Info, and any value not listed, falls back to the default blue pair.
        var (bg, border) = type switch
        {
            ToastType.Success => (new Color("1f7a3a"), new Color("3fbf66")),
            ToastType.Warning => (new Color("a8650d"), new Color("f0a030")),
            ToastType.Error => (new Color("8c1e2c"), new Color("e03e4e")),
            _ => (new Color("2b3a67"), new Color("4a6aa8")),
        };
        // The four equal 24 px corner radii give the pill shape, and the border is 2 px on every
        // side.
        var sb = new StyleBoxFlat
        {
            BgColor = bg,
            BorderColor = border,
            CornerRadiusTopLeft = 24,
            CornerRadiusTopRight = 24,
            CornerRadiusBottomLeft = 24,
            CornerRadiusBottomRight = 24,
            BorderWidthLeft = 2,
            BorderWidthTop = 2,
            BorderWidthRight = 2,
            BorderWidthBottom = 2,
            ShadowColor = new Color(0f, 0f, 0f, 0.45f),
            ShadowSize = 8,
            ShadowOffset = new Vector2(0, 4)
        };
        sb.ContentMarginLeft = 28;
        sb.ContentMarginRight = 28;
        sb.ContentMarginTop = 16;
        sb.ContentMarginBottom = 16;
        return sb;
    }

    /// <summary>
    /// Warning has no icon of its own and uses the info icon; IconTintFor gives it a colour.
    /// </summary>
    private static string IconPathFor(ToastType type) => type switch
    {
        ToastType.Success => "res://assets/ui/icons/Toggle01_Check_Green.png",
        ToastType.Error => "res://assets/ui/icons/Icon_ImageIcon_NetworkError.png",
        _ => "res://assets/ui/icons/Icon_ImageIcon_Info.png"
    };

    private static Color IconTintFor(ToastType type) => type switch
    {
        ToastType.Warning => new Color("ffd27a"),
        _ => Colors.White
    };

    /// <summary>
    /// Full lifetime is 0.3 + 2.5 + 0.3 = 3.1 seconds.
    /// </summary>
    private const double DisplayDuration = 2.5;
    private const double FadeDuration = 0.3;

    /// <summary>
    /// Fades the toast in, holds it for DisplayDuration, then fades it out
    /// and removes itself, all within a single tween.
    /// </summary>
    private void AnimateIn()
    {
        var tween = CreateTween();
        // Only the alpha channel is tweened, so whatever RGB Modulate holds is kept. The tween
        // steps run one after another, in the order they are added.
        tween.TweenProperty(this, "modulate:a", 1f, FadeDuration);
        tween.TweenInterval(DisplayDuration);
        tween.TweenProperty(this, "modulate:a", 0f, FadeDuration);
        // The last step frees the node, so it leaves the tree right after the fade-out ends.
        tween.TweenCallback(Callable.From(QueueFree));
    }
}
