/*
 * Builds an on-screen debug panel that edits the anchor fractions of two bound Control nodes while
 * the game runs. Bind stores the nodes and then builds the panel, so every anchor read or write
 * happens after both nodes are set. Each of the six rows pairs a slider and a spin box; either one
 * writes the anchor through ApplyValue and then updates its partner silently. A Range spin box
 * sets how wide a window each slider covers, and RecenterSliders moves each window to sit around
 * the current anchor. Buttons print the live anchors to the log or restore the values in Defaults.
 */
using Godot;

namespace Calbemex;

/// <summary>
/// Debug HUD that lets you adjust the anchors of <c>LeftSide</c> and <c>RightSide</c>
/// in real time. Both zones share a single Top and single Bottom slider, so the two
/// stay aligned.
/// </summary>
public partial class DebugBoardAdjuster : PanelContainer
{
    /// <summary>
    /// Sizes the control arrays and bounds every row loop; the Idx constants 0 to 5 index Labels,
    /// Defaults, _sliders and _spins alike, so all of them must keep the same order.
    /// </summary>
    private const int RowCount = 6;

    private const int IdxLeftL = 0;
    private const int IdxLeftR = 1;
    private const int IdxRightL = 2;
    private const int IdxRightR = 3;
    private const int IdxTop = 4;
    private const int IdxBottom = 5;

    private static readonly string[] Labels = { "Left  L", "Left  R", "Right L", "Right R", "Top", "Bottom" };
    /// <summary>
    /// Restored by ResetDefaults in row order: left zone's left and right, right zone's left and
    /// right, then the shared top and bottom.
    /// </summary>
    private static readonly float[] Defaults = { 0.1544f, 0.4884f, 0.5535f, 0.8895f, 0.0608f, 0.9186f };

    /// <summary>
    /// Set only by Bind; GetValue and ApplyValue dereference these, and Build reads them through
    /// GetValue.
    /// </summary>
    private Control _leftSide = null!;
    private Control _rightSide = null!;

    private readonly HSlider[] _sliders = new HSlider[RowCount];
    private readonly SpinBox[] _spins = new SpinBox[RowCount];
    /// <summary>
    /// Full width of each slider's window, split evenly around the value; 0.1 gives 0.05 of travel
    /// on each side.
    /// </summary>
    private double _sliderRange = 0.1;

    /// <summary>Wire the Control nodes that will be adjusted.</summary>
    public void Bind(Control leftSide, Control rightSide)
    {
        _leftSide = leftSide;
        _rightSide = rightSide;
        Build();
    }

    /// <summary>
    /// Top and Bottom are read from the left zone only, which stays correct while ApplyValue writes
    /// both zones together; any unknown index reads as 0.
    /// </summary>
    private float GetValue(int i) => i switch
    {
        IdxLeftL => _leftSide.AnchorLeft,
        IdxLeftR => _leftSide.AnchorRight,
        IdxRightL => _rightSide.AnchorLeft,
        IdxRightR => _rightSide.AnchorRight,
        IdxTop => _leftSide.AnchorTop,
        IdxBottom => _leftSide.AnchorBottom,
        _ => 0f
    };

    /// <summary>
    /// Any index outside 0 to 5 falls through the switch and changes nothing.
    /// </summary>
    private void ApplyValue(int i, float v)
    {
        switch (i)
        {
            case IdxLeftL: _leftSide.AnchorLeft = v; break;
            case IdxLeftR: _leftSide.AnchorRight = v; break;
            case IdxRightL: _rightSide.AnchorLeft = v; break;
            case IdxRightR: _rightSide.AnchorRight = v; break;
            case IdxTop:
                _leftSide.AnchorTop = v;
                _rightSide.AnchorTop = v;
                break;
            case IdxBottom:
                _leftSide.AnchorBottom = v;
                _rightSide.AnchorBottom = v;
                break;
        }
    }

    private void Build()
    {
        var bgStyle = new StyleBoxFlat
        {
            BgColor = new Color(0f, 0f, 0f, 0.75f),
            BorderColor = new Color(0.3f, 0.5f, 0.8f, 1f),
            BorderWidthLeft = 2,
            BorderWidthTop = 2,
            BorderWidthRight = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 8,
            CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8,
            CornerRadiusBottomRight = 8,
            ContentMarginLeft = 10f,
            ContentMarginRight = 10f,
            ContentMarginTop = 10f,
            ContentMarginBottom = 10f,
        };
        AddThemeStyleboxOverride("panel", bgStyle);
        // Stop makes the panel take mouse events itself, so drags on it do not reach controls
        // beneath it.
        MouseFilter = MouseFilterEnum.Stop;

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 4);
        AddChild(root);

        var title = new Label { Text = "Zone Adjust (debug) — Top/Bottom shared" };
        title.AddThemeFontSizeOverride("font_size", 14);
        title.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f, 1f));
        root.AddChild(title);

        // -- Range control: shrinks/expands the visible value window on every slider --
        var rangeRow = new HBoxContainer();
        rangeRow.AddThemeConstantOverride("separation", 6);
        root.AddChild(rangeRow);
        var rangeLabel = new Label
        {
            Text = "Range",
            CustomMinimumSize = new Vector2(62f, 0f),
        };
        rangeLabel.AddThemeFontSizeOverride("font_size", 12);
        rangeLabel.AddThemeColorOverride("font_color", new Color(0.85f, 0.9f, 1f, 1f));
        rangeRow.AddChild(rangeLabel);
        var rangeSpin = new SpinBox
        {
            MinValue = 0.001,
            MaxValue = 1.0,
            Step = 0.001,
            Value = _sliderRange,
            CustomMinimumSize = new Vector2(120f, 0f),
        };
        rangeRow.AddChild(rangeSpin);
        var recenterButton = new Button
        {
            Text = "Recenter",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        recenterButton.Pressed += RecenterSliders;
        rangeRow.AddChild(recenterButton);
        // Changing the window width rebuilds every slider's bounds at once around the current
        // anchors.
        rangeSpin.ValueChanged += v =>
        {
            _sliderRange = v;
            RecenterSliders();
        };

        for (var idx = 0; idx < RowCount; ++idx)
        {
            // A for loop shares one variable across iterations, so each closure below needs its
            // own copy; capturing idx would make every handler see 6 after the loop ends.
            var i = idx;
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            root.AddChild(row);

            var label = new Label
            {
                Text = Labels[i],
                CustomMinimumSize = new Vector2(62f, 0f),
            };
            label.AddThemeFontSizeOverride("font_size", 12);
            label.AddThemeColorOverride("font_color", new Color(0.85f, 0.9f, 1f, 1f));
            row.AddChild(label);

            var initial = GetValue(i);
            // With the default range 0.1 and an anchor of 0.0608, the slider spans 0.0108 to
            // 0.1108; near an edge the clamps shrink the window, so a value of 0.02 gives 0 to
            // 0.07.
            var halfRange = _sliderRange / 2.0;
            var slider = new HSlider
            {
                MinValue = Mathf.Max(0.0, initial - halfRange),
                MaxValue = Mathf.Min(1.0, initial + halfRange),
                Step = 0.0001,
                Value = initial,
                CustomMinimumSize = new Vector2(240f, 0f),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            row.AddChild(slider);
            _sliders[i] = slider;

            // The spin box spans the whole 0 to 1 anchor range, so a typed value can land outside
            // the slider's window until Recenter is pressed.
            var spin = new SpinBox
            {
                MinValue = 0.0,
                MaxValue = 1.0,
                Step = 0.0001,
                Value = (double)GetValue(i),
                CustomMinimumSize = new Vector2(86f, 0f),
            };
            spin.GetLineEdit().CustomMinimumSize = new Vector2(70f, 0f);
            row.AddChild(spin);
            _spins[i] = spin;

            // SetValueNoSignal updates the partner without raising its ValueChanged, so each
            // change is applied once instead of bouncing between the two handlers.
            slider.ValueChanged += v =>
            {
                var f = (float)v;
                ApplyValue(i, f);
                _spins[i].SetValueNoSignal(v);
            };

            spin.ValueChanged += v =>
            {
                var f = (float)v;
                ApplyValue(i, f);
                _sliders[i].SetValueNoSignal(v);
            };
        }

        var buttonRow = new HBoxContainer();
        buttonRow.AddThemeConstantOverride("separation", 6);
        root.AddChild(buttonRow);

        var printButton = new Button
        {
            Text = "Print Values",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        printButton.Pressed += PrintValues;
        buttonRow.AddChild(printButton);

        var resetButton = new Button
        {
            Text = "Reset Defaults",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        resetButton.Pressed += ResetDefaults;
        buttonRow.AddChild(resetButton);
    }

    private void PrintValues()
    {
        Godot.GD.Print("=== Board zone anchors — paste into backgammon_board.tscn ===");
        // Formats with four decimals to match the 0.0001 step of the row controls.
        Godot.GD.Print(
            $"LeftSide:  anchor_left = {_leftSide.AnchorLeft:F4}  anchor_top = {_leftSide.AnchorTop:F4}  anchor_right = {_leftSide.AnchorRight:F4}  anchor_bottom = {_leftSide.AnchorBottom:F4}");
        Godot.GD.Print(
            $"RightSide: anchor_left = {_rightSide.AnchorLeft:F4}  anchor_top = {_rightSide.AnchorTop:F4}  anchor_right = {_rightSide.AnchorRight:F4}  anchor_bottom = {_rightSide.AnchorBottom:F4}");
    }

    /// <summary>
    /// The loop writes the anchors and spin boxes only; the final RecenterSliders call both
    /// rebuilds the slider windows and moves the sliders to the restored values.
    /// </summary>
    private void ResetDefaults()
    {
        for (var i = 0; i < RowCount; ++i)
        {
            var value = Defaults[i];
            ApplyValue(i, value);
            _spins[i].SetValueNoSignal(value);
        }

        RecenterSliders();
    }

    /// <summary>
    /// Recenters each per-row slider's range around its current value using the
    /// requested window size, so the slider always has usable travel for fine-tuning.
    /// </summary>
    private void RecenterSliders()
    {
        // Reads the anchors back from the nodes instead of the controls, so edits made through
        // either control are honoured.
        var halfRange = _sliderRange / 2.0;
        for (var i = 0; i < RowCount; ++i)
        {
            var v = GetValue(i);
            _sliders[i].MinValue = Mathf.Max(0.0, v - halfRange);
            _sliders[i].MaxValue = Mathf.Min(1.0, v + halfRange);
            // Uses the no-signal setter so that recentering only moves the slider and never writes
            // an anchor again.
            _sliders[i].SetValueNoSignal(v);
        }
    }
}
