/*
 * Builds a small Godot control panel entirely in code for adjusting a board renderer's look while
 * the game runs. _Ready creates a style-cycling button, three labelled sliders and a print button,
 * then places the panel in the top-right corner. Slider and button handlers call the renderer
 * through null-conditional calls, so they change nothing until Bind supplies one. Bind then pushes
 * the panel's current values so the renderer matches the controls.
 */
using Godot;

namespace Calbemex;

/// <summary>
/// Tiny floating panel that lets us swap board-look styles and tweak
/// cell opacity / frame thickness live.
/// </summary>
public partial class SnlDebugPanel : PanelContainer
{
    private SnlBoardRenderer _renderer;

    private Button _styleButton;
    private HSlider _bgAlphaSlider;
    private HSlider _frameWidthSlider;
    private HSlider _frameAlphaSlider;

    /// <summary>
    /// Styles and StyleLabels are parallel arrays indexed by _styleIndex, so they must keep the
    /// same length and order.
    /// </summary>
    private static readonly SnlBoardStyle[] Styles =
    {
        SnlBoardStyle.Colorful,
        SnlBoardStyle.Monochrome,
        SnlBoardStyle.WhiteFrame
    };

    private static readonly string[] StyleLabels = { "Style: Colorful", "Style: Monochrome", "Style: White + Frame" };

    private int _styleIndex;

    public override void _Ready()
    {
        Build();

        // A z index of 10 draws the panel above sibling canvas items that have lower z indices.
        ZIndex = 10;
        // Defer so the root Viewport has been sized before we read it.
        Callable.From(AlignTopRight).CallDeferred();
    }

    private void AlignTopRight()
    {
        var screenSize = GetViewport().GetVisibleRect().Size;
        var size = GetCombinedMinimumSize();
        // Uses the combined minimum size, not the final size, with a 10 px margin; for example, a
        // 1280-wide viewport and a 300-wide panel give X = 1280 - 300 - 10 = 970.
        Position = new Vector2(screenSize.X - size.X - 10f, 10f);
    }

    public void Bind(SnlBoardRenderer renderer)
    {
        _renderer = renderer;
        // If Bind runs before _Ready, the sliders are still null, so only the renderer reference
        // is stored and nothing is pushed to it here.
        if (_bgAlphaSlider == null) return;

        _renderer.SetStyle(Styles[_styleIndex]);
        _renderer.SetCellBgAlpha((float)_bgAlphaSlider.Value);
        _renderer.SetCellFrameThickness((float)_frameWidthSlider.Value);
        _renderer.SetCellFrameAlpha((float)_frameAlphaSlider.Value);
    }

    private void Build()
    {
        var panelStyle = new StyleBoxFlat
        {
            BgColor = new Color(0f, 0f, 0f, 0.82f),
            BorderColor = new Color(0.3f, 0.5f, 0.8f),
            BorderWidthBottom = 2, BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2,
            CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
            ContentMarginLeft = 12, ContentMarginRight = 12,
            ContentMarginTop = 10, ContentMarginBottom = 10
        };
        AddThemeStyleboxOverride("panel", panelStyle);
        // Stop makes the panel consume mouse events, so clicks on it do not reach controls
        // underneath.
        MouseFilter = MouseFilterEnum.Stop;

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 6);
        AddChild(vbox);

        var title = new Label { Text = "S&L Board (debug)" };
        title.AddThemeFontSizeOverride("font_size", 14);
        title.AddThemeColorOverride("font_color", Colors.White);
        vbox.AddChild(title);

        // The initial label uses index 0, which matches the default value of _styleIndex.
        _styleButton = new Button { Text = StyleLabels[0], SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _styleButton.Pressed += OnStyleCycled;
        vbox.AddChild(_styleButton);

        // These defaults (1, 3 and 1) are the values Bind sends to the renderer before any slider
        // is moved.
        _bgAlphaSlider = AddSlider(vbox, "Cell BG Alpha", 0f, 1f, 1f, 0.01f, v => _renderer?.SetCellBgAlpha(v));
        _frameWidthSlider = AddSlider(vbox, "Frame Width", 0f, 20f, 3f, 0.5f, v => _renderer?.SetCellFrameThickness(v));
        _frameAlphaSlider = AddSlider(vbox, "Frame Alpha", 0f, 1f, 1f, 0.01f, v => _renderer?.SetCellFrameAlpha(v));

        var printButton = new Button { Text = "Print", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        printButton.Pressed += () => GD.Print(
            $"[SnlDebugPanel] Style={Styles[_styleIndex]}  BG α={_bgAlphaSlider.Value:F2}  Frame w={_frameWidthSlider.Value:F1}  Frame α={_frameAlphaSlider.Value:F2}");
        vbox.AddChild(printButton);
    }

    private static HSlider AddSlider(VBoxContainer parent, string label,
        float min, float max, float defaultValue, float step, System.Action<float> onChange)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        parent.AddChild(row);

        var lbl = new Label
        {
            Text = $"{label}: {defaultValue:F2}",
            CustomMinimumSize = new Vector2(140f, 0f)
        };
        lbl.AddThemeFontSizeOverride("font_size", 12);
        lbl.AddThemeColorOverride("font_color", new Color(0.85f, 0.9f, 1f));
        row.AddChild(lbl);

        var slider = new HSlider
        {
            MinValue = min,
            MaxValue = max,
            Step = step,
            Value = defaultValue,
            CustomMinimumSize = new Vector2(200f, 0f),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        row.AddChild(slider);

        slider.ValueChanged += v =>
        {
            lbl.Text = $"{label}: {v:F2}";
            // The slider reports a double, which is narrowed to float for the renderer setters.
            onChange((float)v);
        };

        return slider;
    }

    private void OnStyleCycled()
    {
        // The modulo wraps the index, so from WhiteFrame at index 2, (2 + 1) % 3 = 0 returns to
        // Colorful.
        _styleIndex = (_styleIndex + 1) % Styles.Length;
        _styleButton.Text = StyleLabels[_styleIndex];
        _renderer?.SetStyle(Styles[_styleIndex]);
    }
}
