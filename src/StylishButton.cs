/*
 * Copies the exported icon, caption and style boxes onto the button's unique-named child nodes
 * when it becomes ready, hiding whichever child got no value.
 */
using Godot;

namespace Calbemex;

public partial class StylishButton : Button {
	[Export] public Texture2D IconTex { get; set; }
	[Export] public string LabelText { get; set; } = string.Empty;

	[Export] public StyleBox NormalStyle { get; set; }
	[Export] public StyleBox PressedStyle { get; set; }

	private TextureRect _icon;
	private Label _label;

	public override void _Ready() {
		_icon = GetNode<TextureRect>("%StylishIcon");
		_label = GetNode<Label>("%StylishLabel");

		_icon.Texture = IconTex;
		_icon.Visible = IconTex != null;
		_label.Text = LabelText;
		_label.Visible = !string.IsNullOrEmpty(LabelText);

		if (NormalStyle != null) {
			// Hover and focus reuse the normal style, so only the pressed state changes the
			// button's look.
			AddThemeStyleboxOverride("normal", NormalStyle);
			AddThemeStyleboxOverride("hover", NormalStyle);
			AddThemeStyleboxOverride("focus", NormalStyle);
		}
		if (PressedStyle != null) {
			AddThemeStyleboxOverride("pressed", PressedStyle);
		}
	}
}
