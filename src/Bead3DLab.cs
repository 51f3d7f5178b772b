/*
 * Builds a Godot 3D scene entirely in code: environment, lights, camera, a textured board quad,
 * eight orbs, a pipped die and four ludo tokens, plus a 2D control panel whose widgets write
 * straight into this node's fields. _Ready builds the pieces in a fixed order, then SetLudoMode
 * picks which meshes are visible and swaps the board's texture and size. Each frame _Process
 * either walks the tokens along a precomputed UV loop or spins the orbs and die, then refreshes an
 * FPS/draw-call label. Tweens animate die rolls, and Grab saves the viewport to PNG once the frame
 * has been drawn.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

namespace Calbemex;

/// <summary>
/// Bead/Ludo Lab — real 3D prototype. Toggle between the dice-rolling bead setup and a
/// mini-ludo board: a top-down ludo board panel, orbs as tokens and a looping of tokens
/// around the track.
/// </summary>
public partial class Bead3DLab : Node3D
{
    /// <summary>
    /// Loaded when the class is first used; BoardTex's aspect ratio also sets the board's height in
    /// dice mode.
    /// </summary>
    private static readonly Texture2D BoardTex = GD.Load<Texture2D>("res://assets/dev/graphics_lab/board_marble.png");
    private static readonly Texture2D LudoTopTex = GD.Load<Texture2D>("res://assets/dev/graphics_lab/ludo_top.png");
    /// <summary>
    /// Four colors shared by orbs and tokens, indexed with modulo so any count of either wraps
    /// around the palette.
    /// </summary>
    private static readonly Color[] OrbColors =
    {
        new(0.55f, 0.8f, 0.95f), new(0.98f, 0.72f, 0.8f),
        new(0.72f, 0.93f, 0.78f), new(0.98f, 0.86f, 0.55f),
    };
    private const int LudoTokenCount = 4;

    private Camera3D _camera;
    private DirectionalLight3D _key;
    private Node3D _die;
    private Label _perf;
    private readonly List<MeshInstance3D> _orbs = new();
    private readonly List<StandardMaterial3D> _orbMats = new();
    private MeshInstance3D _boardNode;
    private QuadMesh _boardMesh;
    private StandardMaterial3D _boardMat;
    private readonly List<MeshInstance3D> _tokens = new();
    /// <summary>
    /// Each token's position in path-step units: the integer part picks a step and the fraction is
    /// progress toward the next. It grows without bound and is wrapped only when read in
    /// AnimateTokens.
    /// </summary>
    private readonly float[] _tokenPos = new float[LudoTokenCount];
    private bool _ludoMode;
    /// <summary>
    /// Token speed in path steps per second; 0 freezes the tokens in place.
    /// </summary>
    private float _ludoSpeed = 2.2f;
    /// <summary>
    /// Side of the square board in ludo mode, also used by QuadWorld to scale UVs and by
    /// UpdateCamera as a distance.
    /// </summary>
    private const float LudoBoardW = 11f;
    /// <summary>
    /// Lift that rests a token on the board: sphere radius 0.5 times the 0.84 token scale gives
    /// 0.42.
    /// </summary>
    private const float TokenRadius = 0.42f;

    /// <summary>
    /// One sphere mesh is shared by every orb and token; each instance differs only by its
    /// MaterialOverride.
    /// </summary>
    private readonly SphereMesh _sphereMesh = new() { Radius = 0.5f, Height = 1f, RadialSegments = 48, Rings = 24 };
    private readonly CylinderMesh _pipMesh = new() { TopRadius = 0.13f, BottomRadius = 0.13f, Height = 0.05f, RadialSegments = 18 };

    private bool _idleSpin = true;
    private float _spinSpeed = 0.5f;
    /// <summary>
    /// Blend factor from 0 to 1 between a low, distant camera and a high, close one (see
    /// UpdateCamera).
    /// </summary>
    private float _camPitch = 0.58f;
    private float _lightEnergy = 1.05f;
    private float _roughness = 0.16f;
    /// <summary>
    /// True while a roll tween runs; blocks a second roll and pauses the die's idle spin.
    /// </summary>
    private bool _rolling;
    private float _elapsed;
    private const float DieSize = 1.7f;
    private VBoxContainer _vbox;

    // Ludo track in board UVs: 12 waypoints, each split into two equal steps,
    // looping seamlessly from the last step back to the first via modulo.
    private static readonly Vector2[] LudoPath = BuildLudoPath();

    public override void _Ready()
    {
        // Order matters: BuildWorld creates the camera UpdateCamera needs, SetLudoMode touches the
        // board, orbs, die and tokens so they must exist first, and BuildUi reads _ludoMode so its
        // toggle starts in the matching state.
        BuildWorld();
        BuildBoard();
        BuildOrbs();
        BuildDie();
        BuildTokens();
        SetLudoMode(true); // starts in the mini-ludo demo; toggle off for the dice-roll setup
        BuildUi();
        _camera.MakeCurrent();
        // Started without awaiting, so _Ready returns at once and the two timed screenshots follow
        // later.
        AutoGrab();
    }

    // --- 3D scene building ---

    private void BuildWorld()
    {
        // Flat colored background with a dim colored ambient term; the key light supplies most
        // shading.
        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.86f, 0.85f, 0.9f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.8f, 0.82f, 0.9f),
            AmbientLightEnergy = 0.28f,
        };
        AddChild(new WorldEnvironment { Environment = env });

        _camera = new Camera3D { Fov = 50f };
        AddChild(_camera);
        // Places the camera with the default _camPitch of 0.58 before any slider moves.
        UpdateCamera();

        _key = new DirectionalLight3D
        {
            LightEnergy = _lightEnergy,
            LightColor = new Color(1f, 0.97f, 0.9f),
            ShadowEnabled = true,
        };
        _key.RotationDegrees = new Vector3(-52f, -34f, 0f);
        AddChild(_key);

        var back = new OmniLight3D
        {
            LightEnergy = 0.25f,
            LightColor = new Color(0.8f, 0.86f, 1f),
            OmniRange = 30f,
            Position = new Vector3(-6f, 7f, -4f),
        };
        AddChild(back);
    }

    private void BuildBoard()
    {
        float w = 13f;
        // Height keeps the texture's aspect: a texture twice as wide as tall gives a 13 by 6.5
        // quad.
        float h = w * (BoardTex.GetHeight() / (float)BoardTex.GetWidth());
        _boardMesh = new QuadMesh { Size = new Vector2(w, h) };
        _boardMat = new StandardMaterial3D
        {
            AlbedoTexture = BoardTex,
            AlbedoColor = new Color(0.88f, 0.88f, 0.9f),
            Transparency = BaseMaterial3D.TransparencyEnum.Disabled,
            Metallic = 0f,
            Roughness = 0.7f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        _boardNode = new MeshInstance3D { Mesh = _boardMesh, MaterialOverride = _boardMat };
        // A QuadMesh faces +Z; -90° about X lays it flat facing up, and puts its UV v=0 edge
        // toward -Z, matching QuadWorld. Culling is off so the quad also shows from below.
        _boardNode.RotationDegrees = new Vector3(-90f, 0f, 0f);
        AddChild(_boardNode);
    }

    private void BuildTokens()
    {
        for (int i = 0; i < LudoTokenCount; i++)
        {
            var mat = new StandardMaterial3D
            {
                AlbedoColor = OrbColors[i % OrbColors.Length],
                Transparency = BaseMaterial3D.TransparencyEnum.Disabled,
                Metallic = 0.15f,
                Roughness = _roughness,
                RimEnabled = true,
                Rim = 0.5f,
                RimTint = 0.3f,
            };
            // Tokens start hidden; SetLudoMode makes them visible.
            var node = new MeshInstance3D { Mesh = _sphereMesh, MaterialOverride = mat, Visible = false };
            node.Scale = Vector3.One * 0.84f;
            AddChild(node);
            _tokens.Add(node);
            // Spreads tokens evenly over the 24 path steps: 24 / 4 = 6, so they start at 0, 6, 12
            // and 18.
            _tokenPos[i] = i * (LudoPath.Length / (float)LudoTokenCount);
        }
    }

    /// <summary>Hand-laid 12-waypoint ludo loop (two equal steps between waypoints), in UV space.</summary>
    private static Vector2[] BuildLudoPath()
    {
        // In UV units: inner is the half-width of the cross's arms about the center, outer the
        // inset of the arm ends from the board edge.
        const float inner = 0.115f;
        const float outer = 0.165f;
        // The waypoints trace the outline of a plus shape, moving right along the top arm, then
        // down, around each arm in turn and back up to the start.
        Vector2[] waypoints =
        {
            new(0.5f - inner, outer), new(0.5f + inner, outer),
            new(0.5f + inner, 0.5f - inner), new(1f - outer, 0.5f - inner),
            new(1f - outer, 0.5f + inner),
            new(0.5f + inner, 0.5f + inner), new(0.5f + inner, 1f - outer),
            new(0.5f - inner, 1f - outer),
            new(0.5f - inner, 0.5f + inner),
            new(outer, 0.5f + inner), new(outer, 0.5f - inner),
            new(0.5f - inner, 0.5f - inner),
        };
        var steps = new List<Vector2>();
        for (int i = 0; i < waypoints.Length; i++)
            for (int j = 0; j < 2; j++) // 2 equal steps per waypoint = 24 total
                steps.Add(waypoints[i].Lerp(waypoints[(i + 1) % waypoints.Length], j / 2f));
        return steps.ToArray();
    }

    /// <summary>Quad-local position of a UV cell on the board plane.</summary>
    private static Vector3 QuadWorld(Vector2 uv)
    {
        // Maps UV 0..1 to -5.5..5.5 on X and Z at height 0, so UV (0.5, 0.5) is the board center
        // at the origin.
        return new Vector3((uv.X - 0.5f) * LudoBoardW, 0f, (uv.Y - 0.5f) * LudoBoardW);
    }

    private void SetLudoMode(bool on)
    {
        _ludoMode = on;
        foreach (var orb in _orbs)
            orb.Visible = !on;
        // Only visibility changes; hidden nodes keep their transforms, and _Process skips
        // animating whichever set is hidden.
        _die.Visible = !on;
        foreach (var token in _tokens)
            token.Visible = on;
        if (on)
        {
            // The board turns square so its texture lines up with the same LudoBoardW scale
            // QuadWorld uses.
            _boardMesh.Size = new Vector2(LudoBoardW, LudoBoardW);
            _boardMat.AlbedoTexture = LudoTopTex;
            _boardMat.AlbedoColor = Colors.White;
        }
        else
        {
            // Restores the size BuildBoard computed, from the same aspect formula.
            _boardMesh.Size = new Vector2(13f, 13f * (BoardTex.GetHeight() / (float)BoardTex.GetWidth()));
            _boardMat.AlbedoTexture = BoardTex;
            _boardMat.AlbedoColor = new Color(0.88f, 0.88f, 0.9f);
        }
    }

    private void BuildOrbs()
    {
        // Y of 0.5 equals the sphere radius, so each orb rests on the board surface.
        var positions = new[]
        {
            new Vector3(-4.0f, 0.5f, -1.6f), new Vector3(-2.4f, 0.5f, 1.4f),
            new Vector3(-0.8f, 0.5f, -2.2f), new Vector3(0.9f, 0.5f, 1.9f),
            new Vector3(2.6f, 0.5f, -1.0f), new Vector3(4.1f, 0.5f, 1.2f),
            new Vector3(-3.0f, 0.5f, 2.6f), new Vector3(3.2f, 0.5f, 2.8f),
        };
        for (int i = 0; i < positions.Length; i++)
        {
            var mat = new StandardMaterial3D
            {
                AlbedoColor = OrbColors[i % OrbColors.Length],
                Transparency = BaseMaterial3D.TransparencyEnum.Disabled,
                Metallic = 0.15f,
                Roughness = _roughness,
                RimEnabled = true,
                Rim = 0.5f,
                RimTint = 0.3f,
            };
            var node = new MeshInstance3D { Mesh = _sphereMesh, MaterialOverride = mat, Position = positions[i] };
            AddChild(node);
            _orbs.Add(node);
            // Only orb materials are kept here, so the roughness slider reaches orbs and not
            // tokens.
            _orbMats.Add(mat);
        }
    }

    private void BuildDie()
    {
        // Raised half its size so the die's bottom face sits on y = 0.
        _die = new Node3D { Position = new Vector3(0, DieSize * 0.5f, 0) };
        AddChild(_die);

        var diceMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.98f, 0.95f, 0.86f),
            Transparency = BaseMaterial3D.TransparencyEnum.Disabled,
            Metallic = 0.05f,
            Roughness = 0.35f,
        };
        var body = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(DieSize, DieSize, DieSize) },
            MaterialOverride = diceMat,
        };
        _die.AddChild(body);

        var pipMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.86f, 0.66f, 0.22f),
            Transparency = BaseMaterial3D.TransparencyEnum.Disabled,
            Metallic = 0.2f,
            Roughness = 0.4f,
        };
        // Each face's outward normal with its pip count; opposite faces sum to 7.
        var faces = new[]
        {
            (new Vector3(0, 1, 0), 1),   (new Vector3(0, -1, 0), 6),
            (new Vector3(1, 0, 0), 2),   (new Vector3(-1, 0, 0), 5),
            (new Vector3(0, 0, 1), 3),   (new Vector3(0, 0, -1), 4),
        };
        foreach (var (faceDir, value) in faces)
        {
            Vector3 tangent, bitangent;
            // Chooses two axes lying in the face plane, perpendicular to its normal, along which
            // pips are laid out.
            if (Mathf.Abs(faceDir.Y) > 0.5f)
            {
                tangent = Vector3.Right;
                bitangent = Vector3.Back;
            }
            else if (Mathf.Abs(faceDir.X) > 0.5f)
            {
                tangent = Vector3.Back;
                bitangent = Vector3.Up;
            }
            else
            {
                tangent = Vector3.Right;
                bitangent = Vector3.Up;
            }
            foreach (var uv in PipPattern(value))
            {
                // Pip grid coordinates in -1..1 are scaled by 0.442, and 0.015 beyond the
                // half-size sets the disc just outside the face. Example: the single top pip lands
                // at (0, 0.865, 0).
                Vector3 pos = faceDir * (DieSize * 0.5f + 0.015f) + (tangent * uv.X + bitangent * uv.Y) * 0.442f;
                var pip = new MeshInstance3D
                {
                    Mesh = _pipMesh,
                    MaterialOverride = pipMat,
                    Transform = new Transform3D(new Basis(tangent, faceDir, bitangent), pos),
                };
                _die.AddChild(pip);
            }
        }
    }

    /// <summary>
    /// Pip layouts on a 3x3 grid of -1, 0, 1; any count outside 1..6 yields no pips.
    /// </summary>
    private static List<Vector2> PipPattern(int n)
    {
        return n switch
        {
            1 => new List<Vector2> { new(0, 0) },
            2 => new List<Vector2> { new(-1, -1), new(1, 1) },
            3 => new List<Vector2> { new(-1, -1), new(0, 0), new(1, 1) },
            4 => new List<Vector2> { new(-1, -1), new(-1, 1), new(1, -1), new(1, 1) },
            5 => new List<Vector2> { new(-1, -1), new(-1, 1), new(0, 0), new(1, -1), new(1, 1) },
            6 => new List<Vector2> { new(-1, -1), new(-1, 0), new(-1, 1), new(1, -1), new(1, 0), new(1, 1) },
            _ => new List<Vector2>(),
        };
    }

    // --- UI overlay (2D) ---

    private void BuildUi()
    {
        // A separate canvas layer draws the panel over the 3D view.
        var canvas = new CanvasLayer { Layer = 1 };
        AddChild(canvas);

        var panel = new PanelContainer();
        panel.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        panel.AnchorLeft = 1f;
        panel.AnchorRight = 1f;
        // With both anchors at the right edge, these offsets make the panel 332 px wide, 8 px in
        // from the top right corner.
        panel.OffsetLeft = -340;
        panel.OffsetRight = -8;
        panel.OffsetTop = 8;
        canvas.AddChild(panel);

        // Horizontal scrolling is off so the panel scrolls only vertically.
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(330, 0), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        panel.AddChild(scroll);

        _vbox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _vbox.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_vbox);

        AddTitle("Bead Lab — Real 3D");
        AddToggle("Mini-ludo demo", _ludoMode, v => SetLudoMode(v));
        // Despite its label, this slider sets the token speed in ludo mode.
        AddSlider("Bead speed", 0f, 6f, _ludoSpeed, 0.1f, v => _ludoSpeed = (float)v);
        AddButton("🎲  Roll die", () => RollDie());
        AddToggle("Idle spin", _idleSpin, v => _idleSpin = v);
        AddSlider("Spin speed", 0f, 2f, _spinSpeed, 0.01f, v => _spinSpeed = (float)v);
        AddSlider("Camera angle", 0f, 1f, _camPitch, 0.01f, v => { _camPitch = (float)v; UpdateCamera(); });
        AddSlider("Light energy", 0f, 4f, _lightEnergy, 0.01f, v => { _lightEnergy = (float)v; _key.LightEnergy = _lightEnergy; });
        // Pushes the new roughness into every stored orb material right away.
        AddSlider("Orb roughness", 0.02f, 1f, _roughness, 0.01f, v => { _roughness = (float)v; foreach (var m in _orbMats) m.Roughness = _roughness; });
        AddButton("📸  Screenshot", () => Grab("/tmp/bead3d_lab.png"));

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_top", 10);
        _perf = new Label { Text = "FPS: --" };
        _perf.AddThemeFontSizeOverride("font_size", 13);
        margin.AddChild(_perf);
        _vbox.AddChild(margin);
    }

    private void UpdateCamera()
    {
        // Pitch 0 gives height 4.5 and depth 11, pitch 1 gives height 11 and depth 5.5; the
        // default 0.58 gives about 8.27 and 7.81.
        float height = Mathf.Lerp(4.5f, LudoBoardW, _camPitch);
        float depthOffset = Mathf.Lerp(LudoBoardW, 5.5f, _camPitch);
        _camera.Position = new Vector3(0, height, depthOffset);
        // Aims just above the board center, whatever the pitch.
        _camera.LookAtFromPosition(_camera.Position, new Vector3(0, 0.4f, 0), Vector3.Up);
    }

    public override void _Process(double delta)
    {
        _elapsed += (float)delta;
        // Ludo mode takes precedence: the idle-spin toggle has no effect while it is on.
        if (_ludoMode)
        {
            AnimateTokens((float)delta);
        }
        else if (_idleSpin)
        {
            float step = (float)delta * _spinSpeed;
            foreach (var orb in _orbs)
                orb.RotateY(step);
            if (!_rolling)
                _die.RotateY(step * 0.6f);
        }
        double fps = Performance.GetMonitor(Performance.Monitor.TimeFps);
        double draw = Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
        _perf.Text = $"FPS: {fps:F0}    Draw Calls: {draw:F0}";
    }

    private void AnimateTokens(float delta)
    {
        int n = LudoPath.Length;
        for (int i = 0; i < _tokens.Count; i++)
        {
            _tokenPos[i] += delta * _ludoSpeed;
            // PosMod keeps the cycle in [0, n) however large the position grows. Example: 25.3
            // with n = 24 gives cycle 1.3, step 1, fraction 0.3.
            float cycle = Mathf.PosMod(_tokenPos[i], n);
            int seg = (int)Mathf.Floor(cycle);
            float frac = cycle - seg;
            // The modulo wraps step 23 toward step 0 so the loop has no seam.
            Vector2 uv = LudoPath[seg].Lerp(LudoPath[(seg + 1) % n], frac);
            float hop = Mathf.Sin(frac * Mathf.Pi) * 0.5f; // little hop mid-step, landing flat at cell edges
            _tokens[i].Position = QuadWorld(uv) + new Vector3(0, TokenRadius + hop, 0);
        }
    }

    private void RollDie()
    {
        // Clicks during a roll are ignored rather than queued.
        if (_rolling) return;
        _rolling = true;
        var rng = new RandomNumberGenerator();
        rng.Randomize();
        // Random final orientation in whole quarter turns per axis.
        Vector3 targetRot = new Vector3(
            Mathf.DegToRad(90 * rng.RandiRange(2, 5)),
            Mathf.DegToRad(90 * rng.RandiRange(2, 5)),
            Mathf.DegToRad(90 * rng.RandiRange(1, 3)));
        // Rotation eases out over 0.9 s. The separate hop tween runs at the same time: 0.35 s up
        // to 2.25, then 0.55 s bouncing back to rest height, also 0.9 s in all.
        var rollTween = CreateTween().SetParallel(false);
        rollTween.TweenProperty(_die, "rotation", targetRot, 0.9)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);

        var hopTween = CreateTween();
        hopTween.TweenProperty(_die, "position:y", 2.25f, 0.35)
            .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        hopTween.TweenProperty(_die, "position:y", DieSize * 0.5f, 0.55)
            .SetTrans(Tween.TransitionType.Bounce).SetEase(Tween.EaseType.Out);

        // Only the rotation tween clears the flag; the hop tween finishes at the same moment.
        rollTween.Finished += () => { _rolling = false; };
    }

    // --- UI helpers ---

    private HBoxContainer Row(string label)
    {
        // Builds a labeled row inside a margin and appends it to _vbox, so _vbox must exist; the
        // caller adds its control to the returned row.
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var lab = new Label { Text = label, CustomMinimumSize = new Vector2(130, 0) };
        lab.AddThemeFontSizeOverride("font_size", 13);
        row.AddChild(lab);
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddChild(row);
        _vbox.AddChild(margin);
        return row;
    }

    private void AddTitle(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", 20);
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_top", 10);
        margin.AddThemeConstantOverride("margin_right", 12);
        margin.AddChild(label);
        _vbox.AddChild(margin);
        _vbox.AddChild(new HSeparator());
    }

    private void AddSlider(string label, float min, float max, double val, float step, System.Action<double> onChange)
    {
        var row = Row(label);
        // Value is set before ValueChanged is subscribed, so the initial value never fires the
        // callback.
        var s = new HSlider { MinValue = min, MaxValue = max, Step = step, Value = val, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 20) };
        s.ValueChanged += v => onChange(v);
        row.AddChild(s);
    }

    private void AddToggle(string label, bool val, System.Action<bool> onChange)
    {
        var row = Row(label);
        // Likewise ButtonPressed is set before Toggled is subscribed.
        var c = new CheckButton { ButtonPressed = val };
        c.Toggled += on => onChange(on);
        row.AddChild(c);
    }

    private void AddButton(string label, System.Action onPressed)
    {
        var btn = new Button { Text = label };
        btn.Pressed += () => onPressed();
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddChild(btn);
        _vbox.AddChild(margin);
    }

    public override void _UnhandledInput(InputEvent ev)
    {
        // Same file as the panel's screenshot button; the save completes later without blocking
        // input handling.
        if (ev is InputEventKey k && k.Pressed && k.Keycode == Key.F12)
            Grab("/tmp/bead3d_lab.png");
    }

    private async Task AutoGrab()
    {
        // Waits 1.3 s after startup for the first shot, then 2 s more for a second file.
        await ToSignal(GetTree().CreateTimer(1.3), SceneTreeTimer.SignalName.Timeout);
        await Grab("/tmp/bead3d_lab.png");
        await ToSignal(GetTree().CreateTimer(2.0), SceneTreeTimer.SignalName.Timeout);
        await Grab("/tmp/bead3d_lab_b.png");
    }

    private async Task Grab(string path)
    {
        // Waits for a process frame and then two post-draw signals so the viewport texture holds a
        // fully rendered frame with the latest changes.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("[bead3d_lab] saved " + path);
    }
}
