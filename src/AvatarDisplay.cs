using Godot;

namespace Calbemex;

/// <summary>
/// Renders a player's avatar composite, rebuilt from the configuration string.
/// Can show the whole figure or zoom into the head, and can be masked to a
/// rectangle or circle.
///
/// This Control holds a card panel (<c>%MaskShape</c>) whose corners are rounded
/// to the chosen shape, and a <see cref="TextureRect"/> (<c>%Composite</c>) that
/// shows the selected region of the composite.
///
/// Choose <see cref="AvatarShape.Rectangle"/> for a plain square card.
/// </summary>
public partial class AvatarDisplay : Control
{
    /// <summary>Avatar configuration string. Drives the displayed avatar.</summary>
    [Export] public string Config { get => _config; set { _config = value ?? ""; if (_ready) Refresh(); } }

    /// <summary>Full body, or crop to the head (face at the centre of the card).</summary>
    [Export] public AvatarRegion Region { get => _region; set { _region = value; if (_ready) Refresh(); } }

    /// <summary>Masks the card's backing to the chosen outline.</summary>
    [Export] public AvatarShape Shape { get => _shape; set { _shape = value; if (_ready) ApplyShape(); } }

    /// <summary>Divides the visible canvas area (>1 zooms in).</summary>
    [Export(PropertyHint.Range, "0.2,3.0,0.01")]
    public float Zoom { get => _zoom; set { _zoom = Mathf.Max(0.01f, value); if (_ready) Refresh(); } }

    /// <summary>Horizontal shift of the view centre, in canvas pixels.</summary>
    [Export] public float OffsetX { get => _offsetX; set { _offsetX = value; if (_ready) Refresh(); } }

    /// <summary>Vertical shift of the view centre, in canvas pixels.</summary>
    [Export] public float OffsetY { get => _offsetY; set { _offsetY = value; if (_ready) Refresh(); } }

    private string _config = "";
    private AvatarRegion _region = AvatarRegion.FullBody;
    private AvatarShape _shape;
    private float _zoom = 1f;
    private float _offsetX;
    private float _offsetY;

    // MaskShape draws the card (circle/rect); Composite carries the avatar.
    private Panel _maskShape;
    private TextureRect _composite;
    private StyleBoxFlat _maskStyle;
    private bool _ready;

    public override void _Ready()
    {
        _maskShape = GetNode<Panel>("%MaskShape");
        _composite = GetNode<TextureRect>("%Composite");

        // Give the inner panel its own StyleBoxFlat instance. Left shared, a circle
        // and a rectangle AvatarDisplay drawn from one resource would fight over its
        // corner radius — only the last ApplyShape() would win.
        if (_maskShape.GetThemeStylebox("panel") is StyleBoxFlat theme)
            _maskStyle = (StyleBoxFlat)theme.Duplicate();
        else
        {
            _maskStyle = new StyleBoxFlat();
            _maskStyle.BgColor = Colors.White;
        }
        // The override uses the private copy so that corner edits stay on this instance.
        _maskShape.AddThemeStyleboxOverride("panel", _maskStyle);

        // This must be set before Refresh, which returns early until then.
        _ready = true;
        Refresh();
    }

    public override void _Notification(int what)
    {
        // A resize changes both the corner radius and the composite resolution PickSize chooses,
        // so both are redone.
        if (what == NotificationResized && _ready) { ApplyShape(); Refresh(); }
    }

    /// <summary>Set a new configuration string and repaint.</summary>
    public void SetConfig(string configString)
    {
        _config = configString ?? "";
        if (_ready) Refresh();
    }

    /// <summary>Rebuild the displayed avatar. Call after changing Config/Region/Zoom/Offset.</summary>
    public void Refresh()
    {
        // Calls made before _Ready do nothing. _Ready later performs the first build.
        if (!_ready || _composite == null) return;

        var cfg = AvatarConfiguration.FromConfigString(_config);
        // An unparsable or invalid configuration shows the default avatar instead of failing.
        if (!cfg.IsValid(AvatarCatalog.Faces, AvatarCatalog.Clothes))
            cfg = new AvatarConfiguration();

        // Composite size chosen for the largest dimension we will display.
        int size = AvatarAssetPath.PickSize(LongestEdge());
        string path = AvatarAssetPath.FullBody(cfg, size);
        var atlas = GD.Load<Texture2D>(path);
        // When the composite is missing, the picture is cleared and the shape is not reapplied.
        if (atlas == null)
        {
            GD.PushWarning($"AvatarDisplay: missing composite '{path}'");
            _composite.Texture = null;
            return;
        }

        var rect = BuildRegion(atlas.GetWidth(), atlas.GetHeight());
        _composite.Texture = new AtlasTexture
        {
            Atlas = atlas,
            Region = new Rect2(rect.Position, rect.Size),
        };
        // Head crops fill the card and may trim its edges. The full body is fitted whole and
        // centred.
        _composite.StretchMode = _region == AvatarRegion.Head
            ? TextureRect.StretchModeEnum.KeepAspectCovered
            : TextureRect.StretchModeEnum.KeepAspectCentered;
        // This stops the texture's pixel size from setting the control's minimum size.
        _composite.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        ApplyShape();
    }

    /// <summary>Set the configuration and show the full body or just the head.</summary>
    public void SetAvatar(string configString, bool showFullBody = true)
    {
        // The field is written directly so that SetConfig triggers a single Refresh.
        _region = showFullBody ? AvatarRegion.FullBody : AvatarRegion.Head;
        SetConfig(configString);
    }

    /// <summary>Replace the displayed avatar configuration.</summary>
    public void Configure(AvatarConfiguration config)
        => SetConfig(config?.ToConfigString() ?? "");

    /// <summary>
    /// The pixel window into the composite: the face crop (Head) or the whole canvas
    /// (FullBody). Zoom scales it about a point offset from its centre.
    /// </summary>
    private Rect2I BuildRegion(int bmpW, int bmpH)
    {
        // The floor of 1 keeps the canvas-to-bitmap divisions below from dividing by zero.
        int canvasW = Mathf.Max(1, AvatarCatalog.CanvasWidth);
        int canvasH = Mathf.Max(1, AvatarCatalog.CanvasHeight);

        Rect2I baseRect;
        if (_region == AvatarRegion.Head)
        {
            // Square, face-centred crop.
            var f = AvatarCatalog.FaceRect;
            int side = Mathf.Max(f.Size.X, f.Size.Y);
            int fcx = f.Position.X + f.Size.X / 2, fcy = f.Position.Y + f.Size.Y / 2;
            // Integer halving keeps the crop square around the face centre. A 40×60 face at
            // (10,20) gives side 60 and centre (30,50), so the base is (0,20,60,60).
            baseRect = new Rect2I(fcx - side / 2, fcy - side / 2, side, side);
        }
        else baseRect = new Rect2I(0, 0, canvasW, canvasH);

        // An empty FaceRect falls back to the whole canvas rather than producing a zero-size
        // window.
        if (baseRect.Size.X <= 0 || baseRect.Size.Y <= 0) baseRect = new Rect2I(0, 0, canvasW, canvasH);

        // zoom < 1 widens the region; zoom > 1 narrows it. Offsets shift the centre.
        float z = Mathf.Max(0.01f, _zoom);
        // regionW and regionH are the region's width and height in canvas pixels. A 100×100
        // base at zoom 2 gives 50×50, and at zoom 0.5 gives 200×200. Each is kept at least 1.
        int regionW = Mathf.Max(1, Mathf.RoundToInt(baseRect.Size.X / z));
        int regionH = Mathf.Max(1, Mathf.RoundToInt(baseRect.Size.Y / z));
        // The offsets move the window centre, so positive values pan the view right and down.
        int cx = baseRect.Position.X + baseRect.Size.X / 2 + Mathf.RoundToInt(_offsetX);
        int cy = baseRect.Position.Y + baseRect.Size.Y / 2 + Mathf.RoundToInt(_offsetY);
        int left = cx - regionW / 2;
        int top  = cy - regionH / 2;

        // Scale canvas pixels to bitmap pixels (bitmap is at the resolution AvatarAssetPath.PickSize chose).
        float sx = bmpW / (float)canvasW, sy = bmpH / (float)canvasH;
        // This converts canvas pixels to bitmap pixels. With a 512-wide canvas and a 1024-wide
        // bitmap, sx is 2, so left 10 becomes x 20 and width 50 becomes 100. The result is not
        // clamped to the bitmap.
        int rx = Mathf.RoundToInt(left * sx), ry = Mathf.RoundToInt(top * sy);
        int rw = Mathf.Max(1, Mathf.RoundToInt(regionW * sx)), rh = Mathf.Max(1, Mathf.RoundToInt(regionH * sy));
        return new Rect2I(rx, ry, rw, rh);
    }

    /// <summary>Apply the masking shape (a square-cornered rectangle, or a circle) to the inner panel.</summary>
    private void ApplyShape()
    {
        if (_maskStyle == null || _maskShape == null) return;
        if (_shape == AvatarShape.Circle)
        {
            // A radius of half the shorter side turns the card into a circle or stadium. It is
            // never below 1, even for a zero-size panel.
            int r = Mathf.Max(1, (int)(Mathf.Min(_maskShape.Size.X, _maskShape.Size.Y) / 2));
            _maskStyle.CornerRadiusTopLeft = _maskStyle.CornerRadiusTopRight = r;
            _maskStyle.CornerRadiusBottomLeft = _maskStyle.CornerRadiusBottomRight = r;
        }
        else
        {
            _maskStyle.CornerRadiusTopLeft = _maskStyle.CornerRadiusTopRight = 0;
            _maskStyle.CornerRadiusBottomLeft = _maskStyle.CornerRadiusBottomRight = 0;
        }
    }

    private int LongestEdge()
    {
        var s = Size;
        int edge = (int)Mathf.Max(s.X, s.Y);
        // Before layout the size can be zero, so 256 is used to pick a composite size.
        return edge > 0 ? edge : 256;
    }
}
