using Godot;
using PlayFab.EconomyModels;
using SilverArc.Messages;
using SilverArc.Unity.Shared.User;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Calbemex;

public partial class RewardsController : Control
{
    private static readonly PackedScene RewardItemScene = GD.Load<PackedScene>("res://scenes/rewards/reward_item.tscn");

    private Button _closeBtn = null!;
    private Button _acceptAllBtn = null!;
    private VBoxContainer _listContent = null!;
    private Label _coinLabel = null!;
    private Label _gemLabel = null!;
    private Control _levelBadge = null!;
    private Label _levelLabel = null!;
    private ProgressBar _xpBar = null!;
    private Label _xpLabel = null!;

    /// <summary>
    /// Last-applied display state. Mirrors the Label.text / user-object state most recently
    /// committed to the UI so the Changed handler's animator can tween the right delta even when
    /// PlayerState has been mutated under us (e.g. ApplyClaimDelta).
    /// </summary>
    private long _displayedCoins;
    private long _displayedGems;
    private int _displayedLevel;
    private int _displayedXp;
    private int _displayedRequiredXp;

    private readonly List<RewardItem> _rows = new();
    private List<RewardsModels.RewardDefinition> _definitions = new();
    private bool _acceptAllInFlight;
    private readonly HashSet<string> _claimsInFlight = new();

    public override void _Ready()
    {
        _closeBtn = GetNode<Button>("%CloseButton");
        _acceptAllBtn = GetNode<Button>("%AcceptAllButton");
        _listContent = GetNode<VBoxContainer>("%ListContent");
        _coinLabel = GetNode<Label>("%CoinLabel");
        _gemLabel = GetNode<Label>("%GemLabel");
        _levelBadge = GetNode<Control>("%LevelBadge");
        _levelLabel = GetNode<Label>("%LevelLabel");
        _xpBar = GetNode<ProgressBar>("%XPBar");
        _xpLabel = GetNode<Label>("%XPLabel");

        _closeBtn.Pressed += OnClosePressed;
        _acceptAllBtn.Pressed += OnAcceptAllPressed;

        // Button click sfx for Close/Accept All. Row Claim buttons play it in OnRowClaimed.
        foreach (var btn in new[] { _closeBtn, _acceptAllBtn })
            btn.Pressed += () => AudioManager.Instance.PlayUiClick();

        AttachPressScale(_closeBtn, 0.92f);
        AttachPressScale(_acceptAllBtn, 0.96f);

        // Centered pivot so the scale pop in AnimateLabel grows from the middle of the label.
        _coinLabel.PivotOffset = _coinLabel.Size / 2;
        _gemLabel.PivotOffset = _gemLabel.Size / 2;

        // Seed the display from PlayerState BEFORE subscribing, so the first refresh
        // tweens displayed→actual instead of 0→actual.
        SeedFromPlayerState();

        // Subscribed only after seeding, so the first Changed tweens from the seeded values
        // instead of from 0.
        GameManager.Instance.PlayerState.Changed += OnPlayerStateChanged;

        _ = LoadDataAsync();
    }

    public override void _ExitTree()
    {
        // PlayerState outlives this screen. Without unsubscribing, it would keep calling into a
        // freed controller.
        GameManager.Instance.PlayerState.Changed -= OnPlayerStateChanged;
    }

    public override void _Input(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_cancel"))
        {
            OnClosePressed();
            // Marks the event handled so ui_cancel does not also reach other nodes after the scene
            // change starts.
            GetViewport().SetInputAsHandled();
        }
    }

    private void SeedFromPlayerState()
    {
        var ps = GameManager.Instance.PlayerState;
        _displayedCoins = ps.Balance.Coins;
        _displayedGems = ps.Balance.Gems;
        _coinLabel.Text = FormatNumber(_displayedCoins);
        _gemLabel.Text = FormatNumber(_displayedGems);

        var xp = ps.Experience;
        _displayedLevel = xp.Level;
        _displayedXp = xp.CurrentXP;
        // Clamped to at least 1 so the bar's MaxValue and the "x/y" label never use 0. For
        // example, RequiredXP 0 shows as "0/1".
        _displayedRequiredXp = xp.RequiredXP > 0 ? xp.RequiredXP : 1;
        _levelLabel.Text = _displayedLevel.ToString();
        _xpBar.MaxValue = _displayedRequiredXp;
        _xpBar.Value = _displayedXp;
        _xpLabel.Text = $"{_displayedXp}/{_displayedRequiredXp}";
    }

    private async Task LoadDataAsync()
    {
        // ── Dummy path ──────────────────────────────────────────────────
        // When we're not logged in, skip the SDK entirely and seed hand-rolled
        // RewardDefinitions so the UI can be eyeballed without a PlayFab account.
        if (!GameManager.Instance.IsLoggedIn)
        {
            LoadDummyData();
            RenderList();
            return;
        }

        RewardData? dailyConfig = null;
        try
        {
            dailyConfig = await GameManager.Instance.User.GetDailyRewardConfigAsync();
        }
        catch (Exception ex)
        {
            // Non-fatal — the rewards are still loaded without the daily config.
            GD.PushWarning($"GetDailyRewardConfig failed: {ex.Message}");
        }

        try
        {
            var inventory = await GameManager.Instance.User.GetRewardsAsync();
            // When the daily config fetch failed, dailyConfig is null. Items for which
            // FromInventoryItem returns null are dropped.
            _definitions = inventory
                .Select(i => RewardsModels.RewardDefinition.FromInventoryItem(i, dailyConfig))
                .Where(d => d is not null)
                .Select(d => d!)
                .ToList();
        }
        catch (Exception ex)
        {
            GD.PushWarning($"RewardsController: GetRewards failed: {ex.Message}");
            _definitions = new List<RewardsModels.RewardDefinition>();
        }

        // The awaits above may finish after the screen has closed. Rendering into a freed list
        // must be skipped.
        if (!IsInsideTree()) return;

        RenderList();
    }

    private void RenderList()
    {
        // QueueFree deletes the old rows at the end of the frame. _rows is cleared at once so
        // lookups only ever see the new rows.
        foreach (var child in _listContent.GetChildren())
            child.QueueFree();
        _rows.Clear();

        foreach (var def in _definitions)
        {
            // Skip already-claimed rows — the UI only shows pending rewards the player can act on.
            if (def.IsClaimed) continue;

            var row = RewardItemScene.Instantiate<RewardItem>();
            _listContent.AddChild(row);
            row.SetData(def);
            row.Claimed += OnRowClaimed;
            AttachPressScale(row.ClaimButton, 0.94f);
            _rows.Add(row);
        }
    }

    /// <summary>
    /// Tweens the button's scale down on press and back up on release. Scale anchors at the
    /// button's center via PivotOffset so the shrink feels uniform rather than drifting.
    /// Call once per button after Ready.
    /// </summary>
    public static void AttachPressScale(
        Button btn,
        float pressedScale = 0.96f,
        double pressSec = 0.08,
        double releaseSec = 0.12)
    {
        btn.ButtonDown += () =>
        {
            // A zero-sized button has no meaningful center, so the press shrink is skipped. The
            // release tween still restores scale 1.
            if (btn.Size.X <= 0 || btn.Size.Y <= 0) return;
            // Set on every press because the button's size may have changed since the last one.
            btn.PivotOffset = btn.Size / 2;
            var tween = btn.CreateTween();
            tween.SetTrans(Tween.TransitionType.Back);
            tween.SetEase(Tween.EaseType.Out);
            tween.TweenProperty(btn, "scale", Vector2.One * pressedScale, pressSec);
        };

        btn.ButtonUp += () =>
        {
            var tween = btn.CreateTween();
            tween.SetTrans(Tween.TransitionType.Back);
            tween.SetEase(Tween.EaseType.Out);
            tween.TweenProperty(btn, "scale", Vector2.One, releaseSec);
        };
    }

    /// <summary>
    /// async void because it is an event handler. ClaimOneAsync catches its own exceptions, so none
    /// escape here.
    /// </summary>
    private async void OnRowClaimed(string rewardId)
    {
        AudioManager.Instance.PlayUiClick();
        await ClaimOneAsync(rewardId);
    }

    private async Task ClaimOneAsync(string rewardId)
    {
        var def = _definitions.FirstOrDefault(d => d.Id == rewardId);
        // Does nothing for an unknown id, an already-claimed reward, or a claim still pending.
        if (def is null || def.IsClaimed || !_claimsInFlight.Add(rewardId)) return;
        // The row can be null when no row was rendered for this id, so every row call below is
        // null-conditional.
        var row = _rows.FirstOrDefault(r => r.RewardId == rewardId);
        row?.SetClaimState(RewardItem.ClaimState.Claiming);

        try
        {
            CollectableRewardData claimed = await GameManager.Instance.Rewards.ClaimRewardAsync(
                rewardId, def.Source);

            // 800ms celebration delay happens AFTER this — if the user closed the screen during
            // the await above, we must abort here so we don't resurrect a freed Control.
            if (!IsInsideTree()) return;

            // When logged in, totals come from the server. Otherwise the claimed amounts are added
            // locally. Either path is expected to raise PlayerState.Changed, which drives the
            // header animation.
            if (GameManager.Instance.IsLoggedIn)
            {
                await GameManager.Instance.PlayerState.RefreshBalanceAsync();
                // Refresh XP too so PlayerState.Changed fires the bar animation.
                await GameManager.Instance.PlayerState.RefreshExperienceAsync();
            }
            else
            {
                // Dummy row: there's nothing to refresh from the server — just add the
                // claimed amounts to the cached state.
                GameManager.Instance.PlayerState.ApplyClaimDelta(
                    claimed.CoinAmount,
                    claimed.GemAmount,
                    claimed.XpAmount);
            }

            // Same guard after the refresh awaits — the row updates below must not run
            // on a freed node.
            if (!IsInsideTree()) return;

            // IsClaimed is set only after the claim and the refresh succeed. If either throws, it
            // stays false and the reward can be claimed again, including by a later Accept All.
            def.IsClaimed = true;
            row?.SetClaimState(RewardItem.ClaimState.Claimed);

            // Keeps the Claimed state visible for 800 ms before the row is removed.
            await Task.Delay(800);
            if (!IsInsideTree()) return;
            _definitions.RemoveAll(d => d.Id == rewardId);
            if (row is not null)
            {
                _rows.Remove(row);
                row.QueueFree();
            }
        }
        catch (Exception ex)
        {
            // The screen may have closed while the claim was pending, so there is no row or toast
            // to update.
            if (!IsInsideTree()) return;
            row?.SetClaimState(RewardItem.ClaimState.Failed);
            DialogManager.Instance.Toast("خطا در دریافت جایزه", ToastType.Error);
            GD.PushWarning($"Claim failed for {rewardId}: {ex.Message}");
        }
        finally
        {
            _claimsInFlight.Remove(rewardId);
        }
    }

    private async void OnAcceptAllPressed()
    {
        // The flag and the disabled button both block a second press while the loop runs.
        if (_acceptAllInFlight) return;
        _acceptAllInFlight = true;
        _acceptAllBtn.Disabled = true;
        try
        {
            // The pending ids are snapshotted with ToList because ClaimOneAsync removes entries
            // from _definitions during the loop. Enumerating the list directly would throw
            // InvalidOperationException.
            var pending = _definitions.Where(d => !d.IsClaimed).Select(d => d.Id).ToList();
            foreach (var id in pending)
            {
                if (!IsInsideTree()) return;
                // Each claim is awaited in turn, so Accept All never has two claims in flight at
                // once. ClaimOneAsync catches its own exceptions, so one failed reward does not
                // stop the rest.
                await ClaimOneAsync(id);
                if (!IsInsideTree()) return;
                await Task.Delay(300);
            }
        }
        finally
        {
            // The finally also runs on the early returns above, so the flag is always cleared. The
            // button is only touched while it is still in the tree.
            _acceptAllInFlight = false;
            if (IsInsideTree()) _acceptAllBtn.Disabled = false;
        }
    }

    private void OnPlayerStateChanged()
    {
        if (!IsInsideTree()) return;
        // Use CallDeferred so the animation path runs after any in-flight scene transition.
        // Otherwise the tween + AnimateLevelUp could land on a freed controller.
        Callable.From(AnimateHeaderToCurrentState).CallDeferred();
    }

    /// <summary>
    /// Reads the latest PlayerState and animates the controller from the last-known display
    /// state to the new actuals:
    ///  • Coin/gem counters are always tweened to the new balance.
    ///  • Level-up (level changed)                  → bar fill → level label update + badge pop →
    ///    fill to new value.
    ///  • In-place xp tween (level unchanged)       → tween bar + xp label.
    /// </summary>
    private void AnimateHeaderToCurrentState()
    {
        if (!IsInsideTree()) return;

        var ps = GameManager.Instance.PlayerState;

        // AnimateLabel must read the old _displayed values before the next two lines overwrite
        // them. Reordering would make every tween run from the new value to itself.
        AnimateLabel(_coinLabel, _displayedCoins, ps.Balance.Coins);
        AnimateLabel(_gemLabel, _displayedGems, ps.Balance.Gems);
        _displayedCoins = ps.Balance.Coins;
        _displayedGems = ps.Balance.Gems;

        var xp = ps.Experience;
        // Same clamp as SeedFromPlayerState, so comparing against _displayedRequiredXp is like for
        // like.
        var newRequired = xp.RequiredXP > 0 ? xp.RequiredXP : 1;
        var levelChanged = xp.Level != _displayedLevel;

        // Any level difference takes the level-up path, including a decrease.
        if (levelChanged)
        {
            // Bar fill → label update → bar fill to new value. The next Changed event (if any)
            // will use the new _displayedLevel as the baseline.
            AnimateLevelUp(_displayedXp, _displayedRequiredXp, xp.Level, xp.CurrentXP, newRequired);
        }
        else if (xp.CurrentXP != _displayedXp || newRequired != _displayedRequiredXp)
        {
            AnimateXpTween(_displayedXp, xp.CurrentXP, newRequired);
        }

        // Baselines jump to the target values at once, even though the tweens are still running. A
        // second Changed during an animation therefore tweens from these targets, not from what
        // the bar currently shows.
        _displayedLevel = xp.Level;
        _displayedXp = xp.CurrentXP;
        _displayedRequiredXp = newRequired;
    }

    private void AnimateLabel(Label label, long from, long to)
    {
        if (from == to)
        {
            label.Text = FormatNumber(to);
            return;
        }

        var tween = CreateTween();
        tween.SetParallel();
        tween.SetTrans(Tween.TransitionType.Back);
        tween.SetEase(Tween.EaseType.Out);

        tween.TweenMethod(Callable.From((long v) => { label.Text = FormatNumber(v); }), from, to, 0.5);

        // This is a separate tween so the scale pop runs alongside the count: up to 1.15 over 0.1
        // s, then back to 1 over 0.2 s.
        var popTween = CreateTween();
        popTween.TweenProperty(label, "scale", Vector2.One * 1.15f, 0.1);
        popTween.TweenProperty(label, "scale", Vector2.One, 0.2).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }

    private void AnimateXpTween(int from, int to, int maxValue)
    {
        // MaxValue is set before the tween so the value animates against the new maximum.
        _xpBar.MaxValue = maxValue;

        var tween = CreateTween();
        tween.SetParallel();
        tween.SetTrans(Tween.TransitionType.Back);
        tween.SetEase(Tween.EaseType.Out);

        tween.TweenProperty(_xpBar, "value", (double)to, 0.5);
        tween.TweenMethod(Callable.From((int v) => { _xpLabel.Text = $"{v}/{maxValue}"; }), from, to, 0.5);
    }

    /// <summary>
    /// Plays a level-up flourish: bar fills to its old required max, the level label snaps to
    /// the new level and the badge pops, then the bar fills from a fresh 0 to the new value.
    /// </summary>
    private void AnimateLevelUp(int oldXp, int oldMax, int newLevel, int newXp, int newMax)
    {
        // The pivot is set at call time so the pop scales around the badge's current center.
        _levelBadge.PivotOffset = _levelBadge.Size / 2;

        var tween = CreateTween();
        tween.SetTrans(Tween.TransitionType.Back);
        tween.SetEase(Tween.EaseType.Out);

        // 1) Fill bar to its old required max.
        tween.TweenProperty(_xpBar, "value", (double)oldMax, 0.35);
        // Parallel() joins the label count to the bar fill. The step 2 callback waits for both to
        // finish. For example, 2660/5500 fills to 5500/5500, resets to 0/newMax, then fills to
        // newXp.
        tween.Parallel().TweenMethod(
            Callable.From((int v) => { _xpLabel.Text = $"{v}/{oldMax}"; }), oldXp, oldMax, 0.35);

        // 2) Switch to the new level and reset the bar.
        tween.TweenCallback(Callable.From(() =>
        {
            _levelLabel.Text = newLevel.ToString();
            _xpBar.MaxValue = newMax;
            // Reset before step 3 so the new fill visibly starts from empty.
            _xpBar.Value = 0;
            _xpLabel.Text = $"0/{newMax}";
            // Pop the badge for emphasis.
            var popTween = CreateTween();
            popTween.TweenProperty(_levelBadge, "scale", Vector2.One * 1.30f, 0.12)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            popTween.TweenProperty(_levelBadge, "scale", Vector2.One, 0.18)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        }));

        // 3) Fill bar from 0 to the new value.
        tween.TweenProperty(_xpBar, "value", (double)newXp, 0.5);
        tween.Parallel().TweenMethod(
            Callable.From((int v) => { _xpLabel.Text = $"{v}/{newMax}"; }), 0, newXp, 0.5);
    }

    /// <summary>
    /// Invariant culture makes the thousands separator a comma regardless of device locale. For
    /// example, 12500 becomes "12,500".
    /// </summary>
    private static string FormatNumber(long value) =>
        value.ToString("N0", CultureInfo.InvariantCulture);

    private void OnClosePressed()
    {
        var tween = CreateTween();
        tween.TweenProperty(this, "modulate:a", 0.0, 0.15);
        // The controller may already have left the tree when the fade finishes.
        tween.TweenCallback(Callable.From(() =>
        {
            // Changing scene frees this controller, and _ExitTree then removes the Changed
            // subscription.
            if (IsInsideTree()) GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
        }));
    }

    private void LoadDummyData()
    {
        _definitions = new List<RewardsModels.RewardDefinition>
        {
            new()
            {
                Id = "level_up_2",
                Source = "LevelUp",
                FarsiTitle = "ارتقا به لول ۲",
                FarsiDescription = "شما به لول ۲ ارتقا داده شدید.",
                IconKey = "Chest",
                Level = 2,
                Pack = new List<RewardsModels.RewardPackEntry>
                {
                    new() { IconKey = "Gems", Amount = 500 },
                    new() { IconKey = "Golds", Amount = 2500 },
                },
            },
            new()
            {
                Id = "daily_reward",
                Source = "DailyReward",
                FarsiTitle = "جایزه روزانه",
                FarsiDescription = "جایزه ورود روزانه شما آماده است.",
                IconKey = "Chest",
                Level = 3,
                Pack = new List<RewardsModels.RewardPackEntry>
                {
                    new() { IconKey = "Golds", Amount = 1000 },
                    new() { IconKey = "Energy", Amount = 5 },
                    new() { IconKey = "Gems", Amount = 50 },
                },
            },
            new()
            {
                Id = "achievement_complete",
                Source = "Achievement",
                FarsiTitle = "دستاورد تکمیل شد",
                FarsiDescription = "برنده شو — مرحله ۱ کامل شد.",
                IconKey = "Chest",
                Level = 1,
                Pack = new List<RewardsModels.RewardPackEntry>
                {
                    new() { IconKey = "Gems", Amount = 20 },
                },
            },
            new()
            {
                Id = "welcome_bonus",
                Source = "Default",
                FarsiTitle = "پاداش خوش‌آمدگویی",
                FarsiDescription = "پاداش ویژه برای عضویت شما.",
                IconKey = "Chest",
                Level = 1,
                Pack = new List<RewardsModels.RewardPackEntry>
                {
                    new() { IconKey = "Golds", Amount = 5000 },
                    new() { IconKey = "Gems", Amount = 100 },
                    new() { IconKey = "Energy", Amount = 10 },
                },
            },
            new()
            {
                Id = "tournament_reward",
                Source = "Tournament",
                FarsiTitle = "پاداش تورنومنت",
                FarsiDescription = "بابت شرکت در تورنومنت هفتگی.",
                IconKey = "Chest",
                Level = 5,
                Pack = new List<RewardsModels.RewardPackEntry>
                {
                    new() { IconKey = "Gems", Amount = 250 },
                    new() { IconKey = "Golds", Amount = 10000 },
                },
            },
        };

        // Seed the header from the dummy balance/XP — but ONLY if nothing has been loaded yet,
        // so real server state wins.
        if (!GameManager.Instance.PlayerState.HasLoaded)
        {
            GameManager.Instance.PlayerState.SetDummyForDebug(
                coins: 12_500,
                gems: 350,
                level: 1,
                currentXp: 2_660,
                requiredXp: 5_500,
                cups: 210);
            // Reseeds so the header shows the debug values immediately instead of tweening to
            // them.
            SeedFromPlayerState();
        }
    }
}
