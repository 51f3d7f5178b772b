using Godot;
using System.Globalization;

namespace Calbemex;

/// <summary>
/// Result popup shown at the end of a match.
///
/// Win:    XP / Coin / Gem reward summary at the top, then the host-
///         supplied subtitle ("میزان تجربه و سکه محاسبه ..."); hides
///         the middle text label and widens the Continue button.
/// Loss:   No reward header — the middle text is shown unless the cups
///         changed, in which case the rewards row is shown instead.
///
/// The host calls <see cref="ShowResult"/> with the desired state.
/// </summary>
public partial class WinLossPanel : PanelContainer
{
    [Export] public bool PreviewWin { get; set; } = true;

    private const string WinTitle    = "شما برنده شدید..!";
    private const string LoseTitle  = "شما بازنده شدید..!";
    private const string DefaultSubtitle =
        "میزان تجربه و سکه محاسبه و اکانت شما اپدیت خواهد شد..!";
    private static readonly Color WinColor   = new(0.106f, 1.000f, 0.000f);
    private static readonly Color LoseColor = new(0.918f, 0.149f, 0.259f);

    private Label _title;
    private Label _subtitle;
    // Level-up banner. Hidden when no level crossing happened this result;
    // shown above the rewards row.
    private Label _levelUpBanner;
    // Shows "League X → League Y" when this result crossed a tier boundary.
    private Label _leagueChangeLabel;
    private HBoxContainer _rewardsHeader;
    private HBoxContainer _rewards;
    private Label _xpValue;
    private Label _coinValue;
    private Label _gemValue;
    // Cups chip: shows the signed Δcups for this match and the running total
    // after applying it. Hidden when there's nothing to report (zero Δcups
    // and zero current cups).
    private PanelContainer _cupChip;
    private Label _cupValue;
    private Label _cupTotal;
    private Label _middleText;
    private Button _continue;

    public override void _Ready()
    {
        _title           = GetNode<Label>("%Title");
        _subtitle        = GetNode<Label>("%Subtitle");
        _levelUpBanner   = GetNode<Label>("%LevelUpBanner");
        _leagueChangeLabel = GetNode<Label>("%LeagueChangeLabel");
        _rewardsHeader   = GetNode<HBoxContainer>("%RewardsHeader");
        _rewards         = GetNode<HBoxContainer>("%Rewards");
        _xpValue         = GetNode<Label>("%XpValue");
        _coinValue       = GetNode<Label>("%CoinValue");
        _gemValue        = GetNode<Label>("%GemValue");
        _cupChip         = GetNode<PanelContainer>("%CupChip");
        _cupValue        = GetNode<Label>("%CupValue");
        _cupTotal        = GetNode<Label>("%CupTotal");
        _middleText      = GetNode<Label>("%MiddleText");
        _continue        = GetNode<Button>("%ContinueBtn");
        // Subscribed once here; a second _Ready on the same instance would add the handler again.
        _continue.Pressed += OnContinuePressed;

        // When this panel runs as the current scene, fill it with a
        // sample result so it can be previewed on its own.
        if (GetTree()?.CurrentScene == this)
        {
            // These sample values exercise every optional element: positive delta, level-up banner
            // and league change.
            ShowResult(PreviewWin,
                DefaultSubtitle,
                xpEarned: 45,
                coinsEarned: 120,
                gemsEarned: 0,
                cupsDelta: 25, newCups: 420,
                leveledUp: true, newLevel: 8,
                tierChanged: true, prevTierLabel: "Bronze-Medium", newTierLabel: "Bronze-High");
        }
    }

    /// <summary>
    /// Convenience overload for hosts that don't track a cups delta.
    /// Hides the cups chip, the level-up banner and the league change.
    /// </summary>
    public void ShowResult(bool didWin, string subtitle, int xpEarned, int coinsEarned, int gemsEarned)
        => ShowResult(didWin, subtitle, xpEarned, coinsEarned, gemsEarned,
            cupsDelta: 0, newCups: 0, leveledUp: false, newLevel: 0,
            tierChanged: false, prevTierLabel: "", newTierLabel: "");

    /// <summary>
    /// Primary entry point with all reward chips.
    /// <paramref name="cupsDelta"/> is shown signed ("+25" / "-10") and
    /// <paramref name="newCups"/> is the running total shown after the
    /// delta applies. Pass <c>cupsDelta=0, newCups=0</c> to hide the chip.
    ///
    /// <paramref name="leveledUp"/> shows the level-up banner above the
    /// rewards when <paramref name="newLevel"/> is positive.
    ///
    /// <paramref name="tierChanged"/> shows "League X → League Y" when both
    /// tier labels are non-empty.
    /// </summary>
    public void ShowResult(bool didWin, string subtitle,
        int xpEarned, int coinsEarned, int gemsEarned,
        int cupsDelta, int newCups,
        bool leveledUp, int newLevel,
        bool tierChanged, string prevTierLabel, string newTierLabel)
    {
        _title.Text = didWin ? WinTitle : LoseTitle;
        _title.AddThemeColorOverride("font_color", didWin ? WinColor : LoseColor);

        // Whitespace-only text also falls back to the default, so a host cannot blank the subtitle
        // by passing "" or spaces.
        _subtitle.Text = string.IsNullOrWhiteSpace(subtitle) ? DefaultSubtitle : subtitle;

        _xpValue.Text   = xpEarned.ToString("N0", CultureInfo.InvariantCulture);
        _coinValue.Text = coinsEarned.ToString("N0", CultureInfo.InvariantCulture);
        _gemValue.Text  = gemsEarned.ToString("N0", CultureInfo.InvariantCulture);

        // Cups chip: prefix "+" for gains so the player sees direction at a
        // glance; losses already carry their "-" by virtue of being negative.
        var sign = cupsDelta >= 0 ? "+" : "";
        // A zero delta takes the "+" branch and reads "+0"; N0 with the invariant culture groups
        // thousands with commas, so 1500 shows as "+1,500".
        _cupValue.Text = sign + cupsDelta.ToString("N0", CultureInfo.InvariantCulture);
        _cupValue.AddThemeColorOverride("font_color",
            cupsDelta > 0
                ? new Color(1f, 0.92f, 0.5f)        // gold tint on gain
                : cupsDelta < 0
                    ? new Color(1f, 0.45f, 0.45f)   // soft red on loss
                    : new Color(0.85f, 0.88f, 0.95f)); // neutral on zero
        _cupTotal.Text = newCups.ToString("N0", CultureInfo.InvariantCulture);
        // Hide chip entirely when there is nothing to report (cupsDelta=0
        // AND newCups=0). Otherwise show — even a 0-delta with non-zero
        // newCups is informative ("you hold X cups").
        _cupChip.Visible = cupsDelta != 0 || newCups > 0;

        // League change banner: shown only when a tier boundary was crossed.
        _leagueChangeLabel.Visible = tierChanged && !string.IsNullOrEmpty(prevTierLabel) && !string.IsNullOrEmpty(newTierLabel);
        // Text is only rewritten when visible, so a hidden label keeps whatever text the previous
        // call left in it.
        if (_leagueChangeLabel.Visible)
            _leagueChangeLabel.Text = $"{prevTierLabel} → {newTierLabel}";

        // Level-up banner above the rewards. The host gates this on
        // leveledUp; we just mirror it.
        _levelUpBanner.Visible = leveledUp && newLevel > 0;
        // A leveledUp flag with newLevel 0 or below keeps the banner hidden, matching the
        // convenience overload that passes newLevel 0.
        if (_levelUpBanner.Visible)
            _levelUpBanner.Text = $"ارتقاء به سطح {newLevel}!";

        // Rewards header appears on wins only; the rewards row appears on
        // wins and whenever the cups changed.
        _rewardsHeader.Visible = didWin;
        // The rewards row follows the cup delta only, not newCups, so a loss with zero delta hides
        // the row even when the cups chip would show a non-zero total.
        _rewards.Visible       = didWin || cupsDelta != 0;

        // Middle text only when the rewards row is hidden; the Continue
        // button is wider on wins.
        _middleText.Visible    = !didWin && !_rewards.Visible;
        // Sizes are minimums only; layout may still grow the button beyond them.
        _continue.CustomMinimumSize = didWin
            ? new Vector2(1100, 110)
            : new Vector2(320, 100);

        // Shown last so every label is filled before the panel appears; calling again simply
        // overwrites the previous result.
        Visible = true;
    }

    private void OnContinuePressed()
    {
        // Hidden first so the preview branch below also closes the panel.
        Visible = false;

        // The tree-scene preview generates a deterministic example result.
        // Do not touch match/online state while this control is only previewing.
        if (GetTree()?.CurrentScene == this)
            return;

        // Tear down the match state and route the player home.
        (GetTree().CurrentScene as MatchControllerBase)?.LeaveGame();
        // The scene change is deferred by the engine, so the leave call above finishes before this
        // panel's scene is freed.
        GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
    }
}
