/*
 * Star-burst particle emitter that sets its texture and tint from an exported variant and replays
 * the burst on demand through Play.
 */
using Godot;

namespace Calbemex
{
    /// <summary>
    /// One-shot star burst FX used for celebrations. Picks the star texture
    /// and tint per variant.
    /// </summary>
    public partial class CelebrationBurstFx : CpuParticles2D
    {
        public enum BurstVariant
        {
            Gold,
            Gem,
            Rainbow,
            Victory,
        }

        [Export] public BurstVariant Variant = BurstVariant.Gold;

        private static readonly Texture2D StarYellow =
            GD.Load<Texture2D>("res://assets/ui/particles/fx_star_yellow.png");
        private static readonly Texture2D StarPurple =
            GD.Load<Texture2D>("res://assets/ui/particles/fx_star_purple.png");
        private static readonly Texture2D StarWhite =
            GD.Load<Texture2D>("res://assets/ui/particles/fx_star_white.png");

        /// <summary>
        /// This runs once when the node enters the tree, so Variant must be set before then.
        /// Changing it later leaves the earlier texture and colour in place.
        /// </summary>
        public override void _Ready()
        {
            switch (Variant)
            {
                case BurstVariant.Gem:
                    Texture = StarPurple;
                    Color = new Color(0.85f, 0.55f, 1f);
                    break;
                case BurstVariant.Rainbow:
                    Texture = StarWhite;
                    Color = new Color(1f, 1f, 1f);
                    break;
                case BurstVariant.Victory:
                    Texture = StarYellow;
                    Color = new Color(1f, 0.98f, 0.7f);
                    break;
                // This covers Gold and any value outside the named cases.
                default:
                    Texture = StarYellow;
                    Color = new Color(1f, 0.92f, 0.45f);
                    break;
            }
        }

        /// <summary>
        /// Restart resets and re-emits the particles, so each call replays the burst from the
        /// beginning.
        /// </summary>
        public void Play() { Restart(); }
    }
}
