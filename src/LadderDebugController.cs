/*
 * Builds a full-screen debug view that draws one LadderRenderer across the main area, beside a
 * scrolling sidebar of sliders that tune its shape. The ladder's endpoints are passed once through
 * Refresh in _Ready. After that, each slider writes one property on the shared _ladder field and
 * queues a redraw, so the endpoints stay fixed while the shape changes. A print button logs the
 * current values, and the reset button reloads the scene.
 */
using Godot;

namespace Calbemex;

public partial class LadderDebugController : Control
{
    /// <summary>
    /// Assigned in _Ready and read by every slider callback and by the print button.
    /// </summary>
    private LadderRenderer _ladder = null!;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var size = GetViewport().GetVisibleRect().Size;
        // The sidebar takes 35% of the width, which is 448 px at 1280 px.
        float sidebarW = size.X * 0.35f;

        // --- Ladder ---
        _ladder = new LadderRenderer
        {
            DrawProgress = 1f,
        };
        AddChild(_ladder);

        // Place ladder diagonally across the main area
        float ladderW = size.X - sidebarW - 30;
        float ladderTop = 60f;
        // The ladder runs from 60 px above the bottom to 60 px below the top, leaning right. At
        // 1280x720, ladderW is 1280 - 448 - 30 = 802, so start is (320.8, 660) and end is (481.2,
        // 60).
        var start = new Vector2(ladderW * 0.4f, size.Y - ladderTop);
        var end = new Vector2(ladderW * 0.6f, ladderTop);
        // Only this call sets the endpoints; the slider callbacks below change properties without
        // passing new endpoints.
        _ladder.Refresh(start, end);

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

        vbox.AddChild(new Godot.Label { Text = "LADDER DEBUG" });

        // Rail Spacing
        AddSlider(vbox, "Rail Spacing", 20, 150, _ladder.RailSpacing, v =>
        {
            _ladder.RailSpacing = v;
            _ladder.QueueRedraw();
        });

        // Rail Width
        AddSlider(vbox, "Rail Width", 5, 80, _ladder.RailWidth, v =>
        {
            _ladder.RailWidth = v;
            _ladder.QueueRedraw();
        });

        // Rung Width
        AddSlider(vbox, "Rung Width", 5, 60, _ladder.RungWidth, v =>
        {
            _ladder.RungWidth = v;
            _ladder.QueueRedraw();
        });

        // Rung Overhang
        AddSlider(vbox, "Rung Overhang", 0, 60, _ladder.RungOverhang, v =>
        {
            _ladder.RungOverhang = v;
            _ladder.QueueRedraw();
        });

        // Rung Spacing
        AddSlider(vbox, "Rung Spacing", 20, 120, _ladder.RungSpacing, v =>
        {
            _ladder.RungSpacing = v;
            _ladder.QueueRedraw();
        });

        // Rung Angle
        AddSlider(vbox, "Rung Angle °", -45, 45, _ladder.RungAngleDeg, v =>
        {
            _ladder.RungAngleDeg = v;
            _ladder.QueueRedraw();
        });

        // Min Rungs
        AddSlider(vbox, "Min Rungs", 1, 15, _ladder.MinRungs, v =>
        {
            // The step is 14 / 200 = 0.07, so the cast truncates fractional values; for example,
            // 3.99 becomes 3.
            _ladder.MinRungs = (int)v;
            _ladder.QueueRedraw();
        });

        // Stroke Width
        AddSlider(vbox, "Stroke Width", 0, 15, _ladder.StrokeWidth, v =>
        {
            _ladder.StrokeWidth = v;
            _ladder.QueueRedraw();
        });

        // Draw Progress (drawing animation)
        AddSlider(vbox, "Draw Progress", 0f, 1f, _ladder.DrawProgress, v =>
        {
            _ladder.DrawProgress = v;
        });

        // Print config
        var printBtn = new Godot.Button { Text = "Print Config" };
        vbox.AddChild(printBtn);
        printBtn.Pressed += () =>
        {
            // Each value is printed on its own line in C# float literal form, such as 40.0f,
            // except MinRungs, which prints as an integer.
            GD.Print($"[LadderDebug] Current config:");
            GD.Print($"  RailSpacing  = {_ladder.RailSpacing:F1}f");
            GD.Print($"  RailWidth    = {_ladder.RailWidth:F1}f");
            GD.Print($"  RungWidth    = {_ladder.RungWidth:F1}f");
            GD.Print($"  RungOverhang = {_ladder.RungOverhang:F1}f");
            GD.Print($"  RungSpacing  = {_ladder.RungSpacing:F1}f");
            GD.Print($"  RungAngleDeg = {_ladder.RungAngleDeg:F1}f");
            GD.Print($"  MinRungs     = {_ladder.MinRungs}");
            GD.Print($"  StrokeWidth  = {_ladder.StrokeWidth:F1}f");
        };

        // Reset
        var resetBtn = new Godot.Button { Text = "Reset Defaults" };
        vbox.AddChild(resetBtn);
        // Reloading discards all slider edits and rebuilds the ladder with the endpoints and start
        // values set in this method.
        resetBtn.Pressed += () => GetTree().ReloadCurrentScene();
    }

    /// <summary>
    /// Works like the cell view's helper, with 200 steps across the range and a one-decimal
    /// caption. Value is set after the range so a start below 0 survives the Rung Angle range of
    /// -45 to 45. It is set before the handler is subscribed, so the start value doesn't fire
    /// onChange.
    /// </summary>
    private static Godot.HSlider AddSlider(
        VBoxContainer parent, string label,
        float min, float max, float value,
        System.Action<float> onChange)
    {
        var lbl = new Godot.Label { Text = $"{label}: {value:F1}" };
        parent.AddChild(lbl);
        var slider = new Godot.HSlider
        {
            MinValue = min, MaxValue = max, Value = value,
            Step = (max - min) / 200d,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 24),
        };
        parent.AddChild(slider);
        slider.ValueChanged += v =>
        {
            lbl.Text = $"{label}: {v:F1}";
            onChange((float)v);
        };
        return slider;
    }
}
