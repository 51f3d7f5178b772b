/*
 * Connects the lab's sidebar controls to the shader uniforms on the grid tiles and shows a live
 * performance readout. _Ready looks up each tile and control by scene path and hands them to
 * BindSlider, BindColor or BindButton. Each of these subscribes a handler that writes the
 * control's value into the named uniform through ShaderTile.SetUniform. The timer tile also has an
 * auto countdown: the toggle handler arms it, and _Process advances it each frame, moving the
 * progress slider and the uniform together. _Process also refreshes the FPS, draw-call and object
 * counts every frame.
 */
using Godot;

namespace Calbemex;

/// <summary>
/// ShaderLab2 — sidebar wiring + the live perf readout for the shader lab.
/// Per tile, the tuner takes ONE routine per control family. Each call passes the node path,
/// the exact uniform name (ShaderTile.SetUniform maps it) and the control path. Tuners are
/// wired 1:1. Every bind seeds the uniform from the control's starting value, so the tile
/// matches the sidebar from the first frame.
/// </summary>
public partial class ShaderLab2 : Control
{
    /// <summary>
    /// Roots for all relative node paths below; renaming a container in the scene means updating
    /// these strings, or every bind under it only logs a warning.
    /// </summary>
    private const string GridPath    = "HSplit/Left/LeftMargin/LeftVBox/Grid";
    private const string SidebarPath = "HSplit/Sidebar/Scroll/VBox";

    /// <summary>
    /// Loaded once as static fields, so switching textures on the image toggle never reloads from
    /// disk.
    /// </summary>
    private static readonly Texture2D IconTex = GD.Load<Texture2D>("res://assets/branding/icon.png");
    private static readonly Texture2D AvatarTex = GD.Load<Texture2D>("res://assets/ui/avatar/composites/full--female--toothy_grin--hoodie_white@512.png");

    // Live FPS / draw-call / object count, refreshed every frame in _Process.
    private Label _perfLabel;
    /// <summary>
    /// These three are kept as fields, unlike the other tiles, because _Process and
    /// OnTimerAutoToggled drive the timer tile directly and not through a bound control.
    /// </summary>
    private ShaderTile _timerTile;
    private HSlider _timerProgressSlider;
    private CheckButton _timerAutoToggle;

    // Auto-sweep state for the timer tile, driven from _Process.
    private bool _timerAutoActive;
    /// <summary>
    /// Seconds since the auto countdown was last started; reset to zero on every toggle change.
    /// </summary>
    private double _timerAutoElapsed;
    /// <summary>
    /// Length of a full countdown from progress 1 to 0.
    /// </summary>
    private const double TimerAutoDurationSec = 30.0f;

    public override void _Ready()
    {
        // May stay null if the label is missing; _Process then skips the readout and only runs the
        // timer countdown.
        _perfLabel                = GetNodeOrNull<Label>($"{SidebarPath}/PerfLabel");
        var uniformName           = "pulse_color";
        var controlPath           = $"{SidebarPath}/CellHighlightSection/ColorRow/Picker";
        var nodePath              = $"{GridPath}/CellHighlightTile";
        var speedSliderUniformName = "pulse_speed";
        var speedSliderControlPath = $"{SidebarPath}/CellHighlightSection/SpeedRow/Slider";
        // Each tile takes several binds against the same nodePath; a failed lookup only skips that
        // one uniform and leaves the rest wired.
        BindColor(nodePath, uniformName, controlPath);
        BindSlider(nodePath, speedSliderUniformName, speedSliderControlPath);
        var pulseIntensityUniformName = "pulse_intensity";
        var pulseIntensityControlPath = $"{SidebarPath}/CellHighlightSection/IntensityRow/Slider";
        BindSlider(nodePath, pulseIntensityUniformName, pulseIntensityControlPath);

        var borderThicknessUniformName = "border_thickness";
        var borderThicknessControlPath = $"{SidebarPath}/CellHighlightSection/BorderRow/Slider";
        BindSlider(nodePath, borderThicknessUniformName, borderThicknessControlPath);

        // Fetched here and also by path inside BindSlider; both must name the same node for the
        // countdown and the slider to drive one tile.
        _timerTile              = GetNodeOrNull<ShaderTile>($"{GridPath}/TimerTile");
        _timerProgressSlider    = GetNodeOrNull<HSlider>($"{SidebarPath}/TimerSection/ProgressRow/Slider");
        _timerAutoToggle        = GetNodeOrNull<CheckButton>($"{SidebarPath}/TimerSection/AutoRow/Toggle");
        var timerNodePath             = $"{GridPath}/TimerTile";
        var timerProgressUniformName  = "progress";
        var timerProgressControlPath  = $"{SidebarPath}/TimerSection/ProgressRow/Slider";
        // Seeds "progress" from the slider's starting value; the auto countdown later overrides it
        // with 1 when started.
        BindSlider(timerNodePath, timerProgressUniformName, timerProgressControlPath);
        var timerFreqUniformName      = "pulse_freq_hz";
        var timerFreqControlPath      = $"{SidebarPath}/TimerSection/FreqRow/Slider";
        BindSlider(timerNodePath, timerFreqUniformName, timerFreqControlPath);
        var timerWarnUniformName      = "color_warn";
        var timerWarnControlPath      = $"{SidebarPath}/TimerSection/ColorWarnRow/Picker";
        BindColor(timerNodePath, timerWarnUniformName, timerWarnControlPath);
        var timerCritUniformName      = "color_crit";
        var timerCritControlPath      = $"{SidebarPath}/TimerSection/ColorCritRow/Picker";
        BindColor(timerNodePath, timerCritUniformName, timerCritControlPath);
        // Hooked up after the progress bind, so the slider already feeds the uniform before any
        // countdown can begin.
        if (_timerAutoToggle != null)
            _timerAutoToggle.Toggled += OnTimerAutoToggled;

        // SwirlTile wiring.
        var swirlNodePath          = $"{GridPath}/SwirlTile";
        var swirlTriggerUniformName = "trigger_time";
        var swirlFireControlPath   = $"{SidebarPath}/SwirlSection/FireRow/Button";
        // BindButton writes nothing at bind time, so trigger_time keeps the shader's own default
        // until the first press.
        BindButton(swirlNodePath, swirlTriggerUniformName, swirlFireControlPath);
        var swirlStrengthUniformName = "swirl_strength";
        var swirlStrengthControlPath = $"{SidebarPath}/SwirlSection/StrengthRow/Slider";
        BindSlider(swirlNodePath, swirlStrengthUniformName, swirlStrengthControlPath);
        var swirlDurationUniformName = "duration";
        var swirlDurationControlPath = $"{SidebarPath}/SwirlSection/DurationRow/Slider";
        BindSlider(swirlNodePath, swirlDurationUniformName, swirlDurationControlPath);
        var swirlTintUniformName   = "tint_strength";
        var swirlTintControlPath   = $"{SidebarPath}/SwirlSection/TintRow/Slider";
        BindSlider(swirlNodePath, swirlTintUniformName, swirlTintControlPath);

        // FrostTile wiring.
        var frostNodePath         = $"{GridPath}/FrostTile";
        var frostAmountUniformName = "frost_amount";
        var frostAmountControlPath = $"{SidebarPath}/FrostSection/AmountRow/Slider";
        BindSlider(frostNodePath, frostAmountUniformName, frostAmountControlPath);
        var frostColorUniformName   = "frost_color";
        var frostColorControlPath   = $"{SidebarPath}/FrostSection/ColorRow/Picker";
        BindColor(frostNodePath, frostColorUniformName, frostColorControlPath);
        var frostDensityUniformName = "crystal_density";
        var frostDensityControlPath = $"{SidebarPath}/FrostSection/DensityRow/Slider";
        BindSlider(frostNodePath, frostDensityUniformName, frostDensityControlPath);
        var frostDriftUniformName   = "drift_speed";
        var frostDriftControlPath   = $"{SidebarPath}/FrostSection/DriftRow/Slider";
        BindSlider(frostNodePath, frostDriftUniformName, frostDriftControlPath);

        // ShockwaveTile wiring.
        var shockwaveNodePath         = $"{GridPath}/ShockwaveTile";
        // Same uniform name as the swirl trigger, but on a different tile, so the two buttons fire
        // their bursts independently.
        var shockwaveFireUniformName   = "trigger_time";
        var shockwaveFireControlPath   = $"{SidebarPath}/ShockwaveSection/FireRow/Button";
        BindButton(shockwaveNodePath, shockwaveFireUniformName, shockwaveFireControlPath);
        var shockwaveColorUniformName   = "ring_color";
        var shockwaveColorControlPath   = $"{SidebarPath}/ShockwaveSection/ColorRow/Picker";
        BindColor(shockwaveNodePath, shockwaveColorUniformName, shockwaveColorControlPath);
        var shockwaveDurationUniformName = "duration";
        var shockwaveDurationControlPath = $"{SidebarPath}/ShockwaveSection/DurationRow/Slider";
        BindSlider(shockwaveNodePath, shockwaveDurationUniformName, shockwaveDurationControlPath);
        var shockwaveWidthUniformName   = "ring_width";
        var shockwaveWidthControlPath   = $"{SidebarPath}/ShockwaveSection/WidthRow/Slider";
        BindSlider(shockwaveNodePath, shockwaveWidthUniformName, shockwaveWidthControlPath);
        var shockwaveDistortUniformName = "distortion";
        var shockwaveDistortControlPath = $"{SidebarPath}/ShockwaveSection/DistortRow/Slider";
        BindSlider(shockwaveNodePath, shockwaveDistortUniformName, shockwaveDistortControlPath);

        // PathFlowTile wiring.
        var pathFlowNodePath            = $"{GridPath}/PathFlowTile";
        var pathFlowColorUniformName    = "flow_color";
        var pathFlowColorControlPath    = $"{SidebarPath}/PathFlowSection/ColorRow/Picker";
        BindColor(pathFlowNodePath, pathFlowColorUniformName, pathFlowColorControlPath);
        var pathFlowSpeedUniformName    = "flow_speed";
        var pathFlowSpeedControlPath    = $"{SidebarPath}/PathFlowSection/SpeedRow/Slider";
        BindSlider(pathFlowNodePath, pathFlowSpeedUniformName, pathFlowSpeedControlPath);
        var pathFlowStripeUniformName   = "stripe_count";
        var pathFlowStripeControlPath   = $"{SidebarPath}/PathFlowSection/StripeRow/Slider";
        BindSlider(pathFlowNodePath, pathFlowStripeUniformName, pathFlowStripeControlPath);
        var pathFlowStrengthUniformName = "flow_strength";
        var pathFlowStrengthControlPath = $"{SidebarPath}/PathFlowSection/StrengthRow/Slider";
        BindSlider(pathFlowNodePath, pathFlowStrengthUniformName, pathFlowStrengthControlPath);

        // SpeedTrailTile wiring.
        var speedTrailNodePath           = $"{GridPath}/SpeedTrailTile";
        var speedTrailColorUniformName   = "trail_color";
        var speedTrailColorControlPath   = $"{SidebarPath}/SpeedTrailSection/ColorRow/Picker";
        BindColor(speedTrailNodePath, speedTrailColorUniformName, speedTrailColorControlPath);
        var speedTrailStrengthUniformName = "trail_strength";
        var speedTrailStrengthControlPath = $"{SidebarPath}/SpeedTrailSection/StrengthRow/Slider";
        BindSlider(speedTrailNodePath, speedTrailStrengthUniformName, speedTrailStrengthControlPath);
        var speedTrailDensityUniformName = "streak_density";
        var speedTrailDensityControlPath = $"{SidebarPath}/SpeedTrailSection/DensityRow/Slider";
        BindSlider(speedTrailNodePath, speedTrailDensityUniformName, speedTrailDensityControlPath);
        var speedTrailScrollUniformName  = "scroll_speed";
        var speedTrailScrollControlPath  = $"{SidebarPath}/SpeedTrailSection/ScrollRow/Slider";
        BindSlider(speedTrailNodePath, speedTrailScrollUniformName, speedTrailScrollControlPath);

        // WinAuraTile wiring.
        var winAuraNodePath               = $"{GridPath}/WinAuraTile";
        var winAuraColorUniformName       = "ray_color";
        var winAuraColorControlPath       = $"{SidebarPath}/WinAuraSection/ColorRow/Picker";
        BindColor(winAuraNodePath, winAuraColorUniformName, winAuraColorControlPath);
        var winAuraCountUniformName       = "ray_count";
        var winAuraCountControlPath       = $"{SidebarPath}/WinAuraSection/CountRow/Slider";
        BindSlider(winAuraNodePath, winAuraCountUniformName, winAuraCountControlPath);
        var winAuraRotationUniformName    = "rotation_speed";
        var winAuraRotationControlPath    = $"{SidebarPath}/WinAuraSection/RotationRow/Slider";
        BindSlider(winAuraNodePath, winAuraRotationUniformName, winAuraRotationControlPath);
        var winAuraIntensityUniformName   = "ray_intensity";
        var winAuraIntensityControlPath   = $"{SidebarPath}/WinAuraSection/IntensityRow/Slider";
        BindSlider(winAuraNodePath, winAuraIntensityUniformName, winAuraIntensityControlPath);
        var winAuraChromaUniformName      = "chromatic_strength";
        var winAuraChromaControlPath      = $"{SidebarPath}/WinAuraSection/ChromaRow/Slider";
        BindSlider(winAuraNodePath, winAuraChromaUniformName, winAuraChromaControlPath);

        // Swap every registered subject between the game icon and the avatar. One toggle drives
        // the whole lab, so no tile is wired for it.
        var imageToggle = GetNodeOrNull<CheckButton>("HSplit/Left/LeftMargin/LeftVBox/Header/ImageToggle");
        // A missing toggle only disables texture swapping; every tile binding above is unaffected.
        if (imageToggle != null)
        {
            imageToggle.Toggled += (bool useAvatar) =>
            {
                // Unticked selects the icon and ticked selects the avatar.
                SwapSubjectTexture(useAvatar ? AvatarTex : IconTex);
            };
        }
    }

    // Point every TextureRect in the shader_subjects group at the given texture.
    private void SwapSubjectTexture(Texture2D tex)
    {
        // Only nodes added to this group are affected, wherever they sit in the tree; an empty
        // group makes the call a no-op.
        var subjects = GetTree().GetNodesInGroup("shader_subjects");
        foreach (var node in subjects)
        {
            // Group members that are not TextureRect are skipped silently.
            if (node is TextureRect rect) rect.Texture = tex;
        }
    }

    public override void _Process(double delta)
    {
        // Timer auto-animate: count progress down from 1 to 0 over TimerAutoDurationSec,
        // pushing it to the timer tile and the slider UI in lockstep.
        if (_timerAutoActive && _timerTile != null && _timerProgressSlider != null)
        {
            // delta is in seconds, so progress drains at a fixed rate regardless of frame rate.
            _timerAutoElapsed += delta;
            // Linear countdown. For example, at 15 s elapsed p = 1 − 15/30 = 0.5, and at 30 s it
            // reaches 0.
            double p = 1.0f - _timerAutoElapsed / TimerAutoDurationSec;
            // The last frame may overshoot past 30 s and give a negative p; it is clamped to 0 and
            // the countdown stops.
            if (p <= 0.0f)
            {
                p = 0.0f;
                _timerAutoActive = false;
                // The toggle is unticked without a signal, so OnTimerAutoToggled does not run
                // again and reset elapsed time.
                if (_timerAutoToggle != null)
                    _timerAutoToggle.SetPressedNoSignal(false);
            }
            // SetValueNoSignal keeps the slider's ValueChanged handler from firing, which is why
            // the uniform is written explicitly on the next line.
            _timerProgressSlider.SetValueNoSignal(p);
            // Same uniform name the progress slider is bound to, so manual dragging and the
            // countdown write one value.
            _timerTile.SetUniform("progress", (float)p);
        }

        // The countdown above runs before this early return, so it keeps working even when the
        // perf label is absent.
        if (_perfLabel == null)
            return;

        // Read fresh each frame from the engine's built-in monitors.
        double fps        = Performance.GetMonitor(Performance.Monitor.TimeFps);
        double drawCalls  = Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
        double objectsInFrame = Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame);
        // F0 rounds each value to a whole number; for example, 59.7 FPS shows as "60".
        _perfLabel.Text = $"FPS: {fps:F0}   Draw Calls: {drawCalls:F0}   Objects: {objectsInFrame:F0}";
    }

    private void OnTimerAutoToggled(bool pressed)
    {
        // Unticking only stops the countdown; progress stays wherever it had reached.
        _timerAutoActive  = pressed;
        // Restarting always begins from zero elapsed time, so a new countdown lasts the full
        // duration even after an earlier partial run.
        _timerAutoElapsed = 0.0f;
        // Snap progress to full whenever animation is (re)started so the user always sees the
        // countdown begin at 100% and decay smoothly to 0%.
        if (pressed && _timerProgressSlider != null)
        {
            // As in _Process, the slider is moved without a signal, so the uniform must be set by
            // hand next.
            _timerProgressSlider.SetValueNoSignal(1.0f);
            _timerTile?.SetUniform("progress", 1.0f);
        }
    }

    // Drag the Range → the lab writes the uniform. Seed the initial value so the tile matches
    // the control's starting value.
    private void BindSlider(string tilePath, string uniformName, string controlPath)
    {
        // Tile and control are resolved once here; the handler captures the node references, not
        // the paths.
        var tile = GetNodeOrNull<ShaderTile>(tilePath);
        var slider = GetNodeOrNull<Range>(controlPath);
        if (tile == null || slider == null)
        {
            GD.PushWarning($"ShaderLab2: cannot bind slider — tile='{tilePath}' control='{controlPath}'");
            return;
        }
        // Range covers HSlider and any other range control; the double value is narrowed to float
        // because the uniform write takes a float here.
        slider.ValueChanged += (double v) =>
        {
            tile.SetUniform(uniformName, (float)v);
        };
        // Initial push so the tile shows the slider's value before the user touches it.
        tile.SetUniform(uniformName, (float)slider.Value);
    }

    // Same shape as BindSlider but for a ColorPickerButton — drives its ColorChanged signal.
    private void BindColor(string tilePath, string uniformName, string controlPath)
    {
        var tile = GetNodeOrNull<ShaderTile>(tilePath);
        var picker = GetNodeOrNull<ColorPickerButton>(controlPath);
        if (tile == null || picker == null)
        {
            GD.PushWarning($"ShaderLab2: cannot bind color — tile='{tilePath}' control='{controlPath}'");
            return;
        }
        // Fires on each color change while the picker is open, so the tile updates live as the
        // user picks.
        picker.ColorChanged += (Color c) =>
        {
            tile.SetUniform(uniformName, c);
        };
        // Seeds the uniform with the picker's starting color, mirroring BindSlider.
        tile.SetUniform(uniformName, picker.Color);
    }

    // Manual button trigger — press writes the current engine time in seconds into the named
    // uniform. Shaders with a trigger_time slot replay their burst on every press.
    private void BindButton(string tilePath, string uniformName, string controlPath)
    {
        var tile = GetNodeOrNull<ShaderTile>(tilePath);
        var btn = GetNodeOrNull<Button>(controlPath);
        if (tile == null || btn == null)
        {
            GD.PushWarning($"ShaderLab2: cannot bind button — tile='{tilePath}' control='{controlPath}'");
            return;
        }
        // Repeated presses each overwrite the uniform with a newer time.
        btn.Pressed += () =>
        {
            // Ticks are milliseconds since the engine started, divided down to seconds; for
            // example, 12345 ms becomes 12.345. That way the shader can measure elapsed time since
            // the press.
            tile.SetUniform(uniformName, (float)Time.GetTicksMsec() / 1000f);
        };
    }
}
