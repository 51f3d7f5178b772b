/*
 * Builds one button per entry in a static effect table; pressing a button loads that entry's
 * texture, creates a PixelFx at the centre of the stage and plays it. Only the latest effect is
 * tracked: each press queues the previous one for freeing, and a TreeExiting handler clears the
 * tracked reference once that instance leaves the tree.
 */
using Godot;
using System.Collections.Generic;

namespace Calbemex;

/// <summary>
/// VFX Test 2 — a grid of buttons that each play a sprite-sheet effect in the centre of the stage.
/// </summary>
public partial class VfxTest2Controller : Control
{
    private Control      _spriteStage = null!;
    private GridContainer _buttonGrid = null!;
    private PixelFx?     _currentFx;

    /// <summary>
    /// Each name becomes button text, and the numbers go unchanged to PixelFx.Setup; Fps is 18
    /// unless an entry gives its own, as the 24 here does.
    /// </summary>
    private static readonly List<(string Name, FxDef Def)> Effects = new()
    {
        ("💥 Explosion",   new FxDef("res://assets/ui/vfx/gigapack/explosions/epic_explosion_001_large_orange/spritesheet.png",    128, 128, 13)),
        ("✨ Sparkle",      new FxDef("res://assets/ui/vfx/gigapack/magic_bursts/round_sparkle_burst_001_large_blue/spritesheet.png", 64,  64,
        14)),
        ("💫 Impact",      new FxDef("res://assets/ui/vfx/gigapack/impacts/symmetrical_impact_001_large_yellow/spritesheet.png",    96,  96,   7)),
        ("⚡ Lightning",   new FxDef("res://assets/ui/vfx/gigapack/lightning/lightning_burst_001_large_violet/spritesheet.png",     64,  64,   8)),
        ("🔬 Sci-fi",      new FxDef("res://assets/ui/vfx/gigapack/scifi/scifi_spark_burst_001_large_yellow/spritesheet.png",      128, 128, 12)),
        ("✅ Success",     new FxDef("res://assets/ui/vfx/gigapack/symbols/symbol_success_001_large_green/spritesheet.png",          80,  80,  60, 24f)),
        ("💚 Heal Spell",  new FxDef("res://assets/ui/vfx/gigapack/fantasy_spells/spell_heal_001_large_red/spritesheet.png",       128, 128, 16)),
        ("💨 Smoke",       new FxDef("res://assets/ui/vfx/gigapack/smoke_bursts/symmetrical_smoke_burst_001_large_brown/spritesheet.png", 64, 64,   10)),
        ("🔴 Splatter",    new FxDef("res://assets/ui/vfx/gigapack/splatters/burst_splatter_001_large_red/spritesheet.png",          64,  64,  10)),
    };

    public override void _Ready()
    {
        _spriteStage  = GetNode<Control>("%SpriteStage");
        _buttonGrid   = GetNode<GridContainer>("%ButtonGrid");
        // Runs after both unique-name lookups because it adds children to the grid.
        BuildButtons();
    }

    private void BuildButtons()
    {
        foreach (var (name, def) in Effects)
        {
            var btn = new Button { Text = name, CustomMinimumSize = new Vector2(140, 44) };
            // The foreach variable is fresh on each iteration, so every button captures its own
            // definition.
            btn.Pressed += () => SpawnPixelFx(def);
            _buttonGrid.AddChild(btn);
        }
    }

    private void SpawnPixelFx(FxDef def)
    {
        // Dismiss previous
        if (_currentFx != null && GodotObject.IsInstanceValid(_currentFx))
            _currentFx.QueueFree();

        // Cleared before loading so that a failed load leaves nothing tracked.
        _currentFx = null;

        var tex = GD.Load<Texture2D>(def.Path);
        if (tex == null)
        {
            GD.PrintErr($"[VfxTest2] Could not load: {def.Path}");
            return;
        }

        var fx  = new PixelFx();
        fx.Setup(tex, def.W, def.H, def.Frames, def.Fps);
        _spriteStage.AddChild(fx);
        // A 400×300 stage places the effect at (200, 150) in stage-local coordinates.
        fx.Position = _spriteStage.Size / 2f;
        fx.PlayFx();

        _currentFx = fx;
        // The identity check stops an older effect's exit from clearing the reference to a newer
        // one.
        fx.TreeExiting += () => { if (_currentFx == fx) _currentFx = null; };
    }

    private record struct FxDef(string Path, int W, int H, int Frames, float Fps = 18f);
}
