/*
 * Particle burst whose texture and colour are fixed in `_Ready` from the exported variant. `Play`
 * restarts emission so the same node can be fired again.
 */
using Godot;

namespace Calbemex;

/// <summary>
/// افکت ضربه با CPUParticles2D: دو حالت Capture و Bead با بافت و رنگ متفاوت.
/// </summary>
public partial class HitFx : CpuParticles2D, IPlayableFx
{
    private static readonly Texture2D SparkTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/spark_01.png");
    private static readonly Texture2D SlashTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/slash_01.png");

    public enum HitVariant { Capture, Bead }
    [Export] public HitVariant Variant = HitVariant.Capture;

    public override void _Ready()
    {
        // Variant is read only here, so changing it after the node is ready does not change the
        // look.
        if (Variant == HitVariant.Bead)
        {
            Texture = SlashTex;
            Color = new Color(1.0f, 0.5f, 0.1f, 1.0f);
        }
        else
        {
            Texture = SparkTex;
            Color = new Color(1.0f, 0.9f, 0.2f, 1.0f);
        }
    }

    public void Play() { Restart(); }
}
