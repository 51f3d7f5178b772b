/*
 * Builds a test screen that plays shared visual-effect scenes on demand. _Ready looks up four
 * nodes by scene-unique name, wires the winner button, generates one button per effect variant and
 * starts an orbiting token with a trail. Most buttons go through a Spawn method that frees the
 * previous effect, instantiates the scene, sets its variant, centers it on the sprite stage via
 * MountOnToken and starts it, so only the latest such effect is tracked. The winner effect and the
 * orbit trail are tracked separately and are not cleared by FreeFx.
 */
using Godot;
using System.Collections.Generic;

namespace Calbemex;

/// <summary>Component playground — each button spawns one shared VFX.</summary>
public partial class VfxTestController : Control
{
    /// <summary>
    /// Scenes and the token texture load once, when the class is first used, and are shared by
    /// every instance.
    /// </summary>
    private static readonly PackedScene HitScene = GD.Load<PackedScene>("res://scenes/shared/hit_fx.tscn");
    private static readonly PackedScene DiceScene = GD.Load<PackedScene>("res://scenes/shared/dice_roll_fx.tscn");
    private static readonly PackedScene TrailScene = GD.Load<PackedScene>("res://scenes/shared/trail_fx.tscn");
    private static readonly PackedScene PowerScene = GD.Load<PackedScene>("res://scenes/shared/power_fx.tscn");
    private static readonly PackedScene BoardScene = GD.Load<PackedScene>("res://scenes/shared/board_event_fx.tscn");
    private static readonly PackedScene AuraScene = GD.Load<PackedScene>("res://scenes/shared/aura_fx.tscn");
    private static readonly PackedScene WinnerScene = GD.Load<PackedScene>("res://scenes/shared/winner_fx.tscn");
    private static readonly Texture2D TokenTex = GD.Load<Texture2D>("res://assets/game/ludo/token_blue_circle.png");

    private Control _spriteStage = null!;
    private Control _trailStage = null!;
    private Button _winnerBtn = null!;
    private GridContainer _buttonGrid = null!;
    /// <summary>
    /// Last effect placed by MountOnToken; FreeFx queues it for deletion before the next spawn.
    /// </summary>
    private Node? _currentFx;

    // Orbit demo.
    private Node2D? _orbitRoot;
    private TrailFx? _orbitTrail;
    /// <summary>
    /// Accumulated in radians by _Process without wrapping; Cos and Sin make the resulting position
    /// periodic.
    /// </summary>
    private float _orbitAngle;
    /// <summary>
    /// Distance in pixels from the trail stage's center.
    /// </summary>
    private const float OrbitRadius = 90f;
    /// <summary>
    /// Radians per second, so one full lap takes about 2π/1.8 ≈ 3.5 seconds.
    /// </summary>
    private const float OrbitSpeed = 1.8f;

    public override void _Ready()
    {
        _spriteStage = GetNode<Control>("%SpriteStage");
        _trailStage = GetNode<Control>("%TrailStage");
        _winnerBtn = GetNode<Button>("%WinnerBtn");
        _buttonGrid = GetNode<GridContainer>("%ButtonGrid");
        _winnerBtn.Pressed += TriggerWinner;
        BuildButtons();
        BuildOrbitDemo();
    }

    public override void _Process(double delta)
    {
        // Does nothing until BuildOrbitDemo has created the root, and while the root is outside
        // the tree.
        if (_orbitRoot is null || !_orbitRoot.IsInsideTree()) return;
        _orbitAngle += OrbitSpeed * (float)delta;
        // Recomputed each frame so the orbit stays centered if the stage is resized. Example: a
        // 400x300 stage gives center (200,150); at angle 0 the root sits at (290,150).
        var center = _trailStage.Size / 2f;
        _orbitRoot.Position = center + new Vector2(Mathf.Cos(_orbitAngle),
            Mathf.Sin(_orbitAngle)) * OrbitRadius;
    }

    private void BuildOrbitDemo()
    {
        _orbitRoot = new Node2D();
        _trailStage.AddChild(_orbitRoot);
        // The 50x50 rect is offset by half its size so the token's center sits on the orbit root's
        // origin.
        var token = new TextureRect
        {
            Texture = TokenTex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(50, 50), Position = new Vector2(-25, -25),
        };
        _orbitRoot.AddChild(token);
        // The trail is a child of the orbit root, so it follows the token's motion.
        var trail = TrailScene.Instantiate<TrailFx>();
        trail.Variant = TrailFx.TrailVariant.Normal;
        _orbitRoot.AddChild(trail);
        trail.StartTrail();
        _orbitTrail = trail;
    }

    private void BuildButtons()
    {
        // Each entry pairs a button caption with the closure it runs; a new variant button only
        // needs a new entry here.
        var items = new List<(string Label, System.Action Action)>
        {
            ("⚡ Tornado", () => SpawnPower(PowerFx.PowerVariant.Tornado)),
            ("🔄 Swap", () => SpawnPower(PowerFx.PowerVariant.Swap)),
            ("🛡 Shield", () => SpawnPower(PowerFx.PowerVariant.Shield)),
            ("🦹 Thief", () => SpawnPower(PowerFx.PowerVariant.Thief)),
            ("🎲 DblDice", () => SpawnPower(PowerFx.PowerVariant.DoubleDice)),
            ("❄ Freeze", () => SpawnPower(PowerFx.PowerVariant.Freeze)),
            ("↩ Reverse", () => SpawnPower(PowerFx.PowerVariant.Reverse)),
            ("🔥 Speed", () => SpawnPower(PowerFx.PowerVariant.SpeedBoost)),
            ("🧊 Frozen", () => SpawnAura(AuraFx.AuraVariant.Frozen)),
            ("🔥 Flame", () => SpawnAura(AuraFx.AuraVariant.Flame)),
            ("💠 ShieldAura", () => SpawnAura(AuraFx.AuraVariant.ShieldAura)),
            ("🌀 Tornado+", () => SpawnAura(AuraFx.AuraVariant.TornadoAura)),
            ("💥 Hit:Ludo", () => SpawnHit(HitFx.HitVariant.Capture)),
            ("💥 Hit:BG", () => SpawnHit(HitFx.HitVariant.Bead)),
            ("🎲 Dice", () => SpawnDice(DiceRollFx.DiceVariant.Normal)),
            ("⭐ Lucky", () => SpawnDice(DiceRollFx.DiceVariant.Lucky)),
            ("〰 Trail", () => SwapOrbitTrail(TrailFx.TrailVariant.Normal)),
            ("⚡ SpeedTrail", () => SwapOrbitTrail(TrailFx.TrailVariant.SpeedBoost)),
            ("🐍 Snake", () => SpawnBoard(BoardEventFx.BoardVariant.SnakeBite)),
            ("🪜 Ladder", () => SpawnBoard(BoardEventFx.BoardVariant.LadderClimb)),
        };
        foreach (var (label, action) in items)
        {
            var b = new Button { Text = label, CustomMinimumSize = new Vector2(120, 44) };
            b.Pressed += action;
            _buttonGrid.AddChild(b);
        }
    }

    private void SpawnHit(HitFx.HitVariant variant)
    {
        FreeFx();
        var fx = HitScene.Instantiate<HitFx>();
        fx.Variant = variant;
        MountOnToken(fx);
        fx.Play();
    }

    private void SpawnDice(DiceRollFx.DiceVariant variant)
    {
        FreeFx();
        var fx = DiceScene.Instantiate<DiceRollFx>();
        fx.Variant = variant;
        MountOnToken(fx);
        fx.Play();
    }

    private void SpawnPower(PowerFx.PowerVariant variant)
    {
        FreeFx();
        var fx = PowerScene.Instantiate<PowerFx>();
        fx.Variant = variant;
        MountOnToken(fx);
        fx.Play();
    }

    private void SpawnBoard(BoardEventFx.BoardVariant variant)
    {
        FreeFx();
        var fx = BoardScene.Instantiate<BoardEventFx>();
        fx.Variant = variant;
        MountOnToken(fx);
        fx.Play();
    }

    private void SpawnAura(AuraFx.AuraVariant variant)
    {
        FreeFx();
        var fx = AuraScene.Instantiate<AuraFx>();
        fx.Variant = variant;
        MountOnToken(fx);
        // Auras start with StartAura rather than Play, unlike the other spawned effects.
        fx.StartAura();
    }

    private void TriggerWinner()
    {
        // Not stored in _currentFx, so repeated presses stack winner effects and later spawns
        // leave them in place.
        var fx = WinnerScene.Instantiate<WinnerFx>();
        AddChild(fx);
        // Horizontally centered on this control, at its top edge.
        fx.Position = new Vector2(Size.X / 2f, 0f);
        fx.Play();
    }

    private void SwapOrbitTrail(TrailFx.TrailVariant variant)
    {
        // QueueFree defers deletion to the end of the frame; the old trail is replaced by a new
        // instance rather than restyled in place.
        _orbitTrail?.QueueFree();
        var fx = TrailScene.Instantiate<TrailFx>();
        fx.Variant = variant;
        _orbitRoot?.AddChild(fx);
        fx.StartTrail();
        _orbitTrail = fx;
    }

    /// <summary>
    /// Callers set the variant before this call and start playback after it, so the effect is in
    /// the tree and positioned before it plays.
    /// </summary>
    private void MountOnToken(Node2D fx)
    {
        _spriteStage.AddChild(fx);
        // Centered once at mount time; the effect does not follow later resizes of the stage.
        fx.Position = _spriteStage.Size / 2f;
        _currentFx = fx;
    }

    private void FreeFx()
    {
        // The first spawn has nothing to free. Clearing the field keeps the next call from acting
        // on a node already queued for deletion.
        _currentFx?.QueueFree();
        _currentFx = null;
    }
}
