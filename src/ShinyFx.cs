using Godot;

namespace Calbemex;

// Reusable shimmer-star particle burst used behind anything we want to feel like a reward.
//
// Usage: drop under a Control root as a child. `Variant = Coin` or `Gem` picks the matching tinted shiny
// PNG from `assets/ui/particles/`, so this node stays a pure CPUParticles2D binding with no runtime recolor pass.
public partial class ShinyFx : CpuParticles2D {
	[Export] public ShinyVariant Variant;
	[Export] public Vector2 IconSize = Vector2.Zero;

	private static readonly Texture2D CoinTex = GD.Load<Texture2D>("res://assets/ui/particles/fx_star_yellow.png");
	private static readonly Texture2D GemTex = GD.Load<Texture2D>("res://assets/ui/particles/fx_star_purple.png");

	public override void _Ready() {
		// Pin to the parent control's center + spread the emission rect across ~half its bounds, so callers can
		// drop this node anywhere under a currency icon without manually matching sizes. `IconSize` stays the
		// source of truth when explicitly set; (0,0) falls back to the parent's `Size`, then a 70x80 default.
		var iconSize = IconSize;
		// If either axis is zero or negative, the whole size is replaced, not just that axis.
		if (iconSize.X <= 0f || iconSize.Y <= 0f) {
			if (GetParent() is Control parentControl && parentControl.Size.X > 0f && parentControl.Size.Y > 0f) {
				iconSize = parentControl.Size;
			} else {
				iconSize = new Vector2(70f, 80f);
			}
		}
		Position = iconSize / 2f;
		// For example, the 70x80 default puts the node at (35, 40) with extents (31.5, 36), so
		// emission covers 90% of each axis.
		EmissionRectExtents = new Vector2(iconSize.X * 0.45f, iconSize.Y * 0.45f);

		// `Variant` picks the texture, and the `Color` tint adjusts to match it.
		if (Variant == ShinyVariant.Coin) {
			Texture = CoinTex;
			Color = new Color(1f, 0.92f, 0.45f, 0.7f);
		} else {
			Texture = GemTex;
			Color = new Color(0.78f, 0.42f, 0.95f, 0.75f);
		}
	}

	public enum ShinyVariant { Coin, Gem }
}
