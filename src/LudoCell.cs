using Godot;
using SilverArc.Messages.Ludo;

namespace Calbemex;

/// <summary>
/// Per-cell visual + click handler.
///
/// Scene tree expected:
///   LudoCell (Control, this script)
///     Border (Panel)        <- outline drawn from Type
///     Fill   (Panel)        <- backdrop tint
///     Label  (Label)        <- dev/debug label
/// </summary>
public partial class LudoCell : Control
{
    // FX scenes loaded once at class init. We point these at the existing
    // general-purpose effects and drive their per-variant tuning from code
    // so we don't end up with several near-identical .tscn files.
    private static readonly PackedScene AuraScene =
        GD.Load<PackedScene>("res://scenes/shared/aura_fx.tscn");
    private static readonly PackedScene ShinyScene =
        GD.Load<PackedScene>("res://scenes/shared/shiny_fx.tscn");

    [Export] public bool ShowDebugLabel { get; set; } = false;

    [Export] public LudoCellType Type { get; set; } = LudoCellType.None;
    [Export] public PlayerColor CellOwner { get; set; } = PlayerColor.None;
    [Export] public int TrackIndex { get; set; } = -1;
    [Export] public int CellIndex { get; set; } = 0;

    [Signal]
    public delegate void ClickedEventHandler(LudoCell cell);

    private Panel? _border;
    private Panel? _fill;
    private Label? _label;
    private TextureRect? _iconOverlay;

    // Base tint of the power icon, captured when SetPowerIcon() runs. The
    // idle FX animate around this base so the icon stays recognisable on
    // cells that already use a coloured tint.
    private Color _iconBaseTint = Godot.Colors.White;

    // Idle FX state. _idleTween drives the per-variant animation and
    // _idleFxChild holds the optional child node (aura/shiny scene) so we
    // can dispose of it cleanly when the FX kind changes or the power is
    // removed.
    private Tween? _idleTween;
    private Node? _idleFxChild;

    public override void _Ready()
    {
        _border = GetNodeOrNull<Panel>("Border");
        _fill = GetNodeOrNull<Panel>("Fill");
        _label = GetNodeOrNull<Label>("Label");
        // Refresh runs after the lookups because Type, CellOwner and the indices may already be
        // set from the inspector before the cell enters the tree.
        Refresh();
    }

    public void ApplyConfig(LudoCellConfig config)
    {
        Type = config.Type;
        CellOwner = config.Owner;
        TrackIndex = config.TrackIndex;
        CellIndex = config.CellIndex;
        // If this is called before _Ready, the child panels are still null and Refresh draws
        // nothing; _Ready draws the cell again once they are found.
        Refresh();
    }

    /// <summary>Highlight this cell (when human needs to tap an eligible destination).
    /// Draws a thick yellow border plus a yellow modulate on the cell root.</summary>
    public void SetHighlighted(bool highlighted)
    {
        // Yellow tint over the whole cell (fill + border) so the user sees
        // the eligible cell from across the board.
        Modulate = highlighted
            ? new Color(1f, 0.95f, 0.5f, 1f)
            : Godot.Colors.White;
        // The yellow Modulate above is applied even before _Ready has looked up Border; only the
        // border style is skipped in that case.
        if (_border == null) return;
        var style = new StyleBoxFlat
        {
            BgColor = new Color(0f, 0f, 0f, 0f),
            BorderColor = highlighted ? new Color(1f, 0.84f, 0.2f, 1f) : ComputeBorderColor(),
            BorderWidthLeft = highlighted ? 4 : 2,
            BorderWidthRight = highlighted ? 4 : 2,
            BorderWidthTop = highlighted ? 4 : 2,
            BorderWidthBottom = highlighted ? 4 : 2,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
        };
        _border.AddThemeStyleboxOverride("panel", style);
    }

    /// <summary>Show or hide the power-up icon overlay on this cell. When
    /// <paramref name="tex"/> is null the overlay disappears (cell is empty).</summary>
    public void SetPowerIcon(Texture2D? tex, Color? tint = null)
    {
        if (tex == null)
        {
            // Tear down the idle loop first so it doesn't keep tweening a
            // hidden node — and so a fresh power landing in the same cell
            // starts from a clean state.
            StopIdleFx();
            // The overlay is hidden but kept, and reused the next time a power lands here.
            if (_iconOverlay != null) _iconOverlay.Visible = false;
            return;
        }

        // The overlay is built once per cell; later calls only swap the texture and tint.
        if (_iconOverlay == null)
        {
            // Created on demand the first time a power lands on this cell.
            _iconOverlay = new TextureRect
            {
                Name = "Icon",
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            _iconOverlay.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(_iconOverlay);
        }
        // A null tint falls back to white, meaning the texture is drawn unmodified.
        _iconBaseTint = tint ?? Godot.Colors.White;
        _iconOverlay.Texture = tex;
        _iconOverlay.Modulate = _iconBaseTint;
        _iconOverlay.Visible = true;
    }

    /// <summary>Per-power idle FX. Each <see cref="LudoPowerType"/> gets its
    /// own animation pattern so the player can read which power is on each
    /// cell at a glance during a long game. Pass null to clear the loop.
    ///
    /// Patterns that need a dedicated visual (aura, shiny) instantiate the
    /// shared <c>aura_fx.tscn</c> / <c>shiny_fx.tscn</c> scenes and tune
    /// them per-power rather than hand-rolling FX in this script.</summary>
    public void SetPowerIdleFx(LudoPowerType? type)
    {
        // Always clears the previous loop and FX child first, so calling this twice with the same
        // power never stacks two tweens or two aura children on the icon.
        StopIdleFx();
        // No animation starts for a hidden or never-created icon; SetPowerIcon must run with a
        // texture before this call or the request is dropped.
        if (_iconOverlay == null || !_iconOverlay.Visible) return;
        if (type == null) return;

        switch (type.Value)
        {
            case LudoPowerType.SpinEveryone:
            {
                // Continuous slow full rotation that telegraphs "spin me".
                EnsurePivotCentered();
                // SetLoops() with no argument loops forever; the tween only ends through
                // StopIdleFx.
                _idleTween = CreateTween().SetLoops();
                _idleTween.TweenProperty(_iconOverlay, "rotation",
                    Mathf.Tau, 6.0).SetTrans(Tween.TransitionType.Linear);
                // Reset rotation before the next loop so the value never
                // accumulates beyond 2π.
                _idleTween.TweenCallback(Callable.From(() =>
                {
                    // The first step ends at Tau and this snaps back to 0, which looks the same on
                    // screen; the next pass again runs 0 to Tau instead of starting from Tau.
                    if (_iconOverlay != null) _iconOverlay.Rotation = 0f;
                }));
                break;
            }
            case LudoPowerType.DestroyPiece:
            {
                // Short 5px horizontal jolt roughly every 1.2s. Damage
                // telegraph — "I can hurt something here". Position-based so
                // the icon (anchored to its cell) wiggles side-to-side.
                var basePos = _iconOverlay.Position;
                _idleTween = CreateTween().SetLoops();
                _idleTween.TweenProperty(_iconOverlay, "position",
                    basePos + new Vector2(-5f, 0f), 0.35f)
                    .SetTrans(Tween.TransitionType.Cubic)
                    .SetEase(Tween.EaseType.Out);
                _idleTween.TweenProperty(_iconOverlay, "position",
                    basePos, 0.45f)
                    .SetTrans(Tween.TransitionType.Cubic)
                    .SetEase(Tween.EaseType.In);
                _idleTween.TweenInterval(0.40f);
                break;
            }
            case LudoPowerType.TeleportPiece:
            {
                // Gentle 3px side-to-side sway on a ~1.8s loop. Departure
                // cue — "step on me".
                var basePos = _iconOverlay.Position;
                _idleTween = CreateTween().SetLoops();
                _idleTween.TweenProperty(_iconOverlay, "position",
                    basePos + new Vector2(3f, 0f), 0.45f)
                    .SetTrans(Tween.TransitionType.Sine)
                    .SetEase(Tween.EaseType.InOut);
                _idleTween.TweenProperty(_iconOverlay, "position",
                    basePos - new Vector2(3f, 0f), 0.90f)
                    .SetTrans(Tween.TransitionType.Sine)
                    .SetEase(Tween.EaseType.InOut);
                _idleTween.TweenProperty(_iconOverlay, "position",
                    basePos, 0.45f)
                    .SetTrans(Tween.TransitionType.Sine)
                    .SetEase(Tween.EaseType.InOut);
                break;
            }
            case LudoPowerType.MovePieceFront:
            {
                // Forward leap — a quick lunge to the right then back. Reads
                // as "I'll send my piece THIS way" without needing word
                // labels.
                var basePos = _iconOverlay.Position;
                _idleTween = CreateTween().SetLoops();
                _idleTween.TweenProperty(_iconOverlay, "position",
                    basePos + new Vector2(5f, 0f), 0.15f)
                    .SetTrans(Tween.TransitionType.Cubic)
                    .SetEase(Tween.EaseType.Out);
                _idleTween.TweenProperty(_iconOverlay, "position",
                    basePos, 0.25)
                    .SetTrans(Tween.TransitionType.Cubic)
                    .SetEase(Tween.EaseType.In);
                _idleTween.TweenInterval(0.50);
                break;
            }
            case LudoPowerType.GhostPiece:
            {
                // The icon fades in and out around its base tint.
                var fadedTint = _iconBaseTint;
                fadedTint.A = 0.35f;
                _idleTween = CreateTween().SetLoops();
                _idleTween.TweenProperty(_iconOverlay, "modulate",
                    fadedTint, 0.55f)
                    .SetTrans(Tween.TransitionType.Quad)
                    .SetEase(Tween.EaseType.InOut);
                _idleTween.TweenProperty(_iconOverlay, "modulate",
                    _iconBaseTint, 0.55f)
                    .SetTrans(Tween.TransitionType.Quad)
                    .SetEase(Tween.EaseType.InOut);
                break;
            }
            case LudoPowerType.AddCoins:
            {
                // Sparkle around the coin icon so the cell reads as a reward.
                AttachShinyChild(ShinyFx.ShinyVariant.Coin);
                break;
            }
            case LudoPowerType.AttackHelicopter:
            {
                // Soft halo (no pulse) so the player notices the helicopter
                // from across the board — the simplest visual cue.
                AttachAuraChild(AuraFx.AuraVariant.ShieldAura, 22f);
                break;
            }
            case LudoPowerType.HelpChopper:
            {
                // Bluish halo so the user learns the icon at a glance across
                // the board.
                AttachAuraChild(AuraFx.AuraVariant.Frozen, 20f);
                break;
            }
        }
    }

    /// <summary>Centre the icon's pivot so something that wants to rotate it
    /// rotates around its centre rather than its top-left corner.</summary>
    private void EnsurePivotCentered()
    {
        if (_iconOverlay == null) return;
        var w = _iconOverlay.Size.X;
        var h = _iconOverlay.Size.Y;
        _iconOverlay.PivotOffset = new Vector2(w * 0.5f, h * 0.5f);
    }

    /// <summary>Instantiate the shared <c>aura_fx.tscn</c> scene, configure
    /// its <see cref="AuraFx"/> variant + radius, and add it as a child of
    /// the power icon so it follows the icon's position and modulate.</summary>
    private void AttachAuraChild(AuraFx.AuraVariant variant, float radius)
    {
        if (_iconOverlay == null) return;
        // The overlay fills the whole cell, so turning on clipping here keeps the aura inside the
        // cell's bounds; StopIdleFx turns it off again.
        ClipContents = true;
        // Scale the shared aura down so it reads as a halo on the icon
        // inside a small cell rather than a board-spanning blob.
        var aura = AuraScene.Instantiate<AuraFx>();
        aura.Variant = variant;
        aura.AuraRadius = radius;
        // The aura is placed at the icon's centre using the icon's size at attach time, so an icon
        // that is later resized leaves the halo off-centre.
        aura.Position = _iconOverlay.Size * 0.5f;
        aura.Scale = new Vector2(0.35f, 0.35f);
        aura.Modulate = new Color(1f, 1f, 1f, 0.45f);
        aura.ShowBehindParent = true;
        _iconOverlay.AddChild(aura);
        // StartAura is deferred until the node has entered the tree and its own setup has run.
        aura.CallDeferred("StartAura");
        // Only one FX child is tracked; StopIdleFx, which always runs before this, frees the
        // previous one.
        _idleFxChild = aura;
    }

    /// <summary>Same shape as <see cref="AttachAuraChild"/> but for the
    /// shared <c>shiny_fx.tscn</c>. Used by <see cref="LudoPowerType.AddCoins"/>
    /// so the coin cell shimmers.</summary>
    private void AttachShinyChild(ShinyFx.ShinyVariant variant)
    {
        if (_iconOverlay == null) return;
        // The overlay fills the cell, so clipping keeps the shimmer inside it; StopIdleFx turns it
        // off again.
        ClipContents = true;
        var shiny = ShinyScene.Instantiate<ShinyFx>();
        shiny.Variant = variant;
        shiny.Scale = new Vector2(0.7f, 0.7f);
        shiny.Modulate = new Color(1f, 1f, 1f, 0.85f);
        shiny.ShowBehindParent = true;
        _iconOverlay.AddChild(shiny);
        _idleFxChild = shiny;
    }

    /// <summary>Tear down whichever idle animation ran last — kills the
    /// looping tween, frees the optional FX child, and puts the icon back
    /// at modulate=base tint / rotation=0 / position=0 so the next visual
    /// state starts clean.</summary>
    private void StopIdleFx()
    {
        if (_idleTween != null)
        {
            // A tween that has finished or was freed with its owner is no longer valid, so the
            // IsValid check stops Kill from being called on it.
            if (_idleTween.IsValid()) _idleTween.Kill();
            _idleTween = null;
        }
        if (_idleFxChild != null)
        {
            // The child may already be freed along with the icon's subtree, so it is checked
            // before QueueFree.
            if (GodotObject.IsInstanceValid(_idleFxChild)) _idleFxChild.QueueFree();
            _idleFxChild = null;
        }
        if (_iconOverlay != null)
        {
            // Restores the tint saved by SetPowerIcon, so a GhostPiece fade stopped halfway
            // doesn't leave the icon semi-transparent.
            _iconOverlay.Modulate = _iconBaseTint;
            _iconOverlay.Rotation = 0f;
            _iconOverlay.Position = Vector2.Zero;
        }
        // Children that overflow get clipped while an FX child is playing;
        // reset the flag so the next loop draws the icon normally.
        ClipContents = false;
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            EmitSignal(SignalName.Clicked, this);
            // AcceptEvent stops the click from reaching controls underneath, so a single press is
            // reported once.
            AcceptEvent();
        }
    }

    // visual rules

    private void Refresh()
    {
        if (_fill != null)
        {
            var style = new StyleBoxFlat
            {
                BgColor = ComputeFillColor(),
                CornerRadiusTopLeft = 4,
                CornerRadiusTopRight = 4,
                CornerRadiusBottomLeft = 4,
                CornerRadiusBottomRight = 4,
            };
            _fill.AddThemeStyleboxOverride("panel", style);
        }
        if (_border != null)
        {
            var style = new StyleBoxFlat
            {
                BgColor = new Color(0f, 0f, 0f, 0f),
                BorderColor = ComputeBorderColor(),
                BorderWidthLeft = 2,
                BorderWidthRight = 2,
                BorderWidthTop = 2,
                BorderWidthBottom = 2,
                CornerRadiusTopLeft = 6,
                CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6,
                CornerRadiusBottomRight = 6,
            };
            _border.AddThemeStyleboxOverride("panel", style);
        }
        if (_label != null)
        {
            _label.Visible = ShowDebugLabel;
            _label.Text = ComputeLabel();
        }
    }

    private Color ComputeFillColor()
    {
        return Type switch
        {
            LudoCellType.Track => CellOwner == PlayerColor.None
                ? new Color(1f, 1f, 1f, 1f)
                : LudoBoardColors.For(CellOwner),
            LudoCellType.HomePath => LudoBoardColors.For(CellOwner),
            LudoCellType.StartPosition => LudoBoardColors.For(CellOwner),
            LudoCellType.PowerInventory => new Color(0.12f, 0.15f, 0.2f, 1f),
            LudoCellType.Center => LudoBoardColors.For(CellOwner),
            _ => new Color(0.7f, 0.7f, 0.7f, 1f),
        };
    }

    private Color ComputeBorderColor()
    {
        // Start cells get a white border so they're visible against the colored quadrant.
        if (Type == LudoCellType.StartPosition) return new Color(1f, 1f, 1f, 1f);
        if (Type == LudoCellType.PowerInventory) return new Color(0.35f, 0.4f, 0.48f, 1f);
        return new Color(0.4f, 0.4f, 0.4f, 1f);
    }

    private string ComputeLabel()
    {
        return Type switch
        {
            LudoCellType.Track => TrackIndex.ToString(),
            LudoCellType.HomePath => TrackIndex >= 0 ? TrackIndex.ToString() : $"H{CellIndex}",
            LudoCellType.StartPosition => $"St{CellIndex}",
            LudoCellType.PowerInventory => $"Pw{CellIndex}",
            LudoCellType.Center => "Cn",
            _ => "",
        };
    }
}
