using Godot;

namespace Calbemex;

// Particle aura with four looks (frost, flame, shield halo, tornado swirl). Each variant sets
// its texture, tint, gravity and particle speed in _Ready; StartAura/StopAura toggle emission.
public partial class AuraFx : CpuParticles2D
{
    public enum AuraVariant { Frozen, Flame, ShieldAura, TornadoAura }

    /// <summary>
    /// Loaded once per type and shared by every aura instance rather than loaded per spawn.
    /// </summary>
    private static readonly Texture2D LightTex = GD.Load<Texture2D>(
        "res://assets/ui/particles/kenney/light_01.png");
    private static readonly Texture2D FlameTex = GD.Load<Texture2D>(
        "res://assets/ui/particles/kenney/flame_02.png");
    private static readonly Texture2D CircleTex = GD.Load<Texture2D>(
        "res://assets/ui/particles/kenney/circle_02.png");
    private static readonly Texture2D TwirlTex = GD.Load<Texture2D>(
        "res://assets/ui/particles/kenney/twirl_01.png");

    [Export] public AuraVariant Variant;
    // Radius of the emission sphere, set by whatever spawns the aura to fit its owner.
    [Export] public float AuraRadius = 32f;

    public override void _Ready()
    {
        // Set before the variant switch; it reads AuraRadius after the spawner has had a chance to
        // size it, so changing AuraRadius after _Ready has no effect on the sphere.
        EmissionSphereRadius = AuraRadius;
        // An unlisted variant falls through with no texture, tint or velocity change, keeping
        // whatever the scene defines.
        switch (Variant)
        {
            case AuraVariant.Frozen:
                Texture = LightTex;
                Color = new Color(0.55f, 0.85f, 1f, 0.85f);
                // icy sheen: soft light with no gravity and slow particles
                Gravity = Vector2.Zero;
                InitialVelocityMin = 5f;
                InitialVelocityMax = 25f;
                break;
            case AuraVariant.Flame:
                Texture = FlameTex;
                Color = new Color(1f, 0.4f, 0.05f, 0.9f);
                // orange flames pulled upward
                Gravity = new Vector2(0f, -60f);
                InitialVelocityMin = 20f;
                InitialVelocityMax = 55f;
                break;
            case AuraVariant.ShieldAura:
                Texture = CircleTex;
                Color = new Color(0.25f, 0.8f, 1f, 0.7f);
                // steady halo around the owner
                Gravity = Vector2.Zero;
                InitialVelocityMin = 0f;
                InitialVelocityMax = 15f;
                break;
            case AuraVariant.TornadoAura:
                Texture = TwirlTex;
                Color = new Color(0.6f, 0.5f, 0.9f, 0.8f);
                // continuous rising swirl with spinning particles
                Gravity = new Vector2(0f, -30f);
                InitialVelocityMin = 15f;
                InitialVelocityMax = 40f;
                // Spin in both directions, up to 200 degrees a second, so the swirl reads as
                // turbulent rather than uniformly rotating.
                AngularVelocityMin = -200f;
                AngularVelocityMax = 200f;
                break;
        }
    }

    /// <summary>
    /// Only toggles emission; particles already alive finish their lifetime after StopAura.
    /// </summary>
    public void StartAura() => Emitting = true;
    public void StopAura() => Emitting = false;
}
