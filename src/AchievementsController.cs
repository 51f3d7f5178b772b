/*
 * Runs the achievements screen. On ready it finds its scene nodes, fills the coin, gem, level and
 * XP header from the player state, and subscribes to player-state and achievement-service events,
 * removing those handlers on exit. Definitions come from title data and stats come from the
 * profile, or from built-in sample data in a debug build without login. BuildTabs adds one tab per
 * category, and RenderList rebuilds the rows for the selected tab and records each one in
 * _rowById. Pending-claim events then update those rows and the pending pill. Player-state changes
 * animate the header from the last shown values to the new ones.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using SilverArc.Messages;
using SilverArc.Unity.Shared.User;

namespace Calbemex;

public partial class AchievementsController : Control
{
    /// <summary>
    /// Its ListContent children are rebuilt on each RenderList.
    /// </summary>
    private TabbedListPanel _tabbedPanel;
    private VBoxContainer _listContent;
    private Label _pendingPillLabel;
    private PanelContainer _pendingPill;
    private Button _closeBtn;

    private Label _coinLabel;
    private Label _gemLabel;
    private Control _levelBadge;
    private Label _levelLabel;
    private ProgressBar _xpBar;
    private Label _xpLabel;

    /// <summary>
    /// The _displayed* fields hold what the header currently shows. They are the starting point of
    /// the next animation, and AnimateHeaderToCurrentState overwrites them right after starting its
    /// tweens.
    /// </summary>
    private long _displayedCoins;
    private long _displayedGems;
    private int _displayedLevel;
    private int _displayedXp;
    /// <summary>
    /// Never below 1: both writers replace a non-positive RequiredXP with 1, so the bar's MaxValue
    /// cannot be zero.
    /// </summary>
    private int _displayedRequiredXp;

    private List<AchievementDefinition> _definitions = new();
    /// <summary>
    /// Maps a stat name to its value. A name missing from the map reads as 0 wherever it is looked
    /// up.
    /// </summary>
    private Dictionary<string, int> _statsByName = new();
    /// <summary>
    /// The key "all" means no category filter in RenderList.
    /// </summary>
    private string _selectedCategory = "all";
    /// <summary>
    /// Holds only the rows of the tab currently shown, because RenderList clears and refills it.
    /// Events for achievements in other tabs find no row here and skip the row update.
    /// </summary>
    private readonly Dictionary<string, AchievementItem> _rowById = new();

    private static readonly PackedScene AchievementItemScene =
        GD.Load<PackedScene>("res://scenes/shared/achievement_item.tscn");

    /// <summary>
    /// Display labels for tab keys. BuildTabs shows the raw key for any category not listed here.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryLabels = new()
    {
        ["all"] = "همه",
        ["general"] = "عمومی",
        ["backgammon"] = "تخته نرد",
        ["ludo"] = "منچ",
        ["snakeLadder"] = "مار و پله",
    };

    public override void _Ready()
    {
        _tabbedPanel = GetNode<TabbedListPanel>("%TabbedPanel");
        _listContent = _tabbedPanel.ListContent;
        // A tab switch only re-renders the list; the tabs themselves stay as built.
        _tabbedPanel.TabChanged += (key) =>
        {
            _selectedCategory = key;
            RenderList();
        };

        _closeBtn = GetNode<Button>("%CloseButton");

        _coinLabel = GetNode<Label>("%CoinLabel");
        _gemLabel = GetNode<Label>("%GemLabel");
        _levelBadge = GetNode<Control>("%LevelBadge");
        _levelLabel = GetNode<Label>("%LevelLabel");
        _xpBar = GetNode<ProgressBar>("%XPBar");
        _xpLabel = GetNode<Label>("%XPLabel");

        // Two handlers go on Pressed: the fade-and-leave handler and the click sound.
        _closeBtn.Pressed += OnClosePressed;
        _closeBtn.Pressed += () => AudioManager.Instance.PlayUiClick();
        RewardsController.AttachPressScale(_closeBtn);

        // Centres the pivots so the scale pulse in AnimateLabel grows from the middle. They use
        // the label sizes at this moment.
        _coinLabel.PivotOffset = _coinLabel.Size / 2;
        _gemLabel.PivotOffset = _gemLabel.Size / 2;

        // The pill is optional. When these nodes are absent, UpdatePendingPill returns early and
        // no input handler is attached.
        _pendingPill = GetNodeOrNull<PanelContainer>("%PendingPill");
        _pendingPillLabel = GetNodeOrNull<Label>("%PendingPillLabel");
        if (_pendingPill != null)
        {
            _pendingPill.GuiInput += OnPendingPillInput;
            _pendingPill.Visible = false;
        }

        // The header is seeded before subscribing, so the first Changed event animates from the
        // real current values rather than from zero.
        SeedHeaderFromPlayerState();

        GameManager.Instance.PlayerState.Changed += OnPlayerStateChanged;

        // If the service is null, claim events are never received and the claim flags stay false.
        if (GameManager.Instance.AchievementService != null)
        {
            GameManager.Instance.AchievementService.PendingClaimsChanged += OnPendingClaimsChanged;
            GameManager.Instance.AchievementService.ClaimResponseReceived += OnClaimResponseReceived;
        }

        // A debug build without login uses sample data and skips stats, pending claims and the
        // pending pill.
        if (OS.IsDebugBuild() && !GameManager.Instance.IsLoggedIn)
        {
            LoadDummyData();
            BuildTabs();
            RenderList();
        }
        else
        {
            // Not awaited: _Ready returns at once and the list appears when loading completes.
            LoadDataAsync();
        }
    }

    public override void _ExitTree()
    {
        // Removes the handlers added in _Ready. The null-conditional checks let teardown proceed
        // if GameManager or its services are gone.
        if (GameManager.Instance?.PlayerState != null)
            GameManager.Instance.PlayerState.Changed -= OnPlayerStateChanged;
        if (GameManager.Instance?.AchievementService != null)
        {
            GameManager.Instance.AchievementService.PendingClaimsChanged -= OnPendingClaimsChanged;
            GameManager.Instance.AchievementService.ClaimResponseReceived -= OnClaimResponseReceived;
        }
    }

    public override void _Input(InputEvent @event)
    {
        // The ui_cancel action takes the same fade-and-leave path as the close button. The event
        // is marked handled so other nodes do not react to it too.
        if (@event.IsActionPressed("ui_cancel"))
        {
            OnClosePressed();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Sets the header directly with no animation, unlike AnimateHeaderToCurrentState.
    /// </summary>
    private void SeedHeaderFromPlayerState()
    {
        var ps = GameManager.Instance.PlayerState;
        _displayedCoins = ps.Balance.Coins;
        _displayedGems = ps.Balance.Gems;
        _coinLabel.Text = FormatNumber(_displayedCoins);
        _gemLabel.Text = FormatNumber(_displayedGems);

        var exp = ps.Experience;
        _displayedLevel = exp.Level;
        _displayedXp = exp.CurrentXP;
        // Example: a RequiredXP of 0 makes the label read "350/1" with the bar full, instead of a
        // bar with a zero maximum.
        _displayedRequiredXp = exp.RequiredXP > 0 ? exp.RequiredXP : 1;
        _levelLabel.Text = _displayedLevel.ToString();
        _xpBar.MaxValue = _displayedRequiredXp;
        _xpBar.Value = _displayedXp;
        _xpLabel.Text = $"{_displayedXp}/{_displayedRequiredXp}";
    }

    /// <summary>
    /// Runs in a fixed order: title data is loaded if needed, definitions are parsed, stats are
    /// fetched, pending claims are refreshed, and then the tabs, list and pill are built. Failures
    /// in the stat fetch or the claim refresh are logged and tolerated, so the list still renders
    /// with zero progress or stale claim flags.
    /// </summary>
    private async Task LoadDataAsync()
    {
        if (!GameManager.Instance.TitleData.IsLoaded)
            await GameManager.Instance.TitleData.LoadAllAsync();

        string json = GameManager.Instance.TitleData.GetValue("AchievementDefinitions");
        _definitions = AchievementModels.ParseDefinitions(json);

        try
        {
            var stats = await GameManager.Instance.Profile.GetStatisticsAsync();
            // A null result gives an empty map. ToDictionary throws on a repeated StatName, which
            // lands in the catch and also leaves the map empty.
            _statsByName = stats?.ToDictionary(s => s.StatName, s => s.Value) ?? new Dictionary<string, int>();
        }
        catch (System.Exception ex)
        {
            GD.PushWarning($"AchievementsController: stats fetch failed: {ex.Message}");
            _statsByName = new Dictionary<string, int>();
        }

        try
        {
            await GameManager.Instance.AchievementService.RefreshPendingClaimsAsync();
        }
        catch (System.Exception ex)
        {
            GD.PushWarning($"AchievementsController: pending claims refresh failed: {ex.Message}");
        }

        BuildTabs();
        RenderList();
        UpdatePendingPill();
    }

    private void BuildTabs()
    {
        // Tab keys are "all" first, then each category in order of its first appearance. Example:
        // definitions in general, ludo, general give the tabs all, general, ludo.
        var keys = new List<string> { "all" };
        foreach (var def in _definitions)
        {
            if (!keys.Contains(def.Category))
                keys.Add(def.Category);
        }

        foreach (var key in keys)
        {
            string label = CategoryLabels.TryGetValue(key, out var lbl) ? lbl : key;
            _tabbedPanel.AddTab(label, key);
        }

        // Reads the selection back from the panel, so the filter matches whichever tab the panel
        // treats as selected.
        _selectedCategory = _tabbedPanel.SelectedKey;
    }

    private void RenderList()
    {
        var visible = _selectedCategory == "all"
            ? _definitions
            : _definitions.Where(d => d.Category == _selectedCategory);

        // Rows are sorted ordinally by category and then by id. The order does not depend on
        // culture, and the "all" tab groups each category together.
        var sorted = visible
            .OrderBy(d => d.Category, System.StringComparer.Ordinal)
            .ThenBy(d => d.Id, System.StringComparer.Ordinal)
            .ToList();

        // Cleared before repopulating so no id keeps pointing at a row from the previous tab.
        _rowById.Clear();
        ListSpawner.Populate<AchievementItem, AchievementDefinition>(_listContent, AchievementItemScene, sorted, (row, def) =>
        {
            // Each row gets its stat value, earned level, progress fraction and claim flag,
            // registers its tap handler, and is recorded under its id.
            var (current, currentLevel, progressFraction, claimAvailable) = BuildItemModel(def);
            row.Setup(def, current, currentLevel, progressFraction, claimAvailable);
            row.Tapped += OnAchievementRowTapped;
            _rowById[def.Id] = row;
        });

        if (sorted.Count == 0)
            _listContent.AddChild(new EmptyStateLabel("دستاوردی یافت نشد"));
    }

    /// <summary>
    /// The earned level is the highest Level whose RequiredValue is at most the stat value.
    /// Progress is the fraction of the band between that level's requirement and the next higher
    /// level's. Example: levels at 10, 50 and 200 with a stat of 28 give level 1; next needs 50 and
    /// previous is 10, so the span is 40, 18 is into the band, and the fraction is 0.45. Without
    /// levels, the result is level 0 and fraction 0.
    /// </summary>
    private (int current, int currentLevel, double progressFraction, bool claimAvailable) BuildItemModel(
        AchievementDefinition def)
    {
        string statName = AchievementStatBindings.Resolve(def) ?? string.Empty;
        int current = _statsByName.TryGetValue(statName, out var v) ? v : 0;

        int currentLevel = 0;
        double progressFraction = 0d;
        if (def.Levels != null && def.Levels.Count > 0)
        {
            var ordered = def.Levels.OrderBy(l => l.RequiredValue).ToList();
            foreach (var lvl in ordered)
            {
                if (current >= lvl.RequiredValue && lvl.Level > currentLevel)
                    currentLevel = lvl.Level;
            }

            // When no higher level exists, or the next requirement is not positive, the bar shows
            // full.
            var next = ordered.FirstOrDefault(l => l.Level > currentLevel);
            if (next != null && next.RequiredValue > 0)
            {
                int totalNeeded = next.RequiredValue;
                int previousRequired = currentLevel > 0
                    ? ordered.Where(l => l.Level == currentLevel).Select(l => l.RequiredValue).FirstOrDefault()
                    : 0;
                int span = totalNeeded - previousRequired;
                int intoLevel = current - previousRequired;
                // Clamped to the range 0 to 1. A non-positive span counts as complete.
                progressFraction = span > 0 ? Mathf.Clamp((double)intoLevel / span, 0d, 1d) : 1d;
            }
            else
            {
                progressFraction = 1d;
            }
        }

        // The flag is false when the service is absent.
        bool claimAvailable = GameManager.Instance.AchievementService?.HasPendingForAchievement(def.Id) ?? false;

        return (current, currentLevel, progressFraction, claimAvailable);
    }

    private void OnAchievementRowTapped(string achievementId)
    {
        // Taps on ids not among the definitions are ignored. The roadmap receives the same stat
        // value the row was built with.
        var def = _definitions.FirstOrDefault(d => d.Id == achievementId);
        if (def == null)
            return;

        string statName = AchievementStatBindings.Resolve(def) ?? string.Empty;
        int current = _statsByName.TryGetValue(statName, out var v) ? v : 0;

        AchievementRoadmapPanel.OpenFor(this, def, current);
    }

    private void OnPendingClaimsChanged()
    {
        // Only the rows on screen are refreshed. The other three tuple values are recomputed and
        // then discarded.
        foreach (var kvp in _rowById)
        {
            var def = _definitions.FirstOrDefault(d => d.Id == kvp.Key);
            if (def == null)
                continue;
            var (_, _, _, claimAvailable) = BuildItemModel(def);
            kvp.Value.UpdateClaimState(claimAvailable);
        }
        UpdatePendingPill();
    }

    /// <summary>
    /// The handler is async void because it is an event target, so the catch below keeps refresh
    /// failures from escaping. The row is told the outcome even on failure, but only a success
    /// updates the balance. A logged-in player's balance is refetched; otherwise the awarded
    /// amounts are applied locally.
    /// </summary>
    private async void OnClaimResponseReceived(ClaimAchievementRewardResponse response)
    {
        if (string.IsNullOrEmpty(response.AchievementId))
            return;

        if (_rowById.TryGetValue(response.AchievementId, out var row))
            row.OnClaimResponseReceived(response.Success);

        if (!response.Success)
            return;

        try
        {
            if (GameManager.Instance.IsLoggedIn)
            {
                await GameManager.Instance.PlayerState.RefreshBalanceAsync();
                await GameManager.Instance.PlayerState.RefreshExperienceAsync();
            }
            else
            {
                GameManager.Instance.PlayerState.ApplyClaimDelta(
                    response.CoinsAwarded, response.GemsAwarded, response.XpAwarded);
            }
        }
        catch (System.Exception ex)
        {
            GD.PushWarning($"AchievementsController: post-claim balance refresh failed: {ex.Message}");
        }
    }

    private void UpdatePendingPill()
    {
        if (_pendingPill == null)
            return;

        // A missing service counts as no pending claims, which hides the pill.
        int count = GameManager.Instance.AchievementService?.PendingCount ?? 0;
        if (count <= 0)
        {
            _pendingPill.Visible = false;
            return;
        }

        _pendingPill.Visible = true;
        if (_pendingPillLabel != null)
            _pendingPillLabel.Text = $"{count} پاداش در انتظار";
    }

    private void OnPendingPillInput(InputEvent @event)
    {
        // A left click focuses the row of the first pending claim and scrolls to it. Nothing
        // happens if that achievement's row is not in the current tab. Scrolling happens only when
        // the list's parent is a ScrollContainer.
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            var svc = GameManager.Instance.AchievementService;
            if (svc == null || svc.PendingCount == 0)
                return;

            string firstId = svc.PendingClaims.Select(p => p.AchievementId).FirstOrDefault();
            if (string.IsNullOrEmpty(firstId))
                return;

            if (_rowById.TryGetValue(firstId, out var row))
            {
                row.GrabFocus();
                (_listContent.GetParent() as ScrollContainer)?.EnsureControlVisible(row);
            }
        }
    }

    private void OnPlayerStateChanged()
    {
        if (!IsInsideTree())
            return;
        // The header update is deferred to the end of the frame instead of running inside the
        // event raise. AnimateHeaderToCurrentState repeats the tree check because the node may
        // leave before the update runs.
        Callable.From(AnimateHeaderToCurrentState).CallDeferred();
    }

    private void AnimateHeaderToCurrentState()
    {
        if (!IsInsideTree())
            return;

        var ps = GameManager.Instance.PlayerState;

        // The tweens start from the old displayed values before those fields are overwritten
        // below.
        AnimateLabel(_coinLabel, _displayedCoins, ps.Balance.Coins);
        AnimateLabel(_gemLabel, _displayedGems, ps.Balance.Gems);

        _displayedCoins = ps.Balance.Coins;
        _displayedGems = ps.Balance.Gems;

        var exp = ps.Experience;
        int newMax = exp.RequiredXP > 0 ? exp.RequiredXP : 1;
        // A level change plays fill-to-old-max and then reset, even when several levels are gained
        // at once. Otherwise the bar tweens only when the XP or the maximum changed.
        if (exp.Level != _displayedLevel)
            AnimateLevelUp(_displayedXp, _displayedRequiredXp, exp.Level, exp.CurrentXP, newMax);
        else if (exp.CurrentXP != _displayedXp || newMax != _displayedRequiredXp)
            AnimateXpTween(_displayedXp, exp.CurrentXP, newMax);

        _displayedLevel = exp.Level;
        _displayedXp = exp.CurrentXP;
        _displayedRequiredXp = newMax;
    }

    private void AnimateLabel(Label label, long from, long to)
    {
        // Equal values skip both the count tween and the pulse.
        if (from == to)
        {
            label.Text = FormatNumber(to);
            return;
        }

        var tween = CreateTween();
        tween.SetParallel(true)
            .SetTrans(Tween.TransitionType.Quint)
            .SetEase(Tween.EaseType.Out);
        tween.TweenMethod(
            Callable.From((long v) => { label.Text = FormatNumber(v); }),
            from, to, 0.5
        );

        // A separate sequential tween pulses the label to 1.15 scale over 0.1s, then back over
        // 0.2s.
        var scaleTween = CreateTween();
        scaleTween.TweenProperty(label, "scale", Vector2.One * 1.15f, 0.1);
        scaleTween.TweenProperty(label, "scale", Vector2.One, 0.2)
            .SetTrans(Tween.TransitionType.Quint)
            .SetEase(Tween.EaseType.Out);
    }

    private void AnimateXpTween(int from, int to, int maxValue)
    {
        // The maximum is set at once, so the label shows the new maximum throughout the count.
        _xpBar.MaxValue = maxValue;
        var tween = CreateTween();
        tween.SetParallel(true)
            .SetTrans(Tween.TransitionType.Quint)
            .SetEase(Tween.EaseType.Out);
        tween.TweenProperty(_xpBar, "value", (double)to, 0.5);
        tween.TweenMethod(
            Callable.From((int v) => { _xpLabel.Text = $"{v}/{maxValue}"; }),
            from, to, 0.5
        );
    }

    /// <summary>
    /// Steps run in sequence: the bar fills to the old maximum in 0.35s while the label counts up.
    /// A callback then switches the level text, sets the new maximum, resets the bar to 0 and
    /// pulses the badge. Finally the bar fills to the new XP in 0.5s. Parallel() pairs each label
    /// tween with the bar tween just before it.
    /// </summary>
    private void AnimateLevelUp(int oldXp, int oldMax, int newLevel, int newXp, int newMax)
    {
        // The pivot is set from the badge's size on each call so the pulse scales around its
        // centre.
        _levelBadge.PivotOffset = _levelBadge.Size / 2;

        var tween = CreateTween()
            .SetTrans(Tween.TransitionType.Quint)
            .SetEase(Tween.EaseType.Out);

        tween.TweenProperty(_xpBar, "value", (double)oldMax, 0.35);
        tween.Parallel().TweenMethod(
            Callable.From((int v) => { _xpLabel.Text = $"{v}/{oldMax}"; }),
            oldXp, oldMax, 0.35
        );

        tween.TweenCallback(Callable.From(() =>
        {
            _levelLabel.Text = newLevel.ToString();
            _xpBar.MaxValue = newMax;
            _xpBar.Value = 0;
            _xpLabel.Text = $"0/{newMax}";

            var badgeTween = CreateTween();
            badgeTween.TweenProperty(_levelBadge, "scale", Vector2.One * 1.3f, 0.12)
                .SetTrans(Tween.TransitionType.Quint)
                .SetEase(Tween.EaseType.Out);
            badgeTween.TweenProperty(_levelBadge, "scale", Vector2.One, 0.18)
                .SetTrans(Tween.TransitionType.Quint)
                .SetEase(Tween.EaseType.Out);
        }));

        tween.TweenProperty(_xpBar, "value", (double)newXp, 0.5);
        tween.Parallel().TweenMethod(
            Callable.From((int v) => { _xpLabel.Text = $"{v}/{newMax}"; }),
            0, newXp, 0.5
        );
    }

    /// <summary>
    /// Invariant "N0" gives comma grouping and no decimals, for example 1234567 becomes
    /// "1,234,567".
    /// </summary>
    private static string FormatNumber(long value) => value.ToString("N0", CultureInfo.InvariantCulture);

    private void OnClosePressed()
    {
        // Fades alpha to 0 over 0.15s before switching scenes. The tree check skips the switch if
        // the node has already left the tree.
        var tween = CreateTween();
        tween.TweenProperty(this, "modulate:a", 0.0, 0.15);
        tween.TweenCallback(Callable.From(() =>
        {
            if (IsInsideTree())
                GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
        }));
    }

    /// <summary>
    /// Sample data for the debug path. With 28 under total_games_won, a definition bound to that
    /// stat with levels 10/50/200 shows level 1 at 0.45.
    /// </summary>
    private void LoadDummyData()
    {
        _definitions = new List<AchievementDefinition>
        {
            new AchievementDefinition
            {
                Id = "general_win_games",
                Name = "Win Games",
                FarsiTitle = "برنده شو",
                Description = "Win N games",
                FarsiDescription = "در N بازی پیروز شوید",
                Category = "general",
                MaxLevel = 3,
                Levels = new List<AchievementLevel>
                {
                    new AchievementLevel { Level = 1, RequiredValue = 10,
                        Rewards = new List<AchievementReward> { new AchievementReward { Type = "Coins", Amount = 500 } } },
                    new AchievementLevel { Level = 2, RequiredValue = 50,
                        Rewards = new List<AchievementReward> { new AchievementReward { Type = "Gems", Amount = 20 } } },
                    new AchievementLevel { Level = 3, RequiredValue = 200,
                        Rewards = new List<AchievementReward> { new AchievementReward { Type = "XP", Amount = 1000 } } },
                },
            },
            new AchievementDefinition
            {
                Id = "general_play_games",
                Name = "Play Games",
                FarsiTitle = "بازیکن فعال",
                Description = "Play N games",
                FarsiDescription = "N بازی انجام دهید",
                Category = "general",
                MaxLevel = 2,
                Levels = new List<AchievementLevel>
                {
                    new AchievementLevel { Level = 1, RequiredValue = 25,
                        Rewards = new List<AchievementReward> { new AchievementReward { Type = "Coins", Amount = 250 } } },
                    new AchievementLevel { Level = 2, RequiredValue = 100,
                        Rewards = new List<AchievementReward>
                        {
                            new AchievementReward { Type = "Gems", Amount = 10 },
                            new AchievementReward { Type = "XP", Amount = 300 },
                        } },
                },
            },
        };
        _statsByName = new Dictionary<string, int>
        {
            ["total_games_won"] = 28,
            ["total_games_played"] = 120,
        };
    }
}
