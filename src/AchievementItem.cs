/*
 * Shows one achievement row in a Godot UI. _Ready looks up the child nodes, so it must run before
 * Setup. Setup takes a definition and the player's progress and fills in the badge, title,
 * progress bar and the reward tier to display, cycling through several rewards with a fade. A
 * press and release close together on the row raises Tapped with the achievement id. The claim
 * button asks the game's achievement service to claim the highest pending level and stays locked
 * until OnClaimResponseReceived reports the result, which either plays a one-time claimed
 * animation or restores the pending visuals.
 */
using Godot;
using System.Collections.Generic;
using SilverArc.Unity.Shared.User;

namespace Calbemex;

public partial class AchievementItem : Control
{
    private TextureRect _badgeIcon;
    private Label _badgeLabel;
    private Label _titleLabel;
    private Label _descriptionLabel;
    private ProgressBar _progressBar;
    private Label _progressLabel;
    private TextureRect _rewardIcon;
    private Label _rewardLabel;
    private Button _claimButton;
    private Tween _claimPulseTween;
    private RippleFx _ripple;
    private CelebrationBurstFx _burstFx;
    /// <summary>
    /// Starts empty so the count checks in ShowReward and OnRotateTick hold before Setup has run.
    /// </summary>
    private List<AchievementReward> _rewards=new();
    private int _rotateIndex;
    /// <summary>
    /// Created lazily by StartRotation and kept for the life of the row, across later Setup calls.
    /// </summary>
    private Timer _rotateTimer;
    private AchievementDefinition _definition;
    /// <summary>
    /// Set when a claim request is sent and cleared only in OnClaimResponseReceived; while set, the
    /// button stays disabled and further presses do nothing.
    /// </summary>
    private bool _claimInFlight;
    private bool _hasPendingClaim;
    /// <summary>
    /// Makes PlayClaimedTransition run at most once per row; nothing in this class clears it.
    /// </summary>
    private bool _hasPlayedClaimedTransition;

    private static readonly Texture2D IconCoin = GD.Load<Texture2D>("res://assets/ui/icons/Icon_Golds.png");
    private static readonly Texture2D IconGem = GD.Load<Texture2D>("res://assets/ui/icons/Icon_Gems.png");
    private static readonly Texture2D IconXp = GD.Load<Texture2D>("res://assets/ui/icons/Icon_Energy_Green.png");
    private static readonly Texture2D BadgeDefault = GD.Load<Texture2D>("res://assets/ui/icons/RuneIcon_Frame_0.png");
    /// <summary>
    /// Holds a single texture, so only badge index 0 uses it and every higher tier falls back to
    /// BadgeDefault.
    /// </summary>
    private static readonly Texture2D[] BadgeByLevel =
    {
        GD.Load<Texture2D>("res://assets/ui/icons/RuneIcon_Frame_2.png"),
    };
    // Tap detection: press must end within 12px of press origin to count as a tap — treats small drags as scrolls.
    private const float TapMaxMovementPx = 12f;
    private Vector2 _pressPosition;
    private bool _isPressed;

    [Signal] public delegate void TappedEventHandler(string achievementId);

    public override void _Ready()
    {
        _badgeIcon = GetNode<TextureRect>("%BadgeIcon");
        _badgeLabel = GetNode<Label>("%BadgeLabel");
        _titleLabel = GetNode<Label>("%TitleLabel");
        _descriptionLabel = GetNode<Label>("%DescriptionLabel");
        _progressBar = GetNode<ProgressBar>("%ProgressBar");
        _progressLabel = GetNode<Label>("%ProgressLabel");
        _rewardIcon = GetNode<TextureRect>("%RewardIcon");
        _rewardLabel = GetNode<Label>("%RewardLabel");
        // The claim button is optional, which is why every later use checks it for null.
        _claimButton = GetNodeOrNull<Button>("%ClaimButton");
        if (_claimButton != null)
        {
            _claimButton.Pressed += OnClaimPressed;
            _claimButton.Visible = false;
        }

        _ripple = GetNodeOrNull<RippleFx>("%ClaimRipple");
        _burstFx = GetNodeOrNull<CelebrationBurstFx>("%BurstFx");
        // Pass lets the row see clicks while events it does not accept still reach parent
        // controls, such as a scrolling container handling drags.
        MouseFilter = MouseFilterEnum.Pass;
        GuiInput += OnRowGuiInput;
    }

    private void OnRowGuiInput(InputEvent @event)
    {
        // The Tapped signal needs the definition's id, so input is ignored until Setup has bound a
        // definition.
        if (_definition == null) return; // not bound yet
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } press:
                _isPressed = true;
                _pressPosition = press.Position;
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } release
                when _isPressed:
                _isPressed = false;
                if ((release.Position - _pressPosition).Length() < TapMaxMovementPx)
                {
                    // Only a real tap is accepted. A drag is left unaccepted so it can carry on to
                    // the parent.
                    AcceptEvent();
                    EmitSignal(SignalName.Tapped, _definition.Id);
                }
                break;
            case InputEventMouseMotion motion when _isPressed:
                // Once the pointer strays 12px or more the press is cancelled, so coming back near
                // the origin before release still doesn't count as a tap.
                if ((motion.Position - _pressPosition).Length() >= TapMaxMovementPx) _isPressed = false;
                break;
        }
    }
    public void Setup(
        AchievementDefinition def,
        int currentStatValue,
        int currentLevel,
        double progressToNext,
        bool hasPendingClaim)
    {
        _definition = def;
        _hasPendingClaim = hasPendingClaim;
        // With no levels, only the definition and pending flag are stored, and labels, bar and
        // claim button keep their previous state.
        if (def.Levels == null || def.Levels.Count == 0) return;

        // 1) Clamp currentLevel to [0, levels.Count].
        int level = Mathf.Clamp(currentLevel, 0, def.Levels.Count);

        // 2) Badge clamp BEFORE indexing:
        int badgeIdx = Mathf.Clamp(level > 0 ? level - 1 : 0, 0, def.Levels.Count - 1);

        // 3+4) Badge icon PNG + number.
        _badgeIcon.Texture = badgeIdx < BadgeByLevel.Length
            ? BadgeByLevel[badgeIdx]
            : BadgeDefault;
        // The badge shows the last achieved tier, or the first before any. With 5 levels,
        // currentLevel 7 clamps to 5, so badgeIdx is 4 and the label reads "5". currentLevel 0
        // gives badgeIdx 0 and the label reads "1".
        _badgeLabel.Text = (badgeIdx + 1).ToString();

        // 5+6) Title + description.
        _titleLabel.Text = def.FarsiTitle;
        _descriptionLabel.Text = def.FarsiDescription;

        // 7) ProgressBar min/max/value/%/0 edge.
        bool atMax = level >= def.Levels.Count;
        if (atMax)
        {
            // All tiers complete — show full bar.
            var last = def.Levels[def.Levels.Count - 1];
            _progressBar.MinValue = 0;
            // Max(1, …) keeps the bar's range above zero when the last tier requires 0.
            _progressBar.MaxValue = Mathf.Max(1, last.RequiredValue);
            _progressBar.Value = last.RequiredValue;
            _progressLabel.Text = $"{last.RequiredValue}/{last.RequiredValue}";
            TintFillCompleted();
        }
        else
        {
            var nextLevel = def.Levels[level]; // index 'level' = next unachieved tier
            _progressBar.MinValue = 0;
            _progressBar.MaxValue = Mathf.Max(1, nextLevel.RequiredValue);
            // The bar value is clamped to the range but the label shows the raw stat. For example,
            // 150 against 100 fills the bar and reads "150/100".
            _progressBar.Value = Mathf.Clamp(currentStatValue, 0, nextLevel.RequiredValue);
            _progressLabel.Text = $"{currentStatValue}/{nextLevel.RequiredValue}";
        }
        // Rewards area — when a claim is pending, show the rewards of the pending tier;
        // otherwise those of the next tier, or of the last tier once all are complete.
        var displayLevel = hasPendingClaim ? def.Levels[badgeIdx]
            : atMax ? def.Levels[def.Levels.Count - 1]
            : def.Levels[level]; // index 'level' = next unachieved tier
        // A pending claim shows the tier at badgeIdx, the last achieved one: with level 2, that is
        // Levels[1]. Null rewards become an empty list.
        _rewards = displayLevel.Rewards ?? new List<AchievementReward>();
        // With no rewards, the icon and label keep whatever they last showed, and an existing
        // timer's ticks return early.
        if (_rewards.Count > 0)
        {
            _rotateIndex = 0;
            ShowReward(0);
            // Rotation only starts for two or more rewards, and StartRotation reuses any timer
            // already running.
            if (_rewards.Count > 1) StartRotation();
        }

        ApplyClaimVisual(hasPendingClaim);
    }

    public void UpdateClaimState(bool hasPendingClaim)
    {
        // Ignoring a repeated state avoids restarting the pulse tween needlessly.
        if (_hasPendingClaim == hasPendingClaim) return;
        _hasPendingClaim = hasPendingClaim;
        ApplyClaimVisual(hasPendingClaim);
    }

    public void OnClaimResponseReceived(bool success)
    {
        // The lock is released on both outcomes so the button becomes usable again.
        _claimInFlight = false;
        if (_claimButton != null)
            _claimButton.Disabled = false;

        if (success)
            PlayClaimedTransition();
        else
            ApplyClaimVisual(_hasPendingClaim);
    }

    private void PlayClaimedTransition()
    {
        if (_hasPlayedClaimedTransition) return;
        _hasPlayedClaimedTransition = true;

        _ripple?.Play();
        _burstFx?.Play();
        StopClaimPulse();

        if (_claimButton != null)
            _claimButton.Visible = false;

        var fade = CreateTween();
        // The row fades to 60% opacity and stays dimmed as the claimed look.
        fade.TweenProperty(this, "modulate", new Color(1f, 1f, 1f, 0.6f), 0.25)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);

        // Centring the pivot makes the badge scale from its middle rather than its top-left
        // corner.
        _badgeIcon.PivotOffset = _badgeIcon.Size / 2;
        var badgeTween = CreateTween();
        badgeTween.SetTrans(Tween.TransitionType.Cubic);
        badgeTween.SetEase(Tween.EaseType.Out);
        // These steps run in sequence: the badge scales up to 1.2 over 0.18s, then back to 1 over
        // 0.14s.
        badgeTween.TweenProperty(_badgeIcon, "scale", Vector2.One * 1.2f, 0.18);
        badgeTween.TweenProperty(_badgeIcon, "scale", Vector2.One, 0.14);
    }

    private void OnClaimPressed()
    {
        if (_definition == null) return;
        if (_claimInFlight) return;

        var claimService = GameManager.Instance?.AchievementService;
        // Without a service reachable through GameManager, the press does nothing and the button
        // stays enabled.
        if (claimService == null) return;

        int highest = claimService.HighestPendingLevel(_definition.Id);
        // A value of 0 or less means no level is claimable, so no request is sent.
        if (highest <= 0) return;

        _claimInFlight = true;
        if (_claimButton != null)
            _claimButton.Disabled = true;

        // The button stays disabled until OnClaimResponseReceived is called with the result.
        claimService.SendClaimRequest(_definition.Id, highest);
    }

    private void ApplyClaimVisual(bool hasPendingClaim)
    {
        if (_claimButton == null) return;

        _claimButton.Visible = hasPendingClaim;
        if (hasPendingClaim)
        {
            // The button stays disabled if a request is still in flight when the pending state is
            // refreshed.
            _claimButton.Disabled = _claimInFlight;
            StartClaimPulse();
            return;
        }

        StopClaimPulse();
    }

    private void StartClaimPulse()
    {
        if (_claimButton == null) return;

        // Killing any existing pulse first keeps only one looping tween driving the button's
        // scale.
        StopClaimPulse();
        _claimPulseTween = CreateTween();
        // SetLoops with no argument repeats forever until StopClaimPulse kills it.
        _claimPulseTween.SetLoops();
        _claimPulseTween.TweenProperty(_claimButton, "scale", new Vector2(1.06f, 1.06f), 0.5)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);
        _claimPulseTween.TweenProperty(_claimButton, "scale", Vector2.One, 0.5)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);
    }

    private void StopClaimPulse()
    {
        _claimPulseTween?.Kill();
        _claimPulseTween = null;
        if (_claimButton != null)
            _claimButton.Scale = Vector2.One;
    }

    private void TintFillCompleted()
    {
        // Duplicating gives this bar its own stylebox, so the tint doesn't alter the theme
        // resource other controls use.
        var fill = _progressBar.GetThemeStylebox("fill")?.Duplicate() as StyleBox;
        if (fill is StyleBoxTexture texBox)
            texBox.ModulateColor = new Color(0.2f, 0.8f, 0.2f);

        if (fill != null)
            _progressBar.AddThemeStyleboxOverride("fill", fill); 
    }
    private void ShowReward(int index)
    {
        if (index < 0 || index >= _rewards.Count) return;
        var r = _rewards[index];
        _rewardLabel.Text = r.Amount.ToString();
        // Matching ignores case, and a null or unknown type falls back to the coin icon.
        _rewardIcon.Texture = r.Type?.ToLowerInvariant() switch
        {
            "coins" => IconCoin,
            "gems" => IconGem,
            "xp" => IconXp,
            _ => IconCoin,
        };
    }

    private void StartRotation()
    {
        if (_rotateTimer != null) return;
        // Autostart begins counting once the timer enters the tree through AddChild, firing every
        // 2 seconds.
        _rotateTimer = new Timer { WaitTime = 2.0, Autostart = true };
        _rotateTimer.Timeout += OnRotateTick;
        AddChild(_rotateTimer);
    }

    private void OnRotateTick()
    {
        // Stops a timer left from an earlier Setup from animating when there are no rewards.
        if (_rewards.Count == 0) return;
        // Fade-swap animation: fade out over 0.3s, switch reward, fade back in over 0.3s.
        var fade = CreateTween();
        fade.TweenProperty(_rewardIcon, "modulate:a", 0.0, 0.3);
        fade.Parallel().TweenProperty(_rewardLabel, "modulate:a", 0.0, 0.3);
        fade.TweenCallback(Callable.From(() =>
        {
            // The swap happens after the fade-out, while the icon and label are invisible. The
            // index wraps, so three rewards go 0, 1, 2, 0.
            _rotateIndex = (_rotateIndex + 1) % _rewards.Count;
            ShowReward(_rotateIndex);
        }));
        fade.TweenProperty(_rewardIcon, "modulate:a", 1.0, 0.3);
        fade.Parallel().TweenProperty(_rewardLabel, "modulate:a", 1.0, 0.3);
    }
}
