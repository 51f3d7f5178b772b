/*
 * Draws one numbered board cell. On _Ready it builds a Background panel that holds a CornerAccent
 * panel, which holds a NumberLabel. Refresh then lays these out from the control's current Size
 * and rebuilds fresh style objects from the exported properties and private overrides. Refresh
 * ends with ApplyEffects, which edits the background style it has just assigned to add shadow,
 * border and the occupied highlight, and sets the label font. Each setter stores its value and
 * calls Refresh, and Refresh does nothing until the children exist.
 */
using Godot;

namespace Calbemex;

public partial class SnlCell : Control
{
    /// <summary>
    /// Fallback font, used only when SnlFonts.Get returns null for the chosen Variant.
    /// </summary>
    private static readonly FontFile _font = GD.Load<FontFile>("res://assets/fonts/LilitaOne-Regular.ttf");

    private static readonly Texture2D PowerIconTexture =
        GD.Load<Texture2D>("res://assets/game/powers/power_question.png");

    [Export]
    public int CellNumber { get; set; } = 1;

    [Export]
    public Color CellColor { get; set; } = SnlBoardColors.Yellow;

    [Export]
    public Corner NumberCorner { get; set; } = Corner.BottomRight;

    [Export]
    public bool ShowAccent { get; set; } = true;

    [Export]
    public float ShadowSize { get; set; }

    [Export]
    public float BevelStrength { get; set; }

    [Export]
    public bool ShowFrame { get; set; } = false;

    [Export]
    public FontVariant Variant { get; set; } = FontVariant.Default;

    // Internal runtime state — not exported so it never shows in the Inspector
    private Panel _background;
    private Panel _accent;
    private Label _label;
    private TextureRect _powerIcon;
    private float _bgAlpha = 1.0f;
    private float _frameThickness = 3.0f;
    private float _frameAlpha = 1.0f;
    /// <summary>
    /// A null override means Refresh derives that colour from CellColor instead, usually through
    /// SnlBoardColors.Darken.
    /// </summary>
    private Color? _accentOverride;
    private Color? _numberOverride;
    private Color? _outlineOverride;
    /// <summary>
    /// When set, this takes precedence over ShowFrame and BevelStrength in ApplyEffects.
    /// </summary>
    private Color? _frameOverride;
    private bool _isOccupied;

    public enum Corner
    {
        BottomRight,
        TopLeft
    }

    public enum FontVariant
    {
        Default,
        Bold,
        Rounded,
        Serif
    }

    public override void _Ready()
    {
        // Every node the cell creates ignores the mouse, so pointer input passes through the whole
        // cell.
        MouseFilter = MouseFilterEnum.Ignore;
        BuildChildren();
        Refresh();
    }

    public void Refresh()
    {
        // Before _Ready the children are null, so values set earlier are only stored and take
        // effect when _Ready calls Refresh.
        if (_background == null)
        {
            return;
        }

        var cs = Size;
        const float gap = 1f;
        // For a 100x80 cell, radius is 80*0.18 = 14.4, which rounds to 14 for the background
        // corners.
        var radius = Mathf.Min(cs.X, cs.Y) * 0.18f;

        // Background panel: inset by gap on all sides
        _background.Position = new Vector2(gap, gap);
        _background.Size = new Vector2(cs.X - gap * 2, cs.Y - gap * 2);

        var bgColor = CellColor;
        bgColor.A = Mathf.Clamp(_bgAlpha, 0f, 1f);
        var bgStyle = new StyleBoxFlat { BgColor = bgColor };
        bgStyle.SetCornerRadiusAll(Mathf.RoundToInt(radius));
        _background.AddThemeStyleboxOverride("panel", bgStyle);

        // The accent is a square half the cell's shorter side. Its position is relative to its
        // parent, the background. For 100x80 the background is 98x78 and the accent is 40x40, so
        // the bottom-right placement is (58,38).
        var accentSize = Mathf.Min(cs.X, cs.Y) * 0.5f;
        _accent.Size = new Vector2(accentSize, accentSize);
        _accent.Position = NumberCorner == Corner.BottomRight
            ? new Vector2(_background.Size.X - accentSize, _background.Size.Y - accentSize)
            : Vector2.Zero;

        var accentStyle = new StyleBoxFlat { BgColor = _accentOverride ?? SnlBoardColors.Darken(CellColor) };
        var outerR = Mathf.RoundToInt(radius * 0.9f);
        var innerR = Mathf.RoundToInt(radius);
        // The corner that meets the background's rounded corner gets innerR, matching the
        // background's radius. The opposite corner, facing into the cell, gets the slightly
        // smaller outerR.
        if (NumberCorner == Corner.BottomRight)
        {
            accentStyle.CornerRadiusTopLeft = outerR;
            accentStyle.CornerRadiusBottomRight = innerR;
        }
        else
        {
            accentStyle.CornerRadiusBottomRight = outerR;
            accentStyle.CornerRadiusTopLeft = innerR;
        }

        _accent.AddThemeStyleboxOverride("panel", accentStyle);

        _label.Text = CellNumber.ToString();
        var digits = CellNumber.ToString().Length;
        // Font size scales with 1/sqrt(digit count). With accentSize 40 and cell 100, that is
        // 40/1.732 ≈ 23.1, giving size 23 and outline 4. Sizes never go below 10.
        var fontSize = accentSize * (1f / Mathf.Sqrt(digits));
        fontSize = Mathf.Max(10f, fontSize);
        var labelSettings = new LabelSettings
        {
            FontSize = Mathf.RoundToInt(fontSize),
            FontColor = _numberOverride ?? Colors.White,
            OutlineColor = _outlineOverride ?? SnlBoardColors.Darken(CellColor),
            OutlineSize = Mathf.RoundToInt(fontSize * 0.18f)
        };
        // A new LabelSettings is made on every refresh, and ApplyEffects sets its Font afterwards.
        _label.LabelSettings = labelSettings;
        _label.Position = Vector2.Zero;
        _label.Size = _accent.Size;

        _accent.Visible = ShowAccent;
        _label.Visible = ShowAccent;

        ApplyEffects();
    }

    private void ApplyEffects()
    {
        // This reads back the StyleBoxFlat Refresh just assigned. Changes made to it here show
        // without a second override call.
        if (_background.GetThemeStylebox("panel") is not StyleBoxFlat bgStyle)
        {
            return;
        }

        if (ShadowSize > 0)
        {
            bgStyle.ShadowSize = Mathf.RoundToInt(ShadowSize);
            bgStyle.ShadowOffset = new Vector2(2, 3);
            var sc = CellColor.Darkened(0.6f);
            bgStyle.ShadowColor = new Color(sc.R, sc.G, sc.B, 0.5f);
        }
        else
        {
            bgStyle.ShadowSize = 0;
        }

        // Only one border source applies, in this order: palette frame, ShowFrame, then bevel,
        // else none. A BevelStrength of 0.8 gives 3.2, which rounds to a 3px border.
        if (_frameOverride is { } fc)
        {
            var fw = Mathf.Max(0, Mathf.RoundToInt(_frameThickness));
            bgStyle.BorderWidthTop = fw;
            bgStyle.BorderWidthLeft = fw;
            bgStyle.BorderWidthBottom = fw;
            bgStyle.BorderWidthRight = fw;
            var cf = fc;
            cf.A = Mathf.Clamp(_frameAlpha, 0f, 1f);
            bgStyle.BorderColor = cf;
        }
        else if (ShowFrame)
        {
            bgStyle.BorderWidthTop = 3;
            bgStyle.BorderWidthLeft = 3;
            bgStyle.BorderWidthBottom = 3;
            bgStyle.BorderWidthRight = 3;
            bgStyle.BorderColor = new Color(1, 1, 1, 0.6f);
        }
        else if (BevelStrength > 0)
        {
            var bw = Mathf.RoundToInt(BevelStrength * 4);
            bgStyle.BorderWidthTop = bw;
            bgStyle.BorderWidthLeft = bw;
            bgStyle.BorderWidthBottom = bw;
            bgStyle.BorderWidthRight = bw;
            bgStyle.BorderColor = new Color(1, 1, 1, 0.25f);
        }
        else
        {
            bgStyle.BorderWidthTop = 0;
            bgStyle.BorderWidthLeft = 0;
            bgStyle.BorderWidthBottom = 0;
            bgStyle.BorderWidthRight = 0;
        }

        // This runs last, so an occupied cell replaces both the background colour and any border
        // chosen above. A colour with saturation 0.5 and value 0.8 becomes 0.625 and 0.84.
        if (_isOccupied)
        {
            var c = CellColor;
            var occupiedBg = Color.FromHsv(
                c.H,
                Mathf.Clamp(c.S * 1.15f + 0.05f, 0f, 1f),
                Mathf.Clamp(c.V * 1.05f, 0f, 1f),
                Mathf.Clamp(_bgAlpha, 0f, 1f));
            bgStyle.BgColor = occupiedBg;
            bgStyle.BorderWidthTop = 2;
            bgStyle.BorderWidthLeft = 2;
            bgStyle.BorderWidthBottom = 2;
            bgStyle.BorderWidthRight = 2;
            bgStyle.BorderColor = new Color(1, 1, 1, 0.75f);
        }

        var fontFile = SnlFonts.Get(Variant);
        var ls = _label.LabelSettings;
        if (ls != null)
        {
            ls.Font = fontFile ?? _font;
        }
    }

    public void SetBgAlpha(float alpha)
    {
        _bgAlpha = alpha;
        Refresh();
    }

    public void SetFrameThickness(float width)
    {
        _frameThickness = width;
        Refresh();
    }

    public void SetFrameAlpha(float alpha)
    {
        _frameAlpha = alpha;
        Refresh();
    }

    public void SetOccupied(bool occupied)
    {
        // Skips the rebuild when the state is unchanged.
        if (_isOccupied == occupied)
        {
            return;
        }

        _isOccupied = occupied;
        Refresh();
    }

    /// <summary>
    /// Background replaces CellColor, and the other four entries fill the overrides that Refresh
    /// and ApplyEffects read.
    /// </summary>
    public void SetPalette(CellColors c)
    {
        CellColor = c.Background;
        _accentOverride = c.Accent;
        _numberOverride = c.Number;
        _outlineOverride = c.Outline;
        _frameOverride = c.Frame;
        Refresh();
    }

    public void SetPowerCell(bool on)
    {
        if (on)
        {
            // The icon is created once and reused, so later calls only reposition and show it.
            if (_powerIcon == null)
            {
                _powerIcon = new TextureRect
                {
                    Name = "PowerIcon",
                    MouseFilter = MouseFilterEnum.Ignore,
                    Texture = PowerIconTexture,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered
                };
                AddChild(_powerIcon);
            }

            // Geometry is taken from Size at the time of this call, and Refresh does not update
            // it. A 100x80 cell gives position (20,16) and size 60x48.
            _powerIcon.Position = Size * 0.2f;
            _powerIcon.Size = Size * 0.6f;
            _powerIcon.Visible = true;
        }
        else if (_powerIcon != null)
        {
            _powerIcon.Visible = false;
        }
    }

    /// <summary>
    /// Nesting matters: the label's zero position is relative to the accent, and the accent's is
    /// relative to the background.
    /// </summary>
    private void BuildChildren()
    {
        _background = new Panel
        {
            Name = "Background",
            MouseFilter = MouseFilterEnum.Ignore
        };
        AddChild(_background);

        _accent = new Panel
        {
            Name = "CornerAccent",
            MouseFilter = MouseFilterEnum.Ignore
        };
        _background.AddChild(_accent);

        _label = new Label
        {
            Name = "NumberLabel",
            MouseFilter = MouseFilterEnum.Ignore,
            AutowrapMode = TextServer.AutowrapMode.Off,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _accent.AddChild(_label);
    }
}
