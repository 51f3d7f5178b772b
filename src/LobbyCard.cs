/*
 * Drives one lobby player slot through three visual states, empty, filled and ready, tracked in
 * CurrentState. ShowEmpty and ShowFilled set the slot's identity and content, and SetReady changes
 * only the ready flag of a slot that is already filled. ShowFilled and SetReady both go through
 * ApplyReadyVisuals, which swaps the chrome and badge styles and picks an animation: a one-off
 * burst on entering ready, or a looping pulse while not ready. The chrome style variants are built
 * once in _Ready from the panel's theme stylebox, before the first ShowEmpty uses them.
 */
using Godot;
using SilverArc.Messages;

namespace Calbemex;

/// <summary>
/// A player slot card in the matchmaking lobby. A card is either empty
/// (waiting for a player), filled (player present, not ready) or ready.
/// When AllowEmptyState is false the card hides itself instead of showing
/// the empty slot.
/// </summary>
public partial class LobbyCard : Control
{
    /// <summary>
    /// When false, ShowEmpty only hides the card and returns early, so TitlePlayerId, DisplayName,
    /// IsHost and CurrentState keep their previous values.
    /// </summary>
    [Export] public bool AllowEmptyState { get; set; } = true;

    public string TitlePlayerId { get; private set; } = "";
    public string DisplayName { get; private set; } = "";
    public bool IsHost { get; private set; }
    /// <summary>
    /// ShowFilled and SetReady read the previous value of this field to decide whether the ready
    /// burst plays.
    /// </summary>
    public State CurrentState { get; private set; } = State.Empty;

    private Panel _chrome = null!;
    private VBoxContainer _filledContent = null!;
    private VBoxContainer _emptyContent = null!;
    private AvatarDisplay _avatar = null!;
    private Label _nameLabel = null!;
    private Label _levelLabel = null!;
    private ProgressBar _xpBar = null!;
    private Label _xpCountLabel = null!;
    private PanelContainer _readyBadge = null!;
    private Label _readyBadgeLabel = null!;
    private Label _emptyLabel = null!;

    /// <summary>
    /// These stay null when the chrome's "panel" stylebox is not a StyleBoxFlat; the style-override
    /// steps then do nothing and the chrome keeps its theme look.
    /// </summary>
    private StyleBoxFlat? _chromeIdleStyle;
    private StyleBoxFlat? _chromeReadyStyle;
    private StyleBoxFlat? _chromeEmptyStyle;

    /// <summary>
    /// The pulse tween loops forever, so it must be killed through StopPulse before a new one
    /// starts or the node leaves the tree.
    /// </summary>
    private Tween? _pulseTween;
    private Tween? _xpTween;

    public override void _Ready()
    {
        // The "%" prefix looks nodes up by scene-unique name, so each of these must be marked
        // unique in the card's scene.
        _chrome = GetNode<Panel>("%Chrome");
        _filledContent = GetNode<VBoxContainer>("%FilledContent");
        _emptyContent = GetNode<VBoxContainer>("%EmptyContent");
        _avatar = GetNode<AvatarDisplay>("%AvatarDisplay");
        _nameLabel = GetNode<Label>("%NameLabel");
        _levelLabel = GetNode<Label>("%LevelLabel");
        _xpBar = GetNode<ProgressBar>("%XpBar");
        _xpCountLabel = GetNode<Label>("%XpCountLabel");
        _readyBadge = GetNode<PanelContainer>("%ReadyBadge");
        _readyBadgeLabel = GetNode<Label>("%ReadyBadgeLabel");
        _emptyLabel = GetNode<Label>("%EmptyLabel");

        // The styles are cached first so that the initial ShowEmpty can apply the empty chrome
        // style.
        CacheChromeStyles();
        ShowEmpty();
    }

    public override void _ExitTree()
    {
        StopPulse();
        _xpTween?.Kill();
    }

    /// <summary>
    /// Capture the chrome's current theme stylebox and build idle, ready
    /// and empty variants of it.
    /// </summary>
    private void CacheChromeStyles()
    {
        if (_chrome.GetThemeStylebox("panel") is StyleBoxFlat baseStyle)
        {
            // Each variant is a duplicate, so editing its borders or colours leaves the shared
            // theme resource untouched.
            _chromeIdleStyle = (StyleBoxFlat)baseStyle.Duplicate();
            _chromeReadyStyle = (StyleBoxFlat)baseStyle.Duplicate();
            _chromeReadyStyle.BorderColor = LobbyVisualTokens.BadgeColors.ReadyFill;
            _chromeReadyStyle.BorderWidthLeft = 4;
            _chromeReadyStyle.BorderWidthTop = 4;
            _chromeReadyStyle.BorderWidthRight = 4;
            _chromeReadyStyle.BorderWidthBottom = 4;

            _chromeEmptyStyle = (StyleBoxFlat)baseStyle.Duplicate();
            // Darkens the fill to 60% and its alpha to 80%; for example, a background of (0.5,
            // 0.5, 0.5, 1) becomes (0.3, 0.3, 0.3, 0.8).
            _chromeEmptyStyle.BgColor = new Color(
                _chromeEmptyStyle.BgColor.R * 0.6f,
                _chromeEmptyStyle.BgColor.G * 0.6f,
                _chromeEmptyStyle.BgColor.B * 0.6f,
                _chromeEmptyStyle.BgColor.A * 0.8f);
            _chromeEmptyStyle.BorderColor = LobbyVisualTokens.BadgeColors.EmptyFill;
        }
    }

    /// <summary>
    /// Put the card into the empty "waiting for player" state, or hide it
    /// when empty slots are not allowed.
    /// </summary>
    public void ShowEmpty(string label = "منتظر بازیکن…")
    {
        if (!AllowEmptyState)
        {
            // Empty slots are not shown for this card.
            Visible = false;
            return;
        }

        Visible = true;
        TitlePlayerId = "";
        DisplayName = "";
        IsHost = false;
        CurrentState = State.Empty;
        // Stops any not-ready pulse and resets the badge's modulate and scale before the badge is
        // hidden.
        StopPulse();

        if (_chromeEmptyStyle != null)
        {
            _chrome.AddThemeStyleboxOverride("panel", _chromeEmptyStyle);
        }

        _filledContent.Visible = false;
        _readyBadge.Visible = false;
        _emptyContent.Visible = true;
        _emptyLabel.Text = label;
    }

    /// <summary>
    /// Populate the card with a player: name, avatar, level, XP bar and
    /// ready badge.
    /// </summary>
    public void ShowFilled(LobbyPlayerInfo player)
    {
        // The previous state is captured before CurrentState is overwritten a few lines below.
        bool wasEmpty = CurrentState == State.Empty;
        bool wasReady = CurrentState == State.Ready;

        Visible = true;
        TitlePlayerId = player.TitlePlayerId ?? "";
        DisplayName = player.DisplayName ?? "";
        IsHost = player.IsHost;
        CurrentState = player.IsReady ? State.Ready : State.Filled;

        _emptyContent.Visible = false;
        _filledContent.Visible = true;

        _nameLabel.Text = DisplayName;

        if (!string.IsNullOrEmpty(player.AvatarUrl))
        {
            _avatar.SetAvatar(player.AvatarUrl, showFullBody: true);
        }

        _levelLabel.Text = $"Lv {player.UserLevel}";

        // A required XP of zero or less is treated as 1, so the bar always has a positive range.
        // The current XP is clamped to that range, so 150 of 100 fills the bar to 100, while the
        // label below still prints the raw "150 / 100 XP".
        int required = player.UserRequiredXP > 0 ? player.UserRequiredXP : 1;
        int current = Mathf.Clamp(player.UserCurrentXP, 0, required);
        _xpBar.MinValue = 0;
        _xpBar.MaxValue = required;
        // Any unfinished XP tween is killed so that two tweens do not drive the bar's value at
        // once.
        _xpTween?.Kill();
        _xpTween = CreateTween();
        _xpTween.TweenProperty(_xpBar, "value", current, 0.4)
            .SetEase(Tween.EaseType.Out)
            .SetTrans(Tween.TransitionType.Cubic);
        _xpCountLabel.Text = $"{player.UserCurrentXP} / {player.UserRequiredXP} XP";

        // The burst plays only on a Filled-to-Ready change. A player who arrives already ready on
        // an empty slot, or who is ready again on a ready slot, gets no burst.
        ApplyReadyVisuals(player.IsReady, animate: !wasReady && player.IsReady && !wasEmpty);
    }

    /// <summary>
    /// Update the ready state of a filled card, animating the transition
    /// into ready and pulsing the badge while not ready. No-op on empty
    /// cards.
    /// </summary>
    public void SetReady(bool isReady)
    {
        // SetReady does nothing on an empty slot; a player has to be placed with ShowFilled first.
        if (CurrentState == State.Empty)
        {
            return;
        }

        bool wasReady = CurrentState == State.Ready;
        CurrentState = isReady ? State.Ready : State.Filled;
        ApplyReadyVisuals(isReady, animate: !wasReady && isReady);
    }

    private void ApplyReadyVisuals(bool isReady, bool animate)
    {
        // A null style, when caching failed, leaves the current chrome override in place.
        var chromeStyle = isReady ? _chromeReadyStyle : _chromeIdleStyle;
        if (chromeStyle != null)
        {
            _chrome.AddThemeStyleboxOverride("panel", chromeStyle);
        }

        _readyBadge.Visible = true;
        _readyBadgeLabel.Text = isReady
            ? "آماده"
            : "آماده سازی…";

        if (_readyBadge.GetThemeStylebox("panel") is StyleBoxFlat badgeStyle)
        {
            // After the first call, GetThemeStylebox returns the previous tinted override, but
            // both colours are set again here, so the result does not depend on it.
            var tinted = (StyleBoxFlat)badgeStyle.Duplicate();
            tinted.BgColor = isReady
                ? LobbyVisualTokens.BadgeColors.ReadyFill
                : LobbyVisualTokens.BadgeColors.NotReadyFill;
            tinted.BorderColor = tinted.BgColor;
            _readyBadge.AddThemeStyleboxOverride("panel", tinted);
        }

        // Any running pulse is stopped first, so at most one pulse tween exists after the branch
        // below.
        StopPulse();

        if (isReady)
        {
            if (animate)
            {
                PlayReadyBurst();
            }
        }
        else
        {
            StartNotReadyPulse();
        }
    }

    private void PlayReadyBurst()
    {
        _readyBadge.Scale = Vector2.One;
        _readyBadge.Modulate = Colors.White;

        // Both scale steps are in one parallel tween; the 0.12 s delay on the second step makes
        // them run one after the other: up to 1.15 over 0.12 s, then back to 1 over 0.14 s.
        var burst = CreateTween().SetParallel(true);
        burst.TweenProperty(_readyBadge, "scale",
            new Vector2(1.15f, 1.15f),
            0.12)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);
        burst.TweenProperty(_readyBadge, "scale",
            Vector2.One,
            0.14)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.In)
            .SetDelay(0.12);

        // This tween runs its steps in sequence: it brightens the chrome to 1.4 over 0.15 s, then
        // returns it to white over 0.35 s, for 0.5 s in all.
        var chromeBurst = CreateTween();
        chromeBurst.TweenProperty(_chrome, "modulate",
            new Color(1.4f, 1.4f, 1.4f, 1f),
            0.15)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.Out);
        chromeBurst.TweenProperty(_chrome, "modulate",
            Colors.White,
            0.35)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.In);
    }

    private void StartNotReadyPulse()
    {
        // Alpha starts at 0.85, then loops between 1 and 0.75 with 0.6 s per step, giving a 1.2 s
        // cycle. SetLoops with no argument repeats without end.
        _readyBadge.Modulate = new Color(1f, 1f, 1f, 0.85f);
        _pulseTween = CreateTween().SetLoops();
        _pulseTween.TweenProperty(_readyBadge, "modulate:a",
            1f,
            0.6)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);
        _pulseTween.TweenProperty(_readyBadge, "modulate:a",
            0.75f,
            0.6)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);
    }

    /// <summary>
    /// StopPulse also resets scale and modulate, so each caller starts from a neutral badge.
    /// </summary>
    private void StopPulse()
    {
        _pulseTween?.Kill();
        _pulseTween = null;
        _readyBadge.Modulate = Colors.White;
        _readyBadge.Scale = Vector2.One;
    }

    public enum State
    {
        Empty,
        Filled,
        Ready,
    }
}
