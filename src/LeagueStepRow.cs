/*
 * Builds one row of a league ladder: a panel with a tier medal, tier name, cup range, win and loss
 * reward values and an entry fee, styled as passed, current or locked. _Ready caches the
 * unique-named child nodes and wraps each reward label in an icon chip, so Configure must run
 * after _Ready because it writes into those cached nodes. Textures and style boxes are static, so
 * one instance of each is shared by every row. Configure records IsCurrent, which PlayPulse checks
 * before it animates the row.
 */
using Godot;

namespace Calbemex;

public partial class LeagueStepRow : PanelContainer
{
    /// <summary>
    /// Chooses the overlay icon, panel style and tint that Configure applies to the row.
    /// </summary>
    public enum RowState { Passed, Current, Locked }

    /// <summary>
    /// Loaded once when the class is first used and shared by all rows rather than reloaded per
    /// instance.
    /// </summary>
    private static readonly Texture2D MedalBronze = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Bronze.png");
    private static readonly Texture2D MedalSilver = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Silver.png");
    private static readonly Texture2D MedalGold = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Gold.png");
    private static readonly Texture2D IconTrophy = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Trophy_m.png");
    private static readonly Texture2D IconCoin = GD.Load<Texture2D>("res://assets/ui/icons/Icon_Golds.png");
    private static readonly Texture2D IconXp = GD.Load<Texture2D>("res://assets/ui/icons/Icon_Energy_Green.png");
    private static readonly Texture2D IconLock = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Lock01_s.png");
    private static readonly Texture2D IconCheck = GD.Load<Texture2D>("res://assets/ui/icons/Toggle01_Check_Green.png");
    private static readonly Texture2D IconEntryPouch = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_GoldPouch.png");

    /// <summary>
    /// Row panel styles are shared objects, so any change made to one through a row would show on
    /// every row that uses it.
    /// </summary>
    private static readonly StyleBoxFlat StyleCurrent = BuildRowStyle(
        new Color(0.12f, 0.22f, 0.40f, 1f), new Color(1f, 0.82f, 0.30f, 1f), 3);
    private static readonly StyleBoxFlat StylePassed = BuildRowStyle(
        new Color(0.08f, 0.18f, 0.12f, 0.9f), new Color(0.35f, 0.82f, 0.48f, 0.7f), 2);
    private static readonly StyleBoxFlat StyleLocked = BuildRowStyle(
        new Color(0.07f, 0.10f, 0.14f, 0.8f), new Color(1f, 1f, 1f, 0.1f), 1);
    /// <summary>
    /// Chip backgrounds for reward labels: neutral for wins, reddish for losses, gold for the entry
    /// fee.
    /// </summary>
    private static readonly StyleBoxFlat ChipWin = BuildChipStyle(
        new Color(0f, 0f, 0f, 0.38f), new Color(1f, 1f, 1f, 0.12f));
    private static readonly StyleBoxFlat ChipLoss = BuildChipStyle(
        new Color(0.22f, 0.06f, 0.06f, 0.40f), new Color(1f, 0.55f, 0.55f, 0.22f));
    private static readonly StyleBoxFlat ChipEntry = BuildChipStyle(
        new Color(0.24f, 0.18f, 0.04f, 0.70f), new Color(1f, 0.82f, 0.30f, 0.70f));

    private TextureRect _medal;
    private TextureRect _lockOverlay;
    private TextureRect _checkOverlay;
    private Label _tierName;
    private Label _range;
    private Label _winXp, _winCups, _winCoins;
    private Label _lossXp, _lossCups, _lossCoins;
    private Label _entry;

    /// <summary>
    /// Set only by Configure and read by PlayPulse; it stays false until Configure has run.
    /// </summary>
    public bool IsCurrent { get; private set; }

    /// <summary>
    /// The % paths resolve scene-unique names, so the scene must mark these nodes as unique or
    /// GetNode fails here.
    /// </summary>
    public override void _Ready()
    {
        _medal = GetNode<TextureRect>("%Medal");
        _lockOverlay = GetNode<TextureRect>("%LockOverlay");
        _checkOverlay = GetNode<TextureRect>("%CheckOverlay");
        _tierName = GetNode<Label>("%TierName");
        _range = GetNode<Label>("%RangeLabel");
        _winXp = GetNode<Label>("%WinXp");
        _winCups = GetNode<Label>("%WinCups");
        _winCoins = GetNode<Label>("%WinCoins");
        _lossXp = GetNode<Label>("%LossXp");
        _lossCups = GetNode<Label>("%LossCups");
        _lossCoins = GetNode<Label>("%LossCoins");
        _entry = GetNode<Label>("%EntryLine");

        _lockOverlay.Texture = IconLock;
        _checkOverlay.Texture = IconCheck;

        // Each call moves a label into a new chip, and the label references cached above stay
        // valid after the move.
        WrapInChip(_winXp, IconXp, ChipWin);
        WrapInChip(_winCups, IconTrophy, ChipWin);
        WrapInChip(_winCoins, IconCoin, ChipWin);
        WrapInChip(_lossXp, IconXp, ChipLoss);
        WrapInChip(_lossCups, IconTrophy, ChipLoss);
        WrapInChip(_lossCoins, IconCoin, ChipLoss);
        WrapInChip(_entry, IconEntryPouch, ChipEntry);
    }

    public void Configure(
        SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier tier,
        SilverArc.Unity.Shared.Configuration.LeagueResolver.SubLevel sub,
        string tierPersianName,
        SilverArc.Unity.Shared.Configuration.SubLevelDefinition subDef,
        RowState state)
    {
        // Kept so PlayPulse can skip rows that are not the current one.
        IsCurrent = state == RowState.Current;

        _medal.Texture = MedalFor(tier);
        _tierName.Text = tierPersianName;
        // For example, Min 1000 with no Max gives "1,000 – ∞"; the separators follow the current
        // culture.
        _range.Text = FormatRange(subDef.CupRange);

        var win = subDef.Rewards.Win;
        var loss = subDef.Rewards.Loss;
        // Each value gets an explicit sign: 25 shows "+25", -10 shows "-10" and 0 shows "0".
        _winXp.Text = SignedValue(win.XP);
        _winCups.Text = SignedValue(win.Cups);
        _winCoins.Text = SignedValue(win.Coins);
        _lossXp.Text = SignedValue(loss.XP);
        _lossCups.Text = SignedValue(loss.Cups);
        _lossCoins.Text = SignedValue(loss.Coins);
        // N0 formats the fee with group separators and no decimals after the label prefix.
        _entry.Text = $"ورودی: {subDef.EntryFee:N0}";

        // The current row shows neither overlay; passed rows get the check and locked rows get the
        // lock.
        _lockOverlay.Visible = state == RowState.Locked;
        _checkOverlay.Visible = state == RowState.Passed;

        // Each branch sets the panel style, medal alpha and name colour. Modulate is set back to
        // white every time, which resets any earlier tint when a row is configured again.
        switch (state)
        {
            case RowState.Current:
                AddThemeStyleboxOverride("panel", StyleCurrent);
                _medal.SelfModulate = Colors.White;
                _tierName.AddThemeColorOverride("font_color", new Color(1f, 0.95f, 0.6f, 1f));
                Modulate = Colors.White;
                break;
            case RowState.Passed:
                AddThemeStyleboxOverride("panel", StylePassed);
                _medal.SelfModulate = new Color(1f, 1f, 1f, 0.85f);
                _tierName.AddThemeColorOverride("font_color", new Color(0.75f, 1f, 0.8f, 1f));
                Modulate = Colors.White;
                break;
            case RowState.Locked:
                AddThemeStyleboxOverride("panel", StyleLocked);
                _medal.SelfModulate = new Color(1f, 1f, 1f, 0.45f);
                _tierName.AddThemeColorOverride("font_color", new Color(0.7f, 0.78f, 0.95f, 0.75f));
                Modulate = Colors.White;
                break;
        }
    }

    public void PlayPulse()
    {
        // Only the current row animates, so calling this before Configure, or on a passed or
        // locked row, does nothing.
        if (!IsCurrent) return;

        // Moving the pivot to the centre makes the scale grow outward from the middle instead of
        // from the top-left corner.
        PivotOffset = Size * 0.5f;
        var tween = CreateTween();
        tween.SetTrans(Tween.TransitionType.Sine);
        tween.SetEase(Tween.EaseType.InOut);
        // The two tween steps run one after the other, scaling up 4% in 0.12 s and back to normal
        // in another 0.12 s, for 0.24 s in total.
        tween.TweenProperty(this, "scale", new Vector2(1.04f, 1.04f), 0.12);
        tween.TweenProperty(this, "scale", Vector2.One, 0.12);
    }

    /// <summary>
    /// Puts a styled PanelContainer with an icon in the label's place in the layout and moves the
    /// label inside it, next to the icon.
    /// </summary>
    private static void WrapInChip(Label label, Texture2D icon, StyleBoxFlat chipStyle)
    {
        var parent = label.GetParent();
        // The index is read before removal so the chip can go back into the label's exact slot.
        var index = label.GetIndex();

        // The chip takes over the label's minimum size and size flags, so the parent container
        // lays it out as it did the label.
        var minSize = label.CustomMinimumSize;
        var sizeH = label.SizeFlagsHorizontal;
        var sizeV = label.SizeFlagsVertical;
        parent.RemoveChild(label);

        // Ignore mouse filters keep the chip and its children from catching input meant for the
        // row.
        var chip = new PanelContainer
        {
            CustomMinimumSize = minSize,
            SizeFlagsHorizontal = sizeH,
            SizeFlagsVertical = sizeV,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        chip.AddThemeStyleboxOverride("panel", chipStyle);

        var inner = new HBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        inner.AddThemeConstantOverride("separation", 6);
        chip.AddChild(inner);

        var iconRect = new TextureRect
        {
            Texture = icon,
            CustomMinimumSize = new Vector2(34, 34),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        inner.AddChild(iconRect);

        // Once inside the chip, the label drops its old sizing and fills the space left beside the
        // 34-pixel icon.
        label.CustomMinimumSize = Vector2.Zero;
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        inner.AddChild(label);

        // AddChild adds the chip at the end, so MoveChild puts it back at the saved index.
        parent.AddChild(chip);
        parent.MoveChild(chip, index);
    }

    /// <summary>
    /// Any tier other than Bronze, Silver or Gold returns null, which leaves the medal with no
    /// texture.
    /// </summary>
    private static Texture2D MedalFor(SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier tier)
        => tier switch
        {
            SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.Bronze => MedalBronze,
            SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.Silver => MedalSilver,
            SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.Gold => MedalGold,
            _ => null,
        };

    private static string FormatRange(SilverArc.Unity.Shared.Configuration.CupRangeDefinition range)
    {
        var min = range.Min.ToString("N0");
        // A missing Max marks an open-ended top range and is shown as the infinity sign.
        var max = range.Max.HasValue ? range.Max.Value.ToString("N0") : "∞";
        return $"{min} – {max}";
    }

    private static string SignedValue(int v) => v > 0 ? $"+{v:N0}" : v < 0 ? v.ToString("N0") : "0";

    /// <summary>
    /// Builds a fully rounded panel (radius 14) with the same border width on all four sides and
    /// fixed 18/12 content padding.
    /// </summary>
    internal static StyleBoxFlat BuildRowStyle(Color bg, Color border, int borderWidth)
    {
        var box = new StyleBoxFlat
        {
            BgColor = bg,
            BorderColor = border,
            BorderWidthLeft = borderWidth,
            BorderWidthTop = borderWidth,
            BorderWidthRight = borderWidth,
            BorderWidthBottom = borderWidth,
            CornerRadiusTopLeft = 14,
            CornerRadiusTopRight = 14,
            CornerRadiusBottomLeft = 14,
            CornerRadiusBottomRight = 14,
        };
        box.ContentMarginLeft = 18; box.ContentMarginRight = 18;
        box.ContentMarginTop = 12; box.ContentMarginBottom = 12;
        return box;
    }

    /// <summary>
    /// Chip boxes differ from row boxes only in their fixed 2-pixel border, radius 12 and smaller
    /// 14/8 padding.
    /// </summary>
    private static StyleBoxFlat BuildChipStyle(Color bg, Color border)
    {
        var box = new StyleBoxFlat
        {
            BgColor = bg,
            BorderColor = border,
            BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
            CornerRadiusTopLeft = 12, CornerRadiusTopRight = 12,
            CornerRadiusBottomLeft = 12, CornerRadiusBottomRight = 12,
        };
        box.ContentMarginLeft = 14; box.ContentMarginRight = 14;
        box.ContentMarginTop = 8; box.ContentMarginBottom = 8;
        return box;
    }
}
