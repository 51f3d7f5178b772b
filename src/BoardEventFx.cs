using Godot;

namespace Calbemex
{
    /// <summary>
    /// Burst FX spawned when the board throws the player back (down a snake)
    /// or pushes them forward (up a ladder). Picks a texture, colour and
    /// direction per variant.
    /// </summary>
    public partial class BoardEventFx : CpuParticles2D, IPlayableFx
    {
        public enum BoardVariant
        {
            SnakeBite,    // green "bad" burst
            LadderClimb,  // yellow "good" burst
        }

        [Export] public BoardVariant Variant = BoardVariant.SnakeBite;

        /// <summary>
        /// Static, so the texture is loaded once and shared by every instance.
        /// </summary>
        private static readonly Texture2D SlashTex =
            GD.Load<Texture2D>("res://assets/ui/particles/kenney/slash_02.png");

        private static readonly Texture2D StarTex =
            GD.Load<Texture2D>("res://assets/ui/particles/kenney/star_03.png");

        /// <summary>
        /// Variant is read only here, so changing it later does not change the look.
        /// </summary>
        public override void _Ready()
        {
            // Slash shape suggests a sideways bite for the snake event;
            // star suggests an upward shove for the ladder event. We burst
            // outward in the appropriate vertical direction.
            if (Variant == BoardVariant.SnakeBite)
            {
                Texture = SlashTex;
                Color = new Color(0.10f, 0.65f, 0.25f);
                // In Godot 2D, y grows downward: (0, 1) sends the snake burst down, (0, -1) the
                // ladder burst up.
                Direction = new Vector2(0f, 1f);
                Spread = 60f;
            }
            else
            {
                Texture = StarTex;
                Color = new Color(1f, 0.82f, 0.10f);
                Direction = new Vector2(0f, -1f);
                Spread = 50f;
            }
        }

        /// <summary>
        /// Restart replays the burst from the start on every call.
        /// </summary>
        public void Play() { Restart(); }
    }
}
