/*
 * Shows a lobby card for one game. On ready it looks up its child nodes, fills the texts, applies
 * accent button styles and builds a league strip from GameManager state, then hides and shrinks
 * the pivot wrapper until PlayEntryAnimation fades and scales it in and starts an endless icon
 * pulse. Hover (polled each frame off mobile), press and release on the panel, and the play button
 * all drive scale tweens on that same pivot and raise Activated with the game key. Each animation
 * kind owns one tween field that is killed before it is replaced, and SetInteractable gates input,
 * tweens and the button together.
 */
using Godot;
using SilverArc.Unity.Shared;
using SilverArc.Unity.Shared.Configuration;

namespace Calbemex;

/// <summary>
/// Lobby game tile. A full-size PivotWrapper holds the card so all scaling (idle/hover/press/entry/
/// exit) pivots from the card centre. Card-area input is GUI input on the panel; the PlayButton
/// raises the same activation.
/// </summary>
public partial class GameCardController : Control
{
    /// <summary>
    /// Raised with GameKey exactly as exported, not normalized, on a left-button release on the
    /// panel or a play-button press, and only while interactable.
    /// </summary>
    [Signal] public delegate void ActivatedEventHandler(string gameKey);

    /// <summary>
    /// Loaded once when the class initializes and shared by every card; MedalFor chooses among
    /// these three.
    /// </summary>
    private static readonly Texture2D MedalBronze = GD.Load<Texture2D>(
        "res://assets/ui/icons/Icon_ImageIcon_Medal_Bronze.png");
    private static readonly Texture2D MedalSilver = GD.Load<Texture2D>(
        "res://assets/ui/icons/Icon_ImageIcon_Medal_Silver.png");
    private static readonly Texture2D MedalGold = GD.Load<Texture2D>(
        "res://assets/ui/icons/Icon_ImageIcon_Medal_Gold.png");

    [Export] public string GameKey { get; set; } = "";
    [Export] public string TitleText { get; set; } = "";
    [Export] public string SubtitleText { get; set; } = "۲ نفره";
    [Export] public Texture2D? IconTexture { get; set; }
    [Export] public GameAccent Accent { get; set; } = GameAccent.Blue;

    private Control _pivot = null!;
    private PanelContainer _panel = null!;
    private TextureRect _icon = null!;
    private Label _titleLabel = null!;
    private Label _subtitleLabel = null!;
    private Button _playButton = null!;
    private VBoxContainer _leagueStrip = null!;
    private Label _cupsValue = null!;
    private TextureRect _medalIcon = null!;
    private Label _tierShortLabel = null!;
    private Label _rewardLine = null!;

    /// <summary>
    /// One field per animation kind, so starting a new tween of that kind can kill the old one
    /// first; hover and press both write the pivot scale, so the tween started last wins.
    /// </summary>
    private Tween? _hoverTween;
    private Tween? _pressTween;
    private Tween? _idleTween;
    private Tween? _entryTween;
    private Tween? _exitTween;

    /// <summary>
    /// _hovered holds the result of the last polled inside-test so _Process reacts only when it
    /// changes; _pollHover is false on mobile builds.
    /// </summary>
    private bool _interactable = true;
    private bool _hovered;
    private bool _pollHover;

    public override void _Ready()
    {
        _pivot = GetNode<Control>("%PivotWrapper");
        _panel = GetNode<PanelContainer>("%CardPanel");
        _icon = GetNode<TextureRect>("%Icon");
        _titleLabel = GetNode<Label>("%TitleLabel");
        _subtitleLabel = GetNode<Label>("%SubtitleLabel");
        _playButton = GetNode<Button>("%PlayButton");
        _leagueStrip = GetNode<VBoxContainer>("%LeagueStrip");
        _cupsValue = GetNode<Label>("%CupsValue");
        _medalIcon = GetNode<TextureRect>("%MedalIcon");
        _tierShortLabel = GetNode<Label>("%TierShortLabel");
        _rewardLine = GetNode<Label>("%RewardLine");

        // Without an exported texture the icon keeps the texture set in the scene.
        if (IconTexture != null)
        {
            _icon.Texture = IconTexture;
        }

        _titleLabel.Text = TitleText;
        _subtitleLabel.Text = SubtitleText;
        ApplyAccentStyles();
        ApplyLeagueContext();

        // Starts hidden at 0.85 scale, the same values PlayEntryAnimation starts from, so the card
        // doesn't show at full size before its entry runs.
        _pivot.Modulate = new Color(1f, 1f, 1f, 0f);
        _pivot.Scale = new Vector2(0.85f, 0.85f);

        _panel.GuiInput += OnCardGuiInput;
        _playButton.Pressed += OnPlayPressed;
        // Re-centres the pivot whenever the wrapper resizes; the deferred call covers the first
        // layout, since Size may not be final yet during _Ready.
        _pivot.Resized += UpdatePivot;
        CallDeferred(MethodName.UpdatePivot);

        // Hover comes from polling the mouse position each frame; on mobile _Process is switched
        // off entirely.
        _pollHover = !OS.HasFeature("mobile");
        SetProcess(_pollHover);
    }

    public override void _Process(double delta)
    {
        // While not interactable, polling stops and _hovered stays false as SetInteractable left
        // it, so re-enabling with the pointer already over the card triggers a fresh hover enter
        // on the next frame.
        if (!_pollHover || !_interactable)
        {
            return;
        }

        // Example: for a panel at (100,100) sized 200x300, a mouse at (150,350) is inside; the
        // first such frame sets _hovered and tweens to 1.05, and later frames return early until
        // the pointer leaves.
        var inside = _panel.GetGlobalRect().HasPoint(_panel.GetGlobalMousePosition());
        if (inside == _hovered)
        {
            return;
        }

        _hovered = inside;
        if (inside)
        {
            OnHoverEnter();
        }
        else
        {
            OnHoverExit();
        }
    }

    public override void _ExitTree()
    {
        // Kills every tween so none keeps animating nodes that are leaving the tree.
        _hoverTween?.Kill();
        _pressTween?.Kill();
        _idleTween?.Kill();
        _entryTween?.Kill();
        _exitTween?.Kill();
    }

    private void UpdatePivot()
    {
        // Scale is applied about PivotOffset, so half the size centres it; a 240x320 wrapper gets
        // (120,160).
        _pivot.PivotOffset = _pivot.Size / 2f;
    }

    // ---------------- Animation ----------------

    public void PlayEntryAnimation(float delay)
    {
        // Resets to the hidden, shrunken start so repeated calls replay from the same state.
        _entryTween?.Kill();
        _pivot.Modulate = new Color(1f, 1f, 1f, 0f);
        _pivot.Scale = new Vector2(0.85f, 0.85f);

        _entryTween = CreateTween()
            .SetEase(Tween.EaseType.Out)
            .SetTrans(Tween.TransitionType.Cubic);
        // The interval delays both the fade and the scale, so callers can stagger several cards
        // with different delays.
        if (delay > 0f)
        {
            _entryTween.TweenInterval(delay);
        }

        _entryTween.TweenProperty(_pivot, "modulate:a", 1f, 0.55);
        // Parallel joins this step with the fade, so both run for 0.55 s; the callback after them
        // waits for both before starting the pulse.
        _entryTween.Parallel().TweenProperty(_pivot, "scale", Vector2.One, 0.55);
        _entryTween.TweenCallback(Callable.From(StartIdlePulse));
    }

    private void StartIdlePulse()
    {
        _idleTween?.Kill();
        // SetLoops with no count loops forever, growing the icon to 1.05 and back over 3.2 s per
        // loop; it scales the icon, not the pivot, so it combines with hover and press scaling.
        _idleTween = CreateTween().SetLoops().SetEase(Tween.EaseType.InOut).SetTrans(Tween.TransitionType.Sine);
        _idleTween.TweenProperty(_icon, "scale", new Vector2(1.05f, 1.05f), 1.6);
        _idleTween.TweenProperty(_icon, "scale", Vector2.One, 1.6);
    }

    /// <summary>Selected card pops out (scale up) before launching the game scene.</summary>
    public SignalAwaiter PlayExitSelected()
    {
        // Stops hover, press and pulse tweens first so nothing else writes the pivot scale during
        // the pop.
        KillInteractionTweens();
        _idleTween?.Kill();

        _exitTween?.Kill();
        _exitTween = CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        _exitTween.TweenProperty(_pivot, "scale", new Vector2(1.12f, 1.12f), 0.3);
        // Awaiting the returned awaiter resumes after the 0.3 s scale to 1.12 finishes.
        return ToSignal(_exitTween, Tween.SignalName.Finished);
    }

    /// <summary>Unselected cards fade out of their grid slot.</summary>
    public void PlayExitUnselected()
    {
        KillInteractionTweens();
        _idleTween?.Kill();

        _exitTween?.Kill();
        _exitTween = CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        // Only alpha is tweened; the pivot scale stays where it was.
        _exitTween.TweenProperty(_pivot, "modulate:a", 0f, 0.3);
    }

    // ---------------- Interaction ----------------

    public void SetInteractable(bool value)
    {
        _interactable = value;
        _playButton.Disabled = !value;

        _pivot.MouseFilter = value ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        // Disabling kills hover and press tweens mid-flight, pauses rather than kills the pulse so
        // enabling can resume it, and snaps the pivot back to 1.
        if (!value)
        {
            KillInteractionTweens();
            _idleTween?.Pause();
            _pivot.Scale = Vector2.One;
            _hovered = false;
        }
        else
        {
            _idleTween?.Play();
        }
    }

    private void KillInteractionTweens()
    {
        _hoverTween?.Kill();
        _pressTween?.Kill();
    }

    private void OnHoverEnter()
    {
        _hoverTween?.Kill();
        _hoverTween = CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        _hoverTween.TweenProperty(_pivot, "scale", new Vector2(1.05f, 1.05f), 0.2);
    }

    private void OnHoverExit()
    {
        _hoverTween?.Kill();
        _hoverTween = CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        _hoverTween.TweenProperty(_pivot, "scale", Vector2.One, 0.2);
    }

    private void OnCardGuiInput(InputEvent @event)
    {
        if (!_interactable)
        {
            return;
        }

        // Only the left button counts; motion, other buttons and other events are ignored.
        if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mouseButton)
        {
            return;
        }

        if (mouseButton.Pressed)
        {
            _pressTween?.Kill();
            _pressTween = CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
            _pressTween.TweenProperty(_pivot, "scale", new Vector2(0.96f, 0.96f), 0.08);
        }
        else
        {
            _pressTween?.Kill();
            _pressTween = CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
            // Release settles to the hover scale if the polled pointer is over the card, otherwise
            // to 1; on mobile _hovered never becomes true, so it always settles to 1.
            var settle = _hovered ? new Vector2(1.05f, 1.05f) : Vector2.One;
            _pressTween.TweenProperty(_pivot, "scale", settle, 0.12);

            // Activation fires on the release event, not on the press.
            EmitSignal(SignalName.Activated, GameKey);
        }
    }

    private void OnPlayPressed()
    {
        if (!_interactable)
        {
            return;
        }

        // Same signal and payload as the card release path, so listeners can't tell the two apart.
        EmitSignal(SignalName.Activated, GameKey);
    }

    /// <summary>
    /// Leagues-and-cups context on the lobby tile (display only — tile still emits Activated for
    /// launch): current cups/tier for this game + the configured win reward.
    /// </summary>
    public void ApplyLeagueContext()
    {
        // Guards calls made before _Ready has looked up the nodes, since this method is public.
        if (_leagueStrip == null)
        {
            return;
        }

        // A key that normalizes to empty hides the whole strip.
        var gameId = GameIds.Normalize(GameKey);
        if (string.IsNullOrEmpty(gameId))
        {
            _leagueStrip.Visible = false;
            return;
        }

        // Missing stats for this game count as 0 cups. The sub-level comes from a separate config
        // chain where any missing link yields null, which hides the reward line below.
        var cups = GameManager.Instance.PlayerState.Stats.Get(gameId)?.Cups.CurrentCups ?? 0;
        var league = GameManager.Instance.League.Resolve(gameId, cups);
        var sub = GameManager.Instance.League.GetConfig(gameId)?.GetLeagueFromCups(cups)?.GetSubLevelFromCups(cups);

        _leagueStrip.Visible = true;
        // N0 formats with thousands grouping and no decimals using the current culture, e.g. 1234
        // as "1,234" under an English culture.
        _cupsValue.Text = cups.ToString("N0");
        var medal = MedalFor(league.Tier);
        _medalIcon.Texture = medal;
        // Any tier without a medal texture hides the icon instead of showing an empty slot.
        _medalIcon.Visible = medal != null;
        _tierShortLabel.Text = TierShort(league);
        if (sub != null)
        {
            var win = sub.Rewards.Win;
            _rewardLine.Text = "جایزه بُرد: +" + win.Coins.ToString("N0") + "🪙  +" + win.Cups + "🏆";
            _rewardLine.Visible = true;
        }
        else
        {
            _rewardLine.Visible = false;
        }
    }

    /// <summary>
    /// Any tier other than Bronze, Silver or Gold gets no medal.
    /// </summary>
    private static Texture2D? MedalFor(LeagueResolver.LeagueTier tier) => tier switch
    {
        LeagueResolver.LeagueTier.Bronze => MedalBronze,
        LeagueResolver.LeagueTier.Silver => MedalSilver,
        LeagueResolver.LeagueTier.Gold => MedalGold,
        _ => null,
    };

    private static string TierShort(LeagueResolver.Resolved league)
    {
        // None returns the dash at once; otherwise the sub-level label is appended after a middle
        // dot only when it maps to non-empty text.
        if (league.Tier == LeagueResolver.LeagueTier.None)
        {
            return "—";
        }
        var tier = league.Tier switch
        {
            LeagueResolver.LeagueTier.Bronze => "برنز",
            LeagueResolver.LeagueTier.Silver => "نقره",
            LeagueResolver.LeagueTier.Gold => "طلا",
            _ => "—",
        };
        var sub = league.SubLevel switch
        {
            LeagueResolver.SubLevel.Beginner => "پایه",
            LeagueResolver.SubLevel.Intermediate => "میانه",
            LeagueResolver.SubLevel.Advanced => "عالی",
            _ => "",
        };
        return string.IsNullOrEmpty(sub) ? tier : tier + " · " + sub;
    }

    private void ApplyAccentStyles()
    {
        string normalPath;
        string pressedPath;
        // Any accent other than Green and Orange, Blue included, uses the blue styles.
        switch (Accent)
        {
            case GameAccent.Green:
                normalPath = "res://assets/theme/styles/btn_green.tres";
                pressedPath = "res://assets/theme/styles/btn_green_pressed.tres";
                break;
            case GameAccent.Orange:
                normalPath = "res://assets/theme/styles/btn_orange.tres";
                pressedPath = "res://assets/theme/styles/btn_orange_pressed.tres";
                break;
            default:
                normalPath = "res://assets/theme/styles/btn_blue.tres";
                pressedPath = "res://assets/theme/styles/btn_blue_pressed.tres";
                break;
        }

        var normalStyle = GD.Load<StyleBox>(normalPath);
        var pressedStyle = GD.Load<StyleBox>(pressedPath);
        _playButton.AddThemeStyleboxOverride("normal", normalStyle);
        _playButton.AddThemeStyleboxOverride("pressed", pressedStyle);
        // Hover reuses the normal style, so hovering the button does not change its look.
        _playButton.AddThemeStyleboxOverride("hover", normalStyle);
    }
}
