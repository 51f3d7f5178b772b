/*
 * A board token control that shows one of four coloured sprites chosen by player index, can
 * enlarge that sprite around its centre, and passes movement to the base tween helpers with cubic
 * in-out easing. The sprite child exists only after _Ready, so setting PlayerIndex earlier just
 * stores the value and _Ready applies it.
 */
using System.Threading.Tasks;
using Godot;

namespace Calbemex;

/// <summary>Board token with one of four coloured sprites; solo mode scales it up.</summary>
public partial class SnlToken : PieceBase
{
    /// <summary>
    /// PlayerIndex picks an entry after clamping, so -1 shows the first sprite and 7 the last.
    /// </summary>
    private static readonly string[] _spritePaths =
    {
        "res://assets/game/ludo/token_blue_circle.png",
        "res://assets/game/ludo/token_yellow_circle.png",
        "res://assets/game/ludo/token_red_circle.png",
        "res://assets/game/ludo/token_green_circle.png",
    };

    private TextureRect? _sprite;
    private int _playerIndex;

    private const float SoloScale = 1.4f;

    [Export]
    public int PlayerIndex
    {
        get => _playerIndex;
        set
        {
            _playerIndex = value;
            ApplySprite();
        }
    }

    /// <summary>
    /// Sets the per-hop tween length to 0.22 seconds, which the move helpers use when no duration
    /// is passed.
    /// </summary>
    public SnlToken() { HopDuration = 0.22f; }

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(42, 42);
        Size = new Vector2(42, 42);
        MouseFilter = MouseFilterEnum.Ignore;

        _sprite = new TextureRect
        {
            Name       = "Sprite",
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        _sprite.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_sprite);
        ApplySprite();
    }

    private void ApplySprite()
    {
        if (_sprite is null) return;
        int idx = Mathf.Clamp(_playerIndex, 0, _spritePaths.Length - 1);
        string path = _spritePaths[idx];
        // If the path is missing, the sprite keeps its previous texture, or none.
        if (ResourceLoader.Exists(path))
        {
            _sprite.Texture = GD.Load<Texture2D>(path);
        }
    }

    /// <summary>Solo mode: scale the sprite up by 1.4×.</summary>
    public void SetSolo(bool solo)
    {
        // Calls made before _Ready are dropped and are not replayed later.
        if (_sprite is null) return;
        float scale = solo ? SoloScale : 1f;
        _sprite.Scale = new Vector2(scale, scale);
        // Scale around token centre rather than the corner.
        Vector2 offset = (Size * (scale - 1f)) * 0.5f;
        _sprite.Position = -offset;
    }

    /// <summary>Smooth tween from current position to target (driven by
    /// <see cref="PieceBase.HopDuration"/>).</summary>
    public Task MoveToAsync(Vector2 localTarget, float? duration = null)
        => MoveToAsync(localTarget, duration, Tween.TransitionType.Cubic, Tween.EaseType.InOut);

    /// <summary>Multi-waypoint animation (driven by <see cref="PieceBase.HopDuration"/>).</summary>
    public Task AnimateAlongAsync(Vector2[] waypoints, float? perHop = null)
        => AnimateAlongAsync(waypoints, perHop, Tween.TransitionType.Cubic, Tween.EaseType.InOut);
}
