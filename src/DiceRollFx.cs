using Godot;

namespace Calbemex;

/// <summary>
/// Dice roll burst with CPUParticles2D: Normal sparks, a wider Burst, and a golden Lucky shower.
/// </summary>
public partial class DiceRollFx : CpuParticles2D, IPlayableFx
{
    private static readonly Texture2D SparkTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/spark_01.png");
    private static readonly Texture2D MagicTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/magic_02.png");
    private static readonly Texture2D StarTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/star_01.png");

    public enum DiceVariant { Normal, Lucky, Burst }

    /// <summary>
    /// Read only in _Ready, so it must be set before the node enters the tree.
    /// </summary>
    [Export] public DiceVariant Variant = DiceVariant.Normal;

    public override void _Ready()
    {
        switch (Variant)
        {
            case DiceVariant.Lucky:
                Texture = StarTex;
                Color = new Color(1.0f, 0.85f, 0.25f, 1.0f);
                break;
            case DiceVariant.Burst:
                Texture = MagicTex;
                Color = new Color(0.55f, 0.8f, 1.0f, 1.0f);
                break;
            default:
                Texture = SparkTex;
                Color = new Color(1.0f, 1.0f, 1.0f, 0.9f);
                break;
        }
    }

    /// <summary>
    /// Restart re-emits from the start, so each call retriggers the burst.
    /// </summary>
    public void Play() { Restart(); }
}
