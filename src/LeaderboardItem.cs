/*
 * Drives one leaderboard row: it shows an entry's name, score, rank badge and avatar, and tints
 * the accent bar and avatar ring by rank or league tier. _Ready caches the child nodes, so the
 * public methods work only after the row is in the tree. SetData stores the rank, and
 * SetTierAccent reads it, so SetData must come first. Clicking the rank icon emits
 * RoadmapRequested only after SetHighlight(true) has marked the row as the current player's.
 */
using Godot;
using SilverArc.Unity.Shared.Configuration;

namespace Calbemex;

public partial class LeaderboardItem : Control
{
    /// <summary>
    /// Static fields, so each texture is loaded once and shared by every row; RankFrame is the
    /// badge behind the numeric label for ranks past 3.
    /// </summary>
    private static readonly Texture2D MedalGold   = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Gold.png");
    private static readonly Texture2D MedalSilver = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Silver.png");
    private static readonly Texture2D MedalBronze = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Medal_Bronze.png");
    private static readonly Texture2D RankFrame   = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Ranking.png");

    /// <summary>
    /// The same four colors serve both rank and tier mapping, so a top-three rank and the matching
    /// league tier share one color.
    /// </summary>
    private static readonly Color AccentGold   = new(1.00f, 0.80f, 0.25f, 1f);
    private static readonly Color AccentSilver = new(0.80f, 0.85f, 0.92f, 1f);
    private static readonly Color AccentBronze = new(0.85f, 0.55f, 0.30f, 1f);
    private static readonly Color AccentBlue   = new(0.15f, 0.55f, 0.95f, 1f);

    /// <summary>
    /// Read only in _Ready, so setting it after the row is ready changes nothing.
    /// </summary>
    [Export] public bool Compact { get; set; } = false;

    [Signal] public delegate void RoadmapRequestedEventHandler();

    private ColorRect _rankAccent;
    private TextureRect _rankIcon;
    private Label _rankLabel;
    private Panel _avatarRing;
    private AvatarDisplay _avatarDisplay;
    private Label _usernameLabel;
    private Label _scoreLabel;
    private TextureRect _scoreIcon;
    private Control _rankContainer;
    private Control _avatarContainer;
    private HBoxContainer _hbox;

    private bool _isCurrentPlayer;
    private int _currentRank;
    private Tween _scoreTween;

    /// <summary>
    /// Any rank other than 1 to 3, including 0 or negatives, falls to blue.
    /// </summary>
    private static Color GetRankColor(int rank)
    {
        return rank switch
        {
            1 => AccentGold,
            2 => AccentSilver,
            3 => AccentBronze,
            _ => AccentBlue,
        };
    }

    private static Color GetTierColor(LeagueResolver.LeagueTier tier)
    {
        return tier switch
        {
            LeagueResolver.LeagueTier.Gold   => AccentGold,
            LeagueResolver.LeagueTier.Silver => AccentSilver,
            LeagueResolver.LeagueTier.Bronze => AccentBronze,
            _ => AccentBlue,
        };
    }

    public override void _Ready()
    {
        _rankAccent   = GetNode<ColorRect>  ("%RankAccent");
        _rankIcon     = GetNode<TextureRect>("%RankIcon");
        _rankLabel    = GetNode<Label>      ("%RankLabel");
        _avatarRing   = GetNode<Panel>      ("%AvatarRing");
        _avatarDisplay = GetNode<AvatarDisplay>("%AvatarDisplay");
        _usernameLabel = GetNode<Label>     ("%UsernameLabel");
        _scoreLabel    = GetNode<Label>     ("%ScoreLabel");
        _scoreIcon     = GetNode<TextureRect>("%ScoreIcon");
        _rankContainer  = GetNode<Control>   ("HBox/RankContainer");
        _avatarContainer = GetNode<Control>  ("HBox/AvatarContainer");
        _hbox           = GetNode<HBoxContainer>("HBox");

        // Stop makes the icon take mouse events itself, which GuiInput needs to receive clicks.
        _rankIcon.MouseFilter = MouseFilterEnum.Stop;
        _rankIcon.GuiInput += OnRankBadgeInput;

        if (Compact)
            ApplyCompactLayout();
    }

    /// <summary>
    /// Fixed pixel sizes and font overrides replace the scene's defaults; the avatar offsets place
    /// its edges 44 pixels either side of its anchors.
    /// </summary>
    private void ApplyCompactLayout()
    {
        _rankContainer.CustomMinimumSize = new Vector2(84, 90);
        _avatarContainer.CustomMinimumSize = new Vector2(96, 96);

        _avatarDisplay.OffsetLeft = -44f;
        _avatarDisplay.OffsetTop = -44f;
        _avatarDisplay.OffsetRight = 44f;
        _avatarDisplay.OffsetBottom = 44f;

        _hbox.AddThemeConstantOverride("separation", 16);
        _hbox.OffsetLeft = 16;
        _hbox.OffsetRight = -12;

        _usernameLabel.AddThemeFontSizeOverride("font_size", 38);
        _scoreLabel.AddThemeFontSizeOverride("font_size", 44);
        _rankLabel.AddThemeFontSizeOverride("font_size", 38);

        _scoreLabel.CustomMinimumSize = new Vector2(140, 0);
        _scoreIcon.CustomMinimumSize = new Vector2(48, 40);
    }

    /// <summary>
    /// Only a left-button press counts; the release and other buttons are ignored, and AcceptEvent
    /// keeps the click from reaching other controls.
    /// </summary>
    private void OnRankBadgeInput(InputEvent @event)
    {
        if (!_isCurrentPlayer)
            return;

        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            AcceptEvent();
            EmitSignal(SignalName.RoadmapRequested);
        }
    }

    public void SetData(LeaderboardModels.LeaderboardEntry entry, Texture2D scoreIconTexture = null)
    {
        // Null or empty names show as "Player".
        _usernameLabel.Text = string.IsNullOrEmpty(entry.DisplayName) ? "Player" : entry.DisplayName;
        _scoreLabel.Text = entry.Score.ToString();
        _currentRank = entry.Rank;

        SetRankDisplay(entry.Rank);
        _avatarDisplay.SetAvatar(entry.AvatarUrl, false);

        // Passing null keeps whatever score icon the row already has.
        if (scoreIconTexture != null)
            _scoreIcon.Texture = scoreIconTexture;
    }

    /// <summary>
    /// Passing false clears only the click flag; a tint and cursor set by an earlier true call stay
    /// as they are.
    /// </summary>
    public void SetHighlight(bool isCurrentPlayer)
    {
        _isCurrentPlayer = isCurrentPlayer;

        if (isCurrentPlayer)
        {
            Modulate = new Color(1f, 0.95f, 0.7f, 1f);
            _rankIcon.MouseDefaultCursorShape = CursorShape.PointingHand;
        }
    }

    public void SetTierAccent(LeagueResolver.Resolved resolved)
    {
        // Ranks 1 to 3 keep their medal colors; _currentRank is 0 until SetData runs, so an
        // earlier call also returns here.
        if (_currentRank <= 3)
            return;

        if (resolved.Tier == LeagueResolver.LeagueTier.Unranked)
            return;

        var tint = GetTierColor(resolved.Tier);
        _avatarRing.SelfModulate = tint;
        _rankAccent.Color = tint;
    }

    public void AnimateScore(int target, float durationSec)
    {
        // Killing the running tween stops two tweens from writing the label at once.
        _scoreTween?.Kill();

        if (durationSec <= 0f)
        {
            _scoreLabel.Text = target.ToString();
            return;
        }

        // The label counts from 0 up to target with cubic ease-out, fast at first and slowing near
        // the end; zero or negative durations skip straight to the final text.
        _scoreTween = CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        _scoreTween.TweenMethod(Callable.From((int v) => { _scoreLabel.Text = v.ToString(); }),
            0, target, durationSec);
    }

    /// <summary>
    /// Rank 2 gives the silver medal with the label hidden; rank 7 gives the frame with "7" shown
    /// over it.
    /// </summary>
    private void SetRankDisplay(int rank)
    {
        switch (rank)
        {
            case 1:
                _rankIcon.Texture = MedalGold;
                _rankLabel.Visible = false;
                break;
            case 2:
                _rankIcon.Texture = MedalSilver;
                _rankLabel.Visible = false;
                break;
            case 3:
                _rankIcon.Texture = MedalBronze;
                _rankLabel.Visible = false;
                break;
            default:
                _rankIcon.Texture = RankFrame;
                _rankLabel.Visible = true;
                _rankLabel.Text = rank.ToString();
                break;
        }

        // Update accent bar + avatar ring color to match rank tier
        var accent = GetRankColor(rank);
        // SetTierAccent may overwrite these two colors later for ranks past 3.
        _avatarRing.SelfModulate = accent;
        _rankAccent.Color = accent;
    }
}
