/*
 * Styles a CPU particle emitter as a trail whose texture, colour and speed depend on the exported
 * Variant, read once in _Ready. Changing Variant after that does not restyle the trail, and
 * StartTrail and StopTrail only switch emission on or off.
 */
using Godot;

namespace Calbemex;

public partial class TrailFx : CpuParticles2D
{
    public enum TrailVariant { Normal, SpeedBoost }

    [Export] public TrailVariant Variant = TrailVariant.Normal;

    // Loaded once for all instances.
    private static readonly Texture2D TraceTex = GD.Load<Texture2D>(
        "res://assets/ui/particles/kenney/trace_01.png");
    private static readonly Texture2D TraceBoostTex = GD.Load<Texture2D>(
        "res://assets/ui/particles/kenney/trace_07.png");

    public override void _Ready()
    {
        if (Variant == TrailVariant.SpeedBoost)
        {
            Texture = TraceBoostTex;
            // Compared with Normal, a boost trail is orange, more opaque and faster, with
            // particles starting at 60 to 120 px/s instead of 20 to 60.
            Color = new Color(1f, 0.5f, 0.05f, 0.85f);
            InitialVelocityMin = 60f;
            InitialVelocityMax = 120f;
        }
        else
        {
            Texture = TraceTex;
            Color = new Color(0.9f, 0.9f, 1f, 0.7f);
            InitialVelocityMin = 20f;
            InitialVelocityMax = 60f;
        }
    }

    public void StartTrail() => Emitting = true;

    public void StopTrail() => Emitting = false;
}
