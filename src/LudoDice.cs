using System;
using System.Collections.Generic;
using Godot;
using SilverArc.Messages.Ludo;

namespace Calbemex
{
	/// <summary>
	/// Dice-face display: shows one die, or a pair side by side, using the current
	/// dice theme's face textures inside a frame tinted to the player's colour.
	/// A changed value plays a pop, a sound and a roll burst.
	/// </summary>
	public partial class LudoDice : Control
	{
		// Offsets of a single die inside the 120px frame.
		private const float SingleLeft = 12f, SingleTop = 12f, SingleRight = 108f, SingleBottom = 108f;

		// Offsets of a pair: two 52px faces side by side, vertically centred in the frame.
		[Export]
		public NodePath SpritePath { get; set; } = "Sprite";
		[Export]
		public NodePath SpriteSecondaryPath { get; set; } = "SpriteSecondary";
		[Export]
		public NodePath FramePath { get; set; } = "Frame";
		/// <summary>
		/// Pair layout: two 52px faces with a 16px gap (0–52 and 68–120), at rows 34–86, so they
		/// sit centred in the 120px frame.
		/// </summary>
		private const float DoubleLeftL = 0f, DoubleLeftR = 52f;
		private const float DoubleT = 34f, DoubleB = 86f;
		private const float DoubleRightL = 68f, DoubleRightR = 120f;

		private TextureRect _sprite;
		private TextureRect _spriteSecondary;
		private Panel _frame;
		private int[] _lastValues = Array.Empty<int>();
		private Color _frameBorderColor = LudoBoardColors.Neutral;
		// Suppresses the roll effect on the very first draw (the initial face set in _Ready).
		private bool _firstShow = true;

		// Face textures, cached per theme.
		private static readonly Dictionary<DiceTheme, Texture2D[]> FaceCache = new();

		/// <summary>Roll burst played on value change, loaded by its resource path.</summary>
		private static readonly PackedScene RollFxScene = GD.Load<PackedScene>("res://scenes/shared/dice_roll_fx.tscn");

		public override void _Ready()
		{
			_sprite = GetNodeOrNull<TextureRect>(SpritePath);
			_spriteSecondary = GetNodeOrNull<TextureRect>(SpriteSecondaryPath);
			_frame = GetNodeOrNull<Panel>(FramePath);
			ApplyFrameStyle();
			// Unsubscribed in _ExitTree; the event is static, so a freed dice left subscribed
			// would still be called.
			DiceThemeSettings.ThemeChanged += RefreshTextures;
			ShowFace(1);
		}

		public override void _ExitTree()
		{
			DiceThemeSettings.ThemeChanged -= RefreshTextures;
		}

		/// <summary>Debug builds: F2 cycles the active dice theme.</summary>
		public override void _UnhandledInput(InputEvent @event)
		{
			if (!OS.IsDebugBuild())
			{
				return;
			}

			if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.F2)
			{
				DiceThemeSettings.CycleTheme();
			}
		}

		public void ShowFace(int face)
		{
			ShowValues(new[] { face });
		}

		/// <summary>
		/// Shows the given face values: one die, or a pair side by side when two or more
		/// are given. A changed value plays the roll effect (not on the first show).
		/// </summary>
		public void ShowValues(int[] values)
		{
			Texture2D[] faces = GetFaces();
			int count = values != null ? values.Length : 0;
			// Only the first two values are drawn; a third or later value is ignored for display
			// but still counts for change detection and luck.
			bool pair = count >= 2;

			if (_sprite != null)
			{
				if (count >= 1)
				{
					// Faces are clamped to 1..6 before indexing, so an out-of-range value shows
					// the nearest face, e.g. 0 shows face 1 and 9 shows face 6.
					int idx = Mathf.Clamp(values[0], 1, 6) - 1;
					_sprite.Texture = faces[idx];
					_sprite.Visible = true;
					if (pair)
					{
						_sprite.OffsetLeft = DoubleLeftL; _sprite.OffsetRight = DoubleLeftR;
						_sprite.OffsetTop = DoubleT; _sprite.OffsetBottom = DoubleB;
					}
					else
					{
						_sprite.OffsetLeft = SingleLeft; _sprite.OffsetRight = SingleRight;
						_sprite.OffsetTop = SingleTop; _sprite.OffsetBottom = SingleBottom;
					}
				}
				else
				{
					// With no values the main die is hidden, and the stored values become empty,
					// so a theme change then redraws nothing.
					_sprite.Visible = false;
				}
			}

			if (_spriteSecondary != null)
			{
				if (pair)
				{
					int idx = Mathf.Clamp(values[1], 1, 6) - 1;
					_spriteSecondary.Texture = faces[idx];
					_spriteSecondary.Visible = true;
					_spriteSecondary.OffsetLeft = DoubleRightL; _spriteSecondary.OffsetRight = DoubleRightR;
					_spriteSecondary.OffsetTop = DoubleT; _spriteSecondary.OffsetBottom = DoubleB;
				}
				else
				{
					_spriteSecondary.Visible = false;
				}
			}

			// A repeat of the same values, an empty set or the first show updates the faces
			// without replaying the sound and burst.
			if (!_firstShow && count > 0 && !ValuesEqual(_lastValues, values))
			{
				PlayRollEffect(IsLucky(values));
			}

			// Stores a copy, so a caller that later changes its array cannot make the next
			// comparison miss a change.
			_lastValues = values != null ? (int[])values.Clone() : Array.Empty<int>();
			_firstShow = false;
		}

		/// <summary>Tints the frame border to the player's colour. Skips the rebuild
		/// when the colour is unchanged and the frame already has its style override.</summary>
		public void SetFrameColor(PlayerColor color)
		{
			Color c = LudoBoardColors.For(color);
			// Both conditions are needed: the initial neutral colour matches a neutral player
			// before any override exists, and that case must still build the style.
			if (c == _frameBorderColor && (_frame?.HasThemeStyleboxOverride("panel") ?? false))
			{
				return;
			}

			_frameBorderColor = c;
			ApplyFrameStyle();
		}

		/// <summary>Theme changed: re-apply the current value with the new textures.</summary>
		private void RefreshTextures()
		{
			// Skipped when nothing has been shown yet; redrawing the same values triggers no roll
			// effect because they compare equal.
			if (_lastValues.Length > 0)
			{
				ShowValues(_lastValues);
			}
		}

		/// <summary>Builds the frame's panel style from the (possibly tinted) border colour.</summary>
		private void ApplyFrameStyle()
		{
			if (_frame == null)
			{
				return;
			}

			var style = new StyleBoxFlat
			{
				BgColor = new Color(0.12f, 0.15f, 0.2f, 1f),
				BorderColor = _frameBorderColor,
				BorderWidthLeft = 2,
				BorderWidthTop = 2,
				BorderWidthRight = 2,
				BorderWidthBottom = 2,
				CornerRadiusTopLeft = 8,
				CornerRadiusTopRight = 8,
				CornerRadiusBottomLeft = 8,
				CornerRadiusBottomRight = 8,
			};
			_frame.AddThemeStyleboxOverride("panel", style);
		}

		private void PlayRollEffect(bool lucky)
		{
			AudioManager.Instance.PlaySfx("res://assets/audio/sfx/dice_roll.ogg");
			// Pop each visible die.
			if (_sprite != null && _sprite.Visible)
			{
				TweenPop(_sprite);
			}

			if (_spriteSecondary != null && _spriteSecondary.Visible)
			{
				TweenPop(_spriteSecondary);
			}

			if (RollFxScene == null)
			{
				return;
			}

			// The burst spawns on the frame, or on the dice itself when there is none.
			Node host = (Node)_frame ?? this;

			DiceRollFx fx = RollFxScene.Instantiate<DiceRollFx>();
			fx.Variant = lucky ? DiceRollFx.DiceVariant.Lucky : DiceRollFx.DiceVariant.Burst;
			fx.Position = new Vector2(60f, 60f);
			host.AddChild(fx);
			// Deferred, so the effect starts once it is settled in the tree.
			fx.CallDeferred("Play");

			// Safety free after the effect's run time.
			GetTree().CreateTimer(0.8f).Timeout += () =>
			{
				if (GodotObject.IsInstanceValid(fx))
				{
					fx.QueueFree();
				}
			};
		}

		private void TweenPop(TextureRect rect)
		{
			// Pivot at the centre so the pop grows from the middle rather than the top-left
			// corner.
			rect.PivotOffset = rect.Size * 0.5f;
			rect.Scale = new Vector2(1.25f, 1.25f);
			CreateTween()
				.TweenProperty(rect, "scale", Vector2.One, 0.25f)
				.SetTrans(Tween.TransitionType.Back)
				.SetEase(Tween.EaseType.Out);
		}

		/// <summary>The current theme's six face textures, loaded once per theme and cached.</summary>
		private static Texture2D[] GetFaces()
		{
			DiceTheme theme = DiceThemeSettings.Current;
			// Cached per theme for the life of the process, so switching back to a theme reuses
			// its loaded textures.
			if (!FaceCache.TryGetValue(theme, out Texture2D[] faces))
			{
				faces = DiceThemeSettings.LoadTheme(theme);
				FaceCache[theme] = faces;
			}

			return faces;
		}

		/// <summary>Lucky = a pair is shown or a 6 is among the faces.</summary>
		private static bool IsLucky(int[] values)
		{
			if (values == null)
			{
				return false;
			}

			// Any shown pair counts as lucky whatever its values; a single die is lucky only on a
			// 6.
			if (values.Length > 1)
			{
				return true;
			}

			for (int i = 0; i < values.Length; i++)
			{
				if (values[i] == 6)
				{
					return true;
				}
			}

			return false;
		}

		private static bool ValuesEqual(int[] a, int[] b)
		{
			// A null new set counts as length 0 and so equals an empty stored set.
			int bLength = b != null ? b.Length : 0;
			if (a.Length != bLength)
			{
				return false;
			}

			for (int i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i])
				{
					return false;
				}
			}

			return true;
		}
	}

	/// <summary>
	/// The game screen's roll button: visible only on our turn while a roll is needed;
	/// a press sends the roll for our colour.
	/// </summary>
	public class LudoDiceController
	{
		private readonly Button _button;
		private readonly LudoSeatManager _seats;
		private readonly LudoGameService _service;

		// "Double dice" indicator over the button.
		private Label _doubleBadge;

		/// <summary>The clickable dice button.</summary>
		public Button Button => _button;

		public LudoDiceController(Godot.Button button, LudoSeatManager seats, LudoGameService service)
		{
			_button = button;
			_seats = seats;
			_service = service;
		}

		public void Attach()
		{
			if (_button == null)
			{
				return;
			}

			_button.Pressed += OnPressed;
			_button.Visible = false;
		}

		public void Detach()
		{
			if (_button == null)
			{
				return;
			}

			_button.Pressed -= OnPressed;
		}

		/// <summary>
		/// Shows the button only while it's our turn and we need to roll, and the
		/// double-dice badge on our turn while double dice are active.
		/// </summary>
		public void UpdateFromState(LudoStateData state)
		{
			if (_button == null)
			{
				return;
			}

			PlayerColor myColor = _seats.MyColor;
			bool ourTurn = state.BoardState.CurrentTurnColor == myColor;
			bool needsRoll = state.BoardState.NeedsRoll;
			// A player with no colour never sees the button, even if the turn colour also reads as
			// none.
			_button.Visible = ourTurn && needsRoll && myColor != PlayerColor.None;
			// Created lazily on the first state update, then reused; it is added once as a child
			// of the button.
			EnsureBadge();
			if (_doubleBadge != null)
			{
				// The badge depends only on our turn and double dice, so it can show while the
				// button itself is hidden.
				_doubleBadge.Visible = state.BoardState.DoubleDiceActive && ourTurn;
			}
		}

		private void EnsureBadge()
		{
			if (_button == null || _doubleBadge != null)
			{
				return;
			}

			_doubleBadge = new Label
			{
				Name = "DoubleDiceBadge",
				Text = "×2",
				Visible = false
			};
			// Ignores the mouse, so clicks over the badge still reach the button.
			_doubleBadge.MouseFilter = Control.MouseFilterEnum.Ignore;
			_doubleBadge.HorizontalAlignment = HorizontalAlignment.Center;
			_doubleBadge.VerticalAlignment = VerticalAlignment.Center;
			// Top-right corner of the dice button, outside it by a little.
			_doubleBadge.SetAnchorsPreset(Control.LayoutPreset.TopRight, false);
			// With top-right anchors, x of −28 and width 36 puts the badge 8px past the button's
			// right edge, and y of −8 lifts it 8px above the top.
			_doubleBadge.Position = new Vector2(-28f, -8f);
			_doubleBadge.Size = new Vector2(36f, 24f);
			_doubleBadge.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.2f, 1f));
			_doubleBadge.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.75f));
			_doubleBadge.AddThemeConstantOverride("outline_size", 3);
			_doubleBadge.AddThemeFontSizeOverride("font_size", 22);
			_button.AddChild(_doubleBadge);
		}

		private void OnPressed()
		{
			PlayerColor myColor = _seats.MyColor;
			// No roll is sent without a service or a seat colour.
			if (_service == null || myColor == PlayerColor.None)
			{
				return;
			}

			_service.SendDiceRoll(myColor);
		}
	}
}
