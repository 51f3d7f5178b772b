/*
 * Sets up a 2D CPU particle effect whose texture and tint come from one of eight power variants,
 * and replays it through the playable-effect interface. The variant is read only once, in _Ready,
 * so it must be set in the inspector or in code before the node enters the tree; changing it later
 * leaves the look unchanged.
 */
using Godot;

namespace Calbemex
{
	public partial class PowerFx : CpuParticles2D, IPlayableFx
	{
		/// <summary>
		/// Each member maps to one texture and colour pair in _Ready; a member without a matching
		/// case there keeps the node's existing Texture and Color.
		/// </summary>
		public enum PowerVariant
		{
			Tornado,
			Swap,
			Shield,
			Thief,
			DoubleDice,
			Freeze,
			Reverse,
			SpeedBoost
		}

		[Export] public PowerVariant Variant = PowerVariant.Tornado;

		/// <summary>
		/// These are static, so each texture is loaded once for the class and shared by every
		/// instance instead of being loaded per node.
		/// </summary>
		private static readonly Texture2D TwirlTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/twirl_01.png");
		private static readonly Texture2D MagicTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/magic_02.png");
		private static readonly Texture2D CircleTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/circle_03.png");
		private static readonly Texture2D ScorchTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/scorch_01.png");
		private static readonly Texture2D StarTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/star_01.png");
		private static readonly Texture2D LightTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/light_02.png");
		private static readonly Texture2D TwirlRevTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/twirl_02.png");
		private static readonly Texture2D FireTex = GD.Load<Texture2D>("res://assets/ui/particles/kenney/fire_01.png");

		public override void _Ready()
		{
			switch (Variant)
			{
				case PowerVariant.Tornado:
					Texture = TwirlTex;
					Color = new Color(0.55f, 0.4f, 0.85f);
					break;
				case PowerVariant.Swap:
					Texture = MagicTex;
					Color = new Color(0.3f, 0.85f, 0.9f);
					break;
				case PowerVariant.Shield:
					Texture = CircleTex;
					Color = new Color(0.2f, 0.75f, 1.0f);
					break;
				case PowerVariant.Thief:
					Texture = ScorchTex;
					Color = new Color(0.5f, 0.4f, 0.6f);
					break;
				case PowerVariant.DoubleDice:
					Texture = StarTex;
					Color = new Color(1.0f, 0.85f, 0.1f);
					break;
				case PowerVariant.Freeze:
					Texture = LightTex;
					Color = new Color(0.8f, 0.95f, 1.0f);
					break;
				case PowerVariant.Reverse:
					Texture = TwirlRevTex;
					Color = new Color(0.7f, 0.2f, 1.0f);
					break;
				case PowerVariant.SpeedBoost:
					Texture = FireTex;
					Color = new Color(1.0f, 0.44f, 0.04f);
					break;
			}
		}

		public void Play()
		{
			// Restart resets the emitter and starts emitting again, so calling Play while an
			// effect is running replays it from the beginning.
			Restart();
		}
	}
}
