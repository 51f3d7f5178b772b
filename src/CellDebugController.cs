/*
 * Builds a full-screen debug view with one SnlCell on the left and a scrolling sidebar of sliders,
 * toggles and cycle buttons on the right. Every control writes straight into the shared _cell
 * field and then calls its Refresh, so each edit shows at once. The layout is computed once in
 * _Ready from the visible viewport rectangle. The reset button reloads the whole scene, which
 * rebuilds everything from its starting values.
 */
using Godot;

namespace Calbemex;

public partial class CellDebugController : Control
{
    /// <summary>
    /// Assigned in _Ready and read by every control callback, so it is only non-null once _Ready
    /// has run.
    /// </summary>
    private SnlCell _cell = null!;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var size = GetViewport().GetVisibleRect().Size;
        // The sidebar takes 40% of the width, which is 512 px for a 1280 px wide viewport.
        float sidebarW = size.X * 0.4f;

        // --- Cell ---
        _cell = new SnlCell
        {
            CellNumber = 42,
            CellColor = SnlBoardColors.Yellow,
            NumberCorner = SnlCell.Corner.BottomRight,
            ShowAccent = true,
            Size = new Vector2(280, 280),
        };
        AddChild(_cell);
        // Centers the 280 px cell in the area left of the sidebar, where 140 is half the cell
        // size. At 1280x720 with a 512 px sidebar, x is (1280 - 512 - 30) * 0.5 - 140 = 229 and y
        // is 360 - 140 = 220.
        _cell.Position = new Vector2(
            (size.X - sidebarW - 30) * 0.5f - 140,
            size.Y * 0.5f - 140
        );

        // --- Sidebar ---
        var sidebar = new Panel
        {
            Position = new Vector2(size.X - sidebarW - 10, 10),
            Size = new Vector2(sidebarW, size.Y - 20),
        };
        AddChild(sidebar);

        var scroll = new ScrollContainer
        {
            Position = new Vector2(8, 8),
            Size = new Vector2(sidebarW - 16, size.Y - 36),
        };
        sidebar.AddChild(scroll);

        var vbox = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(sidebarW - 32, 0),
        };
        scroll.AddChild(vbox);

        vbox.AddChild(new Godot.Label { Text = "CELL DEBUG" });

        // Number
        AddSlider(vbox, "Cell Number", 1, 100, _cell.CellNumber, v =>
        {
            // The slider step is 99 / 200 = 0.495, so values can be fractional and the cast
            // truncates them toward zero.
            _cell.CellNumber = (int)v;
            _cell.Refresh();
        });

        // Size
        AddSlider(vbox, "Cell Size", 80, 500, 280, v =>
        {
            _cell.Size = new Vector2(v, v);
            _cell.Refresh();
        });

        // Shadow
        AddSlider(vbox, "Shadow Size", 0f, 20f, _cell.ShadowSize, v => { _cell.ShadowSize = v; _cell.Refresh(); });

        // Bevel
        AddSlider(vbox, "Bevel Strength", 0f, 5f, _cell.BevelStrength, v => { _cell.BevelStrength = v; _cell.Refresh(); });

        // Frame
        AddToggle(vbox, "Show Frame", _cell.ShowFrame, v => { _cell.ShowFrame = v; _cell.Refresh(); });

        // Accent
        AddToggle(vbox, "Show Accent", _cell.ShowAccent, v => { _cell.ShowAccent = v; _cell.Refresh(); });

        // Color
        var cellColors = new Godot.Color[] {
            SnlBoardColors.Yellow, SnlBoardColors.Red,
            SnlBoardColors.Blue, SnlBoardColors.Green,
        };
        var colorNames = new[] { "Yellow", "Red", "Blue", "Green" };
        // Starts at 0 to match the Yellow color given to the cell above, and the modulo wraps
        // index 3 back to 0.
        int colorIdx = 0;
        var colorBtn = new Godot.Button { Text = "Color: Yellow" };
        vbox.AddChild(colorBtn);
        colorBtn.Pressed += () =>
        {
            colorIdx = (colorIdx + 1) % cellColors.Length;
            _cell.CellColor = cellColors[colorIdx];
            colorBtn.Text = $"Color: {colorNames[colorIdx]}";
            _cell.Refresh();
        };

        // Corner toggle
        var cornerBtn = new Godot.Button { Text = "Corner: BottomRight" };
        vbox.AddChild(cornerBtn);
        cornerBtn.Pressed += () =>
        {
            // TopLeft becomes BottomRight and any other corner becomes TopLeft, and the label
            // shows the enum name.
            _cell.NumberCorner = _cell.NumberCorner == SnlCell.Corner.TopLeft
                ? SnlCell.Corner.BottomRight : SnlCell.Corner.TopLeft;
            cornerBtn.Text = $"Corner: {_cell.NumberCorner}";
            _cell.Refresh();
        };

        // Font variant
        var variants = new[] {
            SnlCell.FontVariant.Default, SnlCell.FontVariant.Bold,
            SnlCell.FontVariant.Rounded, SnlCell.FontVariant.Serif,
        };
        var variantNames = new[] { "Default", "Bold", "Rounded", "Serif" };
        int variantIdx = 0;
        var variantBtn = new Godot.Button { Text = "Font: Default" };
        vbox.AddChild(variantBtn);
        variantBtn.Pressed += () =>
        {
            variantIdx = (variantIdx + 1) % variants.Length;
            _cell.Variant = variants[variantIdx];
            variantBtn.Text = $"Font: {variantNames[variantIdx]}";
            _cell.Refresh();
        };

        // Reset
        var resetBtn = new Godot.Button { Text = "Reset Defaults" };
        vbox.AddChild(resetBtn);
        // Reloading discards all edits and rebuilds the cell and its controls from this method's
        // starting values.
        resetBtn.Pressed += () => GetTree().ReloadCurrentScene();
    }

    /// <summary>
    /// Adds a caption and a horizontal slider split into 200 steps; for example, a range of 80 to
    /// 500 gives a step of 2.1. The caption shows the value to one decimal.
    /// </summary>
    private static Godot.HSlider AddSlider(
        VBoxContainer parent, string label,
        float min, float max, float value,
        System.Action<float> onChange)
    {
        var lbl = new Godot.Label { Text = $"{label}: {value:F1}" };
        parent.AddChild(lbl);
        // MinValue and MaxValue are set before Value so the start value isn't clamped to the
        // default 0 to 100 range; otherwise Cell Size 280 would be cut to 100.
        var slider = new Godot.HSlider
        {
            MinValue = min, MaxValue = max, Value = value,
            Step = (max - min) / 200d,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 24),
        };
        parent.AddChild(slider);
        // Subscribed after Value was set, so the initial value doesn't call onChange and only
        // later changes do.
        slider.ValueChanged += v =>
        {
            lbl.Text = $"{label}: {v:F1}";
            onChange((float)v);
        };
        return slider;
    }

    private static Godot.CheckButton AddToggle(
        VBoxContainer parent, string label, bool value,
        System.Action<bool> onChange)
    {
        // The pressed state is set before Toggled is subscribed, so the starting value doesn't
        // invoke onChange.
        var btn = new Godot.CheckButton { Text = label + ": " + (value ? "ON" : "OFF"), ButtonPressed = value };
        parent.AddChild(btn);
        btn.Toggled += v =>
        {
            btn.Text = label + ": " + (v ? "ON" : "OFF");
            onChange(v);
        };
        return btn;
    }
}
