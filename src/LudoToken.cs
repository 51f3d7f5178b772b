/*
 * A clickable Ludo piece that takes its artwork from its color, shows a selection ring on demand
 * and animates moves and captures. Board moves go through the base piece's tweening with a sine
 * ease and a move sound. A capture spins, shrinks and fades the token, and ResetVisuals must be
 * called before the same token is shown again. Clicks are re-emitted as a Clicked signal carrying
 * the token.
 */
using Godot;
using System.Threading.Tasks;
using System.Collections.Generic;
using SilverArc.Messages.Ludo;

namespace Calbemex;

public partial class LudoToken : PieceBase
{
    [Export] public PlayerColor TokenColor { get; set; }
    [Export] public int TokenIndex { get; set; }

    [Signal] public delegate void ClickedEventHandler(LudoToken token);

    /// <summary>
    /// Loaded once for all tokens; a missing file yields null, so that color keeps whatever texture
    /// the scene gave its sprite.
    /// </summary>
    private static readonly Dictionary<PlayerColor, Texture2D> TokenSprites = new()
    {
        [PlayerColor.Yellow] = LoadIfExists("res://assets/game/ludo/token_yellow_circle.png"),
        [PlayerColor.Blue]   = LoadIfExists("res://assets/game/ludo/token_blue_circle.png"),
        [PlayerColor.Red]    = LoadIfExists("res://assets/game/ludo/token_red_circle.png"),
        [PlayerColor.Green]  = LoadIfExists("res://assets/game/ludo/token_green_circle.png"),
    };

    [Export] public float CaptureDuration { get; set; } = 0.5f;
    private TextureRect _sprite;
    private Control _selectionRing;

    private const string MoveSfx = "res://assets/audio/sfx/piece_move.ogg";
    private const string ImpactSfx = "res://assets/audio/sfx/piece_impact.ogg";

    private static Texture2D LoadIfExists(string path) =>
        ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;

    public LudoToken()
    {
        HopDuration = 0.18f;
    }

    public override void _Ready()
    {
        _sprite = GetNodeOrNull<TextureRect>("Sprite");
        // Both children are optional; every later use checks for null.
        _selectionRing = GetNodeOrNull<Panel>("SelectionRing");

        if (_sprite != null && TokenSprites.TryGetValue(TokenColor, out var tex) && tex != null)
            _sprite.Texture = tex;

        if (_selectionRing is Panel pr)
        {
            // Transparent fill with a 3-pixel gold border and 32-pixel corner radii, drawn as a
            // ring around the token.
            var style = new StyleBoxFlat
            {
                BgColor = new Color(0, 0, 0, 0),
                BorderColor = new Color(1, 0.84f, 0.2f, 1),
                BorderWidthLeft = 3, BorderWidthRight = 3,
                BorderWidthTop = 3, BorderWidthBottom = 3,
                CornerRadiusTopLeft = 32, CornerRadiusTopRight = 32,
                CornerRadiusBottomLeft = 32, CornerRadiusBottomRight = 32,
            };
            pr.AddThemeStyleboxOverride("panel", style);
            // Hidden until SetHighlighted(true).
            pr.Visible = false;
        }
    }

    public void SetHighlighted(bool highlighted)
    {
        if (_selectionRing != null) _selectionRing.Visible = highlighted;
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Only a left-button press counts; releases and other buttons pass through.
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            EmitSignal(SignalName.Clicked, this);
            // Marks the event handled so controls underneath do not also react to the click.
            AcceptEvent();
        }
    }

    public Task MoveToAsync(Vector2 localTarget, float? duration = null)
        => MoveToAsync(localTarget, duration, Tween.TransitionType.Sine, Tween.EaseType.InOut, MoveSfx);

    public Task AnimateAlongAsync(Vector2[] waypoints, float? perHop = null)
        => AnimateAlongAsync(waypoints, perHop, Tween.TransitionType.Sine, Tween.EaseType.InOut, MoveSfx);

    public async Task PlayCaptureSpinFadeAsync()
    {
        AudioManager.Instance.PlaySfx(ImpactSfx);

        var tween = CreateTween();
        tween.SetParallel(true);
        // The three tweens run in parallel over CaptureDuration: one full turn, scale down to zero
        // and alpha to zero.
        tween.TweenProperty(this, "rotation", Mathf.Pi * 2f, CaptureDuration);
        tween.TweenProperty(this, "scale", Vector2.Zero, CaptureDuration);
        tween.TweenProperty(this, "modulate:a", 0f, CaptureDuration);
        // Completes only when every parallel track has finished.
        await ToSignal(tween, Tween.SignalName.Finished);
    }

    /// <summary>
    /// Undoes the capture animation: rotation, scale and alpha return to their defaults while the
    /// RGB tint is kept.
    /// </summary>
    public void ResetVisuals()
    {
        Rotation = 0f;
        Scale = Vector2.One;
        Modulate = new Color(Modulate, 1f);
    }
}
