using System.Linq;
using Godot;
using SilverArc.Unity.Shared.User;

namespace Calbemex;

/// <summary>
/// One level of an achievement in its roadmap: level number, progress against the level's
/// requirement, its rewards, and a look per state (the twin of LeagueStepRow).
/// </summary>
public partial class AchievementStageRow : PanelContainer
{
    /// <summary>
    /// Pending: reached, reward not yet claimed. Achieved: reached and paid out. Current: the
    /// level being worked on. Locked: beyond the current level.
    /// </summary>
    public enum StageState { Pending, Achieved, Current, Locked }

    private static readonly Texture2D IconLock = GD.Load<Texture2D>("res://assets/ui/icons/Icon_ImageIcon_Lock01_s.png");
    private static readonly Texture2D IconCheck = GD.Load<Texture2D>("res://assets/ui/icons/Toggle01_Check_Green.png");

    /// <summary>
    /// Static and shared by every row, like LeagueStepRow's styles.
    /// </summary>
    private static readonly StyleBoxFlat StylePending = LeagueStepRow.BuildRowStyle(
        new Color(0.24f, 0.18f, 0.04f, 0.9f), new Color(1f, 0.82f, 0.30f, 1f), 3);
    private static readonly StyleBoxFlat StyleAchieved = LeagueStepRow.BuildRowStyle(
        new Color(0.08f, 0.18f, 0.12f, 0.9f), new Color(0.35f, 0.82f, 0.48f, 0.7f), 2);
    private static readonly StyleBoxFlat StyleCurrent = LeagueStepRow.BuildRowStyle(
        new Color(0.12f, 0.22f, 0.40f, 1f), new Color(0.43f, 0.71f, 1f, 1f), 3);
    private static readonly StyleBoxFlat StyleLocked = LeagueStepRow.BuildRowStyle(
        new Color(0.07f, 0.10f, 0.14f, 0.8f), new Color(1f, 1f, 1f, 0.1f), 1);

    private Label _levelLabel;
    private Label _progressLabel;
    private Label _rewardsLabel;
    private Label _stateLabel;
    private TextureRect _lockOverlay;
    private TextureRect _checkOverlay;

    public override void _Ready()
    {
        _levelLabel = GetNode<Label>("%LevelLabel");
        _progressLabel = GetNode<Label>("%ProgressLabel");
        _rewardsLabel = GetNode<Label>("%RewardsLabel");
        _stateLabel = GetNode<Label>("%StateLabel");
        _lockOverlay = GetNode<TextureRect>("%LockOverlay");
        _checkOverlay = GetNode<TextureRect>("%CheckOverlay");

        _lockOverlay.Texture = IconLock;
        _checkOverlay.Texture = IconCheck;
    }

    /// <summary>
    /// Must be called after _Ready, since it writes to the labels looked up there.
    /// </summary>
    public void Configure(int level, AchievementLevel levelDef, int statValue, StageState state)
    {
        _levelLabel.Text = $"مرحله {level}";
        // Progress is capped at the requirement, so a reached level reads e.g. "50 / 50".
        int required = levelDef.RequiredValue;
        _progressLabel.Text = $"{Mathf.Min(statValue, required):N0} / {required:N0}";
        _rewardsLabel.Text = levelDef.Rewards == null
            ? ""
            : string.Join("   ", levelDef.Rewards.Select(r => $"+{r.Amount:N0} {RewardName(r.Type)}"));

        _lockOverlay.Visible = state == StageState.Locked;
        _checkOverlay.Visible = state == StageState.Achieved;
        (_stateLabel.Text, var style, Modulate) = state switch
        {
            StageState.Pending => ("جایزه آماده دریافت", StylePending, Colors.White),
            StageState.Achieved => ("انجام شد", StyleAchieved, Colors.White),
            StageState.Current => ("در حال انجام", StyleCurrent, Colors.White),
            _ => ("قفل", StyleLocked, new Color(1f, 1f, 1f, 0.6f)),
        };
        AddThemeStyleboxOverride("panel", style);
    }

    private static string RewardName(string type) => type?.ToLowerInvariant() switch
    {
        "gems" => "الماس",
        "xp" => "XP",
        _ => "سکه",
    };
}
