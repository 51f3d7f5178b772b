/*
 * Shows one of two bead textures according to a stored piece color and animates the bead toward a
 * local position. The color may be set before the node is ready, because _Ready fetches both
 * textures and applies the stored color again.
 */
using Godot;
using SilverArc.Messages;

namespace Calbemex;

public partial class BackgammonBead : PieceBase
{
    private TextureRect _white = null!;
    private TextureRect _black = null!;
    private PieceColor _color;
    public PieceColor Color => _color;

    public override void _Ready()
    {
        _white = GetNode<TextureRect>("%WhiteBead");
        _black = GetNode<TextureRect>("%BlackBead");
        ApplyColor();
    }

    public void SetColor(PieceColor color)
    {
        _color = color;
        ApplyColor();
    }

    private void ApplyColor()
    {
        // Until _Ready has fetched the textures this returns early; any color other than Black
        // shows the white texture.
        if (_white == null || _black == null) return;
        bool isBlack = _color == PieceColor.Black;
        _white.Visible = !isBlack;
        _black.Visible = isBlack;
    }

    public void TweenTo(Vector2 localPosition, float duration = 0.25f)
    {
        _ = MoveToAsync(localPosition, duration, Tween.TransitionType.Cubic, Tween.EaseType.Out, null);
    }
}
