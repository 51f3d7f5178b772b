/*
 * Builds a debug scene with a SnakeRenderer drawn in the left part of the viewport and a
 * scrollable control panel on the right. The panel's buttons, sliders and toggles write straight
 * into the renderer's properties. _Ready sizes the preview area first, then creates the renderer
 * and applies the first endpoint preset, and only then builds the panel, because every slider and
 * toggle reads its starting value from the renderer. Endpoint presets are stored as fractions and
 * mapped into preview pixels each time one is applied.
 */
using Godot;

namespace Calbemex
{
    /// Interactive sandbox for SnakeRenderer.
    /// Attach to any Control scene to use as a debug panel.
    public partial class SnakeDebugController : Control
    {
        private SnakeRenderer _snake;
        /// <summary>
        /// Width in pixels of the preview region to the left of the panel, set once in _Ready. For
        /// example, a 1280 px wide viewport gives a panel 448 px wide and a preview 1280 - 448 - 30
        /// = 802 px wide.
        /// </summary>
        private float         _previewW;
        /// <summary>
        /// Index into _presets. It starts at 0 ("diagonal") and is advanced cyclically by the
        /// Endpoint button.
        /// </summary>
        private int           _presetIdx;

        /// <summary>
        /// Each preset gives a start point (fx, fy) and an end point (tx, ty) as fractions of the
        /// preview area, not pixels, so the same preset fits any viewport size.
        /// </summary>
        private readonly (string name, float fx, float fy, float tx, float ty)[] _presets =
        {
            ("diagonal",   0.08f, 0.20f, 0.95f, 0.85f),
            ("horizontal", 0.08f, 0.50f, 0.95f, 0.50f),
            ("steep",      0.45f, 0.10f, 0.55f, 0.90f),
            ("short",      0.35f, 0.30f, 0.65f, 0.70f),
        };

        // ── Lifecycle ────────────────────────────────────────────────────────

        public override void _Ready()
        {
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

            var viewport = GetViewport().GetVisibleRect().Size;
            float panelW = viewport.X * 0.35f;
            _previewW = viewport.X - panelW - 30f;

            // The renderer starts fully drawn with both idle animations on, and these are the
            // values the panel controls display at startup.
            _snake = new SnakeRenderer
            {
                DrawProgress = 1f,
                IdleWiggle = true,
                BodyBreathing = true,
                HeadRadius = 50f,
            };
            AddChild(_snake);

            // This must come after _previewW is assigned, because the preset mapping reads it.
            ApplyPreset(_presetIdx);
            BuildControlPanel(viewport, panelW);
        }

        // ── Preset helpers ────────────────────────────────────────────────────

        private Vector2 PresetFrom(float fx, float fy)
        {
            var vp = GetViewport().GetVisibleRect().Size;
            // Maps each fraction into the preview area with a 60 px margin on every side. With
            // _previewW 802, a 720 px tall viewport and the point (0.08, 0.20), this gives x = 60
            // + 0.08 * 682 = 114.56 and y = 60 + 0.20 * 600 = 180.
            return new Vector2(60f + fx * (_previewW - 120f), 60f + fy * (vp.Y - 120f));
        }

        /// <summary>
        /// Uses the same mapping as PresetFrom, applied to the end point.
        /// </summary>
        private Vector2 PresetTo(float tx, float ty)
        {
            var vp = GetViewport().GetVisibleRect().Size;
            return new Vector2(60f + tx * (_previewW - 120f), 60f + ty * (vp.Y - 120f));
        }

        private void ApplyPreset(int idx)
        {
            var p = _presets[idx];
            _snake.Refresh(PresetFrom(p.fx, p.fy), PresetTo(p.tx, p.ty));
        }

        // ── Control panel ─────────────────────────────────────────────────────

        private void BuildControlPanel(Vector2 viewport, float panelW)
        {
            // The panel sits against the right edge, with 10 px margins on the right, top and
            // bottom.
            var panel = new Panel
            {
                Position = new Vector2(viewport.X - panelW - 10f, 10f),
                Size     = new Vector2(panelW, viewport.Y - 20f),
            };
            AddChild(panel);

            // The scroll area is inset 8 px inside the panel, so its height is the panel height
            // minus 16.
            var scroll = new ScrollContainer
            {
                Position = new Vector2(8f, 8f),
                Size     = new Vector2(panelW - 16f, viewport.Y - 36f),
            };
            panel.AddChild(scroll);

            var vbox = new VBoxContainer { CustomMinimumSize = new Vector2(panelW - 32f, 0f) };
            scroll.AddChild(vbox);

            // Header
            vbox.AddChild(new Label { Text = "SNAKE DEBUG" });

            // ── Presets ───────────────────────────────────────────────────────
            var presetBtn = new Button { Text = $"Endpoint: {_presets[_presetIdx].name}" };
            vbox.AddChild(presetBtn);
            presetBtn.Pressed += () =>
            {
                // The index wraps with modulo, so after the last preset ("short", index 3) it
                // returns to 0.
                _presetIdx = (_presetIdx + 1) % _presets.Length;
                ApplyPreset(_presetIdx);
                presetBtn.Text = $"Endpoint: {_presets[_presetIdx].name}";
            };

            // ── Color ─────────────────────────────────────────────────────────
            string[] colorNames = { "GreenDark", "GreenLight", "Tan", "Purple", "Olive", "Pink" };
            // colorIdx is a local captured by the lambda below, so its value persists between
            // presses.
            int colorIdx = 0;
            var colorBtn = new Button { Text = $"Color: {colorNames[colorIdx]}" };
            vbox.AddChild(colorBtn);
            colorBtn.Pressed += () =>
            {
                // Cycles through SnakeRenderer.Colors.All. The label reads colorNames at the same
                // index, so the two arrays are stepped together.
                colorIdx = (colorIdx + 1) % SnakeRenderer.Colors.All.Length;
                _snake.BodyColor = SnakeRenderer.Colors.All[colorIdx];
                colorBtn.Text = $"Color: {colorNames[colorIdx]}";
            };

            // ── Sliders ───────────────────────────────────────────────────────
            AddSlider(vbox, "Head Radius",    10f, 120f, _snake.HeadRadius,      v => { _snake.HeadRadius      = v; _snake.QueueRedraw(); });
            // Each shape slider sets its property and then requests a redraw. Segments and Scale
            // Count cast to int, which truncates the value, so 8.6 becomes 8.
            AddSlider(vbox, "Shoulder Half",   5f,  80f, _snake.ShoulderHalf,    v => { _snake.ShoulderHalf    = v; _snake.QueueRedraw(); });
            AddSlider(vbox, "Tail Half",     0.5f,  20f, _snake.TailHalf,        v => { _snake.TailHalf        = v; _snake.QueueRedraw(); });
            AddSlider(vbox, "Curve Factor",  0.0f, 1.5f, _snake.CurveFactor,     v => { _snake.CurveFactor     = v; _snake.QueueRedraw(); });
            AddSlider(vbox, "Segments",      8f,   128f, _snake.Segments,        v => { _snake.Segments        = (int)v; _snake.QueueRedraw(); });
            AddSlider(vbox, "Scale Count",   0f,    12f, _snake.ScaleCount,      v => { _snake.ScaleCount      = (int)v; _snake.QueueRedraw(); });
            // Draw Progress only sets the property and, unlike the other sliders, requests no
            // redraw here.
            AddSlider(vbox, "Draw Progress", 0f,     1f, _snake.DrawProgress,    v => { _snake.DrawProgress    = v; });
            AddSlider(vbox, "Wiggle Amplitude", 0f, 30f, _snake.WiggleAmplitude, v => { _snake.WiggleAmplitude = v; _snake.QueueRedraw(); });
            AddSlider(vbox, "Wiggle Speed",  0f,   5f,  _snake.WiggleSpeed,      v => { _snake.WiggleSpeed   = v; _snake.QueueRedraw(); });
            AddSlider(vbox, "Breath Amplitude", 0f, 0.95f, _snake.BreathAmplitude, v => { _snake.BreathAmplitude = v; _snake.QueueRedraw(); });
            AddSlider(vbox, "Breath Speed",  0f,   3f,  _snake.BreathSpeed,      v => { _snake.BreathSpeed   = v; _snake.QueueRedraw(); });

            // ── Idle toggles ──────────────────────────────────────────────────
            AddToggle(vbox, "Idle Wiggle",    _snake.IdleWiggle,    v => { _snake.IdleWiggle    = v; if (!v) _snake.QueueRedraw(); });
            AddToggle(vbox, "Body Breathing", _snake.BodyBreathing, v => { _snake.BodyBreathing = v; if (!v) _snake.QueueRedraw(); });

            // ── Print Config ──────────────────────────────────────────────────
            var printBtn = new Button { Text = "Print Config" };
            vbox.AddChild(printBtn);
            printBtn.Pressed += () =>
            {
                // Float values print with two decimals and an "f" suffix, so each line reads as a
                // C# float literal. Integer values print without a suffix.
                GD.Print("[SnakeDebug] Current config:");
                GD.Print($"  HeadRadius      = {_snake.HeadRadius:F2}f");
                GD.Print($"  ShoulderHalf    = {_snake.ShoulderHalf:F2}f");
                GD.Print($"  TailHalf        = {_snake.TailHalf:F2}f");
                GD.Print($"  CurveFactor     = {_snake.CurveFactor:F2}f");
                GD.Print($"  Segments        = {_snake.Segments}");
                GD.Print($"  ScaleCount      = {_snake.ScaleCount}");
                GD.Print($"  WiggleAmplitude = {_snake.WiggleAmplitude:F2}f");
                GD.Print($"  WiggleSpeed     = {_snake.WiggleSpeed:F2}f");
                GD.Print($"  BreathAmplitude = {_snake.BreathAmplitude:F2}f");
                GD.Print($"  BreathSpeed     = {_snake.BreathSpeed:F2}f");
                GD.Print($"  BodyColor       = {_snake.BodyColor}");
            };

            // ── Reload ────────────────────────────────────────────────────────
            var reloadBtn = new Button { Text = "Reload Scene" };
            vbox.AddChild(reloadBtn);
            // Reloading rebuilds the scene, so every tuned value returns to its initial setting
            // from _Ready.
            reloadBtn.Pressed += () => GetTree().ReloadCurrentScene();
        }

        /// <summary>
        /// Adds a caption label and a slider below it. The label is rewritten with the value to two
        /// decimals on every change. The step is one two-hundredth of the range, so Head Radius (10
        /// to 120) moves in steps of 0.55.
        /// </summary>
        private static HSlider AddSlider(VBoxContainer parent, string label,
                                          float min, float max, float value, System.Action<float> onChange)
        {
            var lbl = new Label { Text = $"{label}: {value:F2}" };
            parent.AddChild(lbl);

            var slider = new HSlider
            {
                MinValue                = min,
                MaxValue                = max,
                Value                   = value,
                Step                    = (max - min) / 200d,
                SizeFlagsHorizontal     = SizeFlags.ExpandFill,
                CustomMinimumSize       = new Vector2(0, 24),
            };
            parent.AddChild(slider);

            // The handler is attached after Value is set in the initializer, so onChange does not
            // run when the slider is created.
            slider.ValueChanged += v =>
            {
                lbl.Text = $"{label}: {v:F2}";
                onChange((float)v);
            };
            return slider;
        }

        /// <summary>
        /// Adds a CheckButton whose caption shows ON or OFF. ButtonPressed is set before Toggled is
        /// subscribed, so onChange does not fire at creation. On each toggle, the caption is
        /// updated before the callback runs.
        /// </summary>
        private static CheckButton AddToggle(VBoxContainer parent, string label,
                                              bool value, System.Action<bool> onChange)
        {
            var btn = new CheckButton { Text = $"{label}: {(value ? "ON" : "OFF")}", ButtonPressed = value };
            parent.AddChild(btn);
            btn.Toggled += v =>
            {
                btn.Text = $"{label}: {(v ? "ON" : "OFF")}";
                onChange(v);
            };
            return btn;
        }
    }
}
