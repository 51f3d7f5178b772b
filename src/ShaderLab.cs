/*
 * Resolves shader tiles and sidebar controls by fixed node paths, then binds each control to one
 * named uniform on one tile. Each binding also pushes the control's current value right away, so
 * the tiles match the sidebar from the start. A header toggle swaps the texture on every
 * TextureRect in the "shader_subjects" group between two textures. Each frame, a performance label
 * shows FPS, draw calls and objects. A missing node only skips its own binding or feature, with at
 * most a warning.
 */
using Godot;

namespace Calbemex;

/// <summary>
/// Shader sandbox wired to ShaderTile. UI controls are resolved by NodePath in code
/// and bound to the tiles' shader uniforms.
/// </summary>
[ScriptPath( "res://scripts/dev/ShaderLab.cs" )]
public partial class ShaderLab : Control
{
    /// <summary>
    /// Static fields are loaded once for the type and shared by every instance, so a later toggle
    /// click only picks one of them and never loads from disk.
    /// </summary>
    private static readonly Texture2D IconTex   = GD.Load<Texture2D>( "res://assets/branding/icon.png" );
    private static readonly Texture2D AvatarTex = GD.Load<Texture2D>( "res://assets/ui/avatar/composites/full--female--toothy_grin--hoodie_white@512.png" );

    /// <summary>
    /// Stays null if the label path does not resolve; _Process then returns at once every frame.
    /// </summary>
    private Label? _perfLabel;

    public override void _Ready()
    {
        // GetNodeOrNull returns null for a wrong path instead of raising an error, so a renamed
        // label only turns off the readout.
        _perfLabel = GetNodeOrNull<Label>( "HSplit/Sidebar/Scroll/VBox/PerfLabel" );

        // Glow
        BindColor       ( "HSplit/Left/LeftMargin/LeftVBox/Grid/GlowTile", "pulse_color",     "HSplit/Sidebar/Scroll/VBox/GlowSection/ColorRow/Picker" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/GlowTile", "pulse_speed",     "HSplit/Sidebar/Scroll/VBox/GlowSection/SpeedRow/Slider" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/GlowTile", "pulse_intensity", "HSplit/Sidebar/Scroll/VBox/GlowSection/IntensityRow/Slider" );

        // Gradient
        BindColor       ( "HSplit/Left/LeftMargin/LeftVBox/Grid/GradientTile", "color_a",      "HSplit/Sidebar/Scroll/VBox/GradientSection/ColorARow/Picker" );
        BindColor       ( "HSplit/Left/LeftMargin/LeftVBox/Grid/GradientTile", "color_b",      "HSplit/Sidebar/Scroll/VBox/GradientSection/ColorBRow/Picker" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/GradientTile", "angle",        "HSplit/Sidebar/Scroll/VBox/GradientSection/AngleRow/Slider" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/GradientTile", "scroll_speed", "HSplit/Sidebar/Scroll/VBox/GradientSection/SpeedRow/Slider" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/GradientTile", "tint_strength","HSplit/Sidebar/Scroll/VBox/GradientSection/TintRow/Slider" );

        // Outline
        BindColor       ( "HSplit/Left/LeftMargin/LeftVBox/Grid/OutlineTile", "outline_color",         "HSplit/Sidebar/Scroll/VBox/OutlineSection/ColorRow/Picker" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/OutlineTile", "outline_thickness_px",  "HSplit/Sidebar/Scroll/VBox/OutlineSection/ThicknessRow/Slider" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/OutlineTile", "padding",               "HSplit/Sidebar/Scroll/VBox/OutlineSection/PaddingRow/Slider" );

        // Holographic
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/HoloTile", "rarity",             "HSplit/Sidebar/Scroll/VBox/HoloSection/RarityRow/Slider" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/HoloTile", "band_width",         "HSplit/Sidebar/Scroll/VBox/HoloSection/BandRow/Slider" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/HoloTile", "chromatic_strength", "HSplit/Sidebar/Scroll/VBox/HoloSection/ChromaRow/Slider" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/HoloTile", "sweep_speed",        "HSplit/Sidebar/Scroll/VBox/HoloSection/SpeedRow/Slider" );

        // Dissolve
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/DissolveTile", "threshold",   "HSplit/Sidebar/Scroll/VBox/DissolveSection/ThresholdRow/Slider" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/DissolveTile", "edge_width",  "HSplit/Sidebar/Scroll/VBox/DissolveSection/EdgeWidthRow/Slider" );
        BindColor       ( "HSplit/Left/LeftMargin/LeftVBox/Grid/DissolveTile", "edge_color",  "HSplit/Sidebar/Scroll/VBox/DissolveSection/EdgeColorRow/Picker" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/DissolveTile", "noise_scale", "HSplit/Sidebar/Scroll/VBox/DissolveSection/NoiseScaleRow/Slider" );

        // Vignette
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/VignetteTile", "vignette_strength", "HSplit/Sidebar/Scroll/VBox/VignetteSection/StrengthRow/Slider" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/VignetteTile", "vignette_radius",   "HSplit/Sidebar/Scroll/VBox/VignetteSection/RadiusRow/Slider" );
        BindSlider      ( "HSplit/Left/LeftMargin/LeftVBox/Grid/VignetteTile", "vignette_softness", "HSplit/Sidebar/Scroll/VBox/VignetteSection/SoftnessRow/Slider" );
        BindColor       ( "HSplit/Left/LeftMargin/LeftVBox/Grid/VignetteTile", "vignette_color",    "HSplit/Sidebar/Scroll/VBox/VignetteSection/ColorRow/Picker" );

        // Subject image swap (project icon <-> avatar composite). Every node in the
        // "shader_subjects" group picks up the new texture, so a single toggle
        // re-skins all tiles at once.
        CheckButton? imageToggle = GetNodeOrNull<CheckButton>( "HSplit/Left/LeftMargin/LeftVBox/Header/ImageToggle" );
        // Without the toggle no handler is attached and the tiles keep the scene's textures; the
        // toggle's starting state is never applied here, only later changes.
        if ( imageToggle != null )
            imageToggle.Toggled += ( bool useAvatar ) => SwapSubjectTexture( useAvatar ? AvatarTex : IconTex );
    }

    private void SwapSubjectTexture( Texture2D tex )
    {
        // Searches the whole scene tree's group, not just this node's children; members that are
        // not TextureRect are skipped without a warning.
        foreach ( Node node in GetTree().GetNodesInGroup( "shader_subjects" ) )
            if ( node is TextureRect tr ) tr.Texture = tex;
    }

    public override void _Process( double delta )
    {
        // Skips reading the three monitors when there is nowhere to show them.
        if ( _perfLabel == null ) return;
        // The values are read fresh each frame; the F0 format rounds to whole numbers, so 59.6 FPS
        // shows as 60.
        double fps   = Performance.GetMonitor( Performance.Monitor.TimeFps );
        double draws = Performance.GetMonitor( Performance.Monitor.RenderTotalDrawCallsInFrame );
        double objs  = Performance.GetMonitor( Performance.Monitor.RenderTotalObjectsInFrame );
        _perfLabel.Text = $"FPS: {fps:F0}   Draw Calls: {draws:F0}   Objects: {objs:F0}";
    }

    // --- Binding helpers ---
    private void BindSlider( string tilePath, string uniformName, string controlPath )
    {
        // Typed as Range, so any Range-based control can drive the uniform, not only a Slider.
        ShaderTile? tile = GetNodeOrNull<ShaderTile>( tilePath );
        Range?      ctrl = GetNodeOrNull<Range>( controlPath );
        // A bad path on either side skips this one binding with a warning, and the other bindings
        // still go ahead.
        if ( tile == null || ctrl == null )
        {
            GD.PushWarning( $"ShaderLab: cannot bind slider — tile='{tilePath}' control='{controlPath}'" );
            return;
        }
        // Range values are double, so they are cast to float for the uniform; the lambda captures
        // this call's tile and uniformName, so each binding keeps its own target.
        ctrl.ValueChanged += ( double v ) => tile.SetUniform( uniformName, (float)v );
        // Pushes the starting value at once so the tile matches the control before any
        // ValueChanged event arrives.
        tile.SetUniform( uniformName, (float)ctrl.Value );
    }

    private void BindColor( string tilePath, string uniformName, string controlPath )
    {
        // Same pattern as BindSlider, but the control must be a ColorPickerButton and the uniform
        // gets a Color.
        ShaderTile?         tile = GetNodeOrNull<ShaderTile>( tilePath );
        ColorPickerButton?  ctrl = GetNodeOrNull<ColorPickerButton>( controlPath );
        if ( tile == null || ctrl == null )
        {
            GD.PushWarning( $"ShaderLab: cannot bind color — tile='{tilePath}' control='{controlPath}'" );
            return;
        }
        // Fires for each color change the picker reports, so the tile follows the picker as the
        // user edits.
        ctrl.ColorChanged += ( Color c ) => tile.SetUniform( uniformName, c );
        // Sets the tile from the picker's current color, so both agree before any ColorChanged
        // event arrives.
        tile.SetUniform( uniformName, ctrl.Color );
    }
}
