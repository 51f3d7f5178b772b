using Godot;
using System;
using SilverArc.Messages;

namespace Calbemex
{
    /// <summary>
    /// A persistent, readable on-screen notice for <see cref="DialogManager"/>.
    /// Three variants:
    /// <list type="bullet">
    ///   <item><b>Unlocked</b> — legacy level-up shape (title + level + optional F2P rewards); auto-dismisses.</item>
    ///   <item><b>Earned</b> — server ACK that an achievement was banked; "tap to claim" band; auto-dismisses.</item>
    ///   <item><b>Claimed</b> — final claimed notice with the real F2P rewards; auto-dismisses.</item>
    /// </list>
    /// Tap only does anything on `Earned` (fires `onTapped`). Auto-dismiss path runs the
    /// `onComplete` callback exactly once for all variants so the toast manager can advance its queue.
    /// </summary>
    public partial class AchievementToastController : PanelContainer
    {
        private const double EntranceDuration = 0.35;
        private const double HoldDuration = 3.5;
        private const double EarnedHoldDuration = 4.5;
        private const double ExitDuration = 0.3;

        private Label _title = null!;
        private Label _subtitle = null!;
        private PanelContainer _coinChip = null!;
        private PanelContainer _gemChip = null!;
        private PanelContainer _xpChip = null!;
        private HBoxContainer _rewardsRow = null!;
        private Label _coinAmount = null!;
        private Label _gemAmount = null!;
        private Label _xpAmount = null!;

        private AchievementToastVariant _variant = AchievementToastVariant.UnlockedLegacy;
        private string _pendingTitleText = "";
        private string _pendingSubtitleText = "";
        private int _pendingCoin = 0;
        private int _pendingGem = 0;
        private int _pendingXp = 0;
        private Action? _onComplete;
        private Action? _onTapped;
        private bool _configured;
        private bool _ready;
        private bool _dismissed;

        /// <summary>
        /// Legacy `AchievementUnlocked` configuration (title, level and reward chips).
        /// </summary>
        public void Configure(AchievementUnlockedMessage msg, string titleFa, Action? onComplete)
        {
            _variant = AchievementToastVariant.UnlockedLegacy;
            // An empty or null localized title falls back to the raw achievement id so the toast
            // never shows a blank heading.
            _pendingTitleText = string.IsNullOrEmpty(titleFa) ? msg.AchievementId : titleFa;
            // A completed achievement shows the completion text instead of the level; otherwise
            // the subtitle carries NewLevel.
            _pendingSubtitleText = msg.Completed ? "دستاورد کامل شد!" : $"سطح {msg.NewLevel}";
            _pendingCoin = msg.CoinReward;
            _pendingGem = msg.GemReward;
            _pendingXp = msg.XpReward;
            _onComplete = onComplete;
            _configured = true;
            // Configure may run before or after the node enters the tree; if _Ready has not run
            // yet, the labels are still null and _Ready applies the stored values instead.
            if (_ready) ApplyConfig();
        }

        /// <summary>
        /// "Earned" toast — server banked the achievement, client should call `ClaimAchievement`
        /// to mint the F2P reward. Rewards chips are hidden because the real multiplier (and
        /// therefore reward amount) isn't known until after we send Claim. `onTapped` is
        /// invoked when the player taps the toast.
        /// </summary>
        public void ConfigureEarned(string? titleFa, Action? onTapped, Action? onComplete)
        {
            _variant = AchievementToastVariant.Earned;
            _pendingTitleText = string.IsNullOrEmpty(titleFa) ? "دستاورد جدید" : titleFa!;
            _pendingSubtitleText = "دستاورد جدید! برای دریافت پاداش ضربه بزنید";
            // Amounts are zeroed so values left over from an earlier Configure call cannot leak
            // into this variant.
            _pendingCoin = 0;
            _pendingGem = 0;
            _pendingXp = 0;
            _onTapped = onTapped;
            _onComplete = onComplete;
            _configured = true;
            if (_ready) ApplyConfig();
        }

        /// <summary>
        /// "Claimed" toast — server has minted the F2P reward. Rewards chips show the real
        /// post-multiplier numbers from the claim response's CoinsAwarded, GemsAwarded and XpAwarded.
        /// </summary>
        public void ConfigureClaimed(string? titleFa, int coinsAwarded, int gemsAwarded, int xpAwarded, Action? onComplete)
        {
            _variant = AchievementToastVariant.Claimed;
            _pendingTitleText = string.IsNullOrEmpty(titleFa) ? "دستاورد" : titleFa!;
            _pendingSubtitleText = "دستاورد کامل شد!";
            _pendingCoin = coinsAwarded;
            _pendingGem = gemsAwarded;
            _pendingXp = xpAwarded;
            _onComplete = onComplete;
            _configured = true;
            if (_ready) ApplyConfig();
        }

        public override void _Ready()
        {
            _title = GetNode<Label>("%TitleLabel");
            _subtitle = GetNode<Label>("%SubtitleLabel");
            _coinChip = GetNode<PanelContainer>("%CoinChip");
            _gemChip = GetNode<PanelContainer>("%GemChip");
            _xpChip = GetNode<PanelContainer>("%XpChip");
            _rewardsRow = GetNode<HBoxContainer>("%RewardsRow");
            _coinAmount = GetNode<Label>("Content/Body/RewardsRow/CoinChip/H/Amount");
            _gemAmount = GetNode<Label>("Content/Body/RewardsRow/GemChip/H/Amount");
            _xpAmount = GetNode<Label>("Content/Body/RewardsRow/XpChip/H/Amount");

            // Set before the configured check below so a Configure call from here on writes
            // straight to the labels.
            _ready = true;

            // Start invisible + scaled down.
            Modulate = new Color(Modulate.R, Modulate.G, Modulate.B, 0);
            Scale = new Vector2(0.7f, 0.7f);

            // Subscribed only once, here; tap handling is filtered by variant inside the handler.
            GuiInput += OnToastInput;

            // The toast stops mouse input so it receives taps.
            MouseFilter = MouseFilterEnum.Stop;

            // Applies values stored by a Configure call that arrived before the node was ready;
            // with no call, the labels keep their scene text.
            if (_configured) ApplyConfig();
            AnimateIn();
        }

        private void ApplyConfig()
        {
            _title.Text = _pendingTitleText;
            _subtitle.Text = _pendingSubtitleText;

            switch (_variant)
            {
                case AchievementToastVariant.UnlockedLegacy:
                case AchievementToastVariant.Claimed:
                    // Legacy and claimed shapes show their reward chips.
                    _rewardsRow.Visible = true;
                    SetChip(_coinChip, _coinAmount, _pendingCoin);
                    SetChip(_gemChip, _gemAmount, _pendingGem);
                    SetChip(_xpChip, _xpAmount, _pendingXp);
                    break;
                case AchievementToastVariant.Earned:
                    // The earned shape doesn't know its actual reward amount until
                    // we push Claim, so hide the chip row entirely.
                    _rewardsRow.Visible = false;
                    break;
            }
        }

        private static void SetChip(PanelContainer chip, Label amount, int value)
        {
            // Zero or negative amounts hide the chip, so a reward of 0 never shows as "0".
            if (value > 0)
            {
                chip.Visible = true;
                amount.Text = value.ToString();
            }
            else
            {
                chip.Visible = false;
            }
        }

        private void OnToastInput(InputEvent @event)
        {
            // Only the Earned variant is tappable. The other two are purely informational.
            if (_variant != AchievementToastVariant.Earned) return;
            // Blocks a second tap, or a tap after auto-dismiss started its completion, from
            // invoking callbacks twice.
            if (_dismissed) return;
            if (@event is not InputEventMouseButton mb) return;
            if (!mb.Pressed || mb.ButtonIndex != MouseButton.Left) return;

            // Set before the callbacks run so the pending auto-dismiss callback in AnimateIn
            // returns early and onComplete fires only once.
            _dismissed = true;
            // The tap callback is cleared before it runs so it can fire at most once even if it
            // re-enters this handler.
            var tapped = _onTapped;
            _onTapped = null;
            tapped?.Invoke();
            // The AnimateIn tween keeps running alongside this one; both fade alpha, but only this
            // path's callback completes.
            AnimateOutAndComplete();
        }

        private void AnimateIn()
        {
            // Earned toasts wait longer so the user has a realistic shot at tapping the
            // claim band before the auto-dismiss kicks in.
            var hold = _variant == AchievementToastVariant.Earned ? EarnedHoldDuration : HoldDuration;

            // Pop-in: overshoot to 1.05 then settle back to 1.0.
            var tween = CreateTween();
            // Parallel mode lets the fade and the first scale step start together; turning it
            // off then makes the settle step and everything after it follow in sequence.
            tween.SetParallel(true);
            tween.TweenProperty(this, "modulate:a", 1.0, EntranceDuration)
                 .SetTrans(Tween.TransitionType.Cubic)
                 .SetEase(Tween.EaseType.Out);
            // Overshoot takes 70% of the entrance time (about 0.245 s) and the settle back to 1.0
            // the remaining 30% (about 0.105 s).
            tween.TweenProperty(this, "scale", new Vector2(1.05f, 1.05f), EntranceDuration * 0.7)
                 .SetTrans(Tween.TransitionType.Back)
                 .SetEase(Tween.EaseType.Out);
            tween.SetParallel(false);
            tween.TweenProperty(this, "scale", Vector2.One, EntranceDuration * 0.3)
                 .SetTrans(Tween.TransitionType.Cubic)
                 .SetEase(Tween.EaseType.Out);

            // Hold, then fade out and free.
            tween.TweenInterval(hold);
            tween.TweenProperty(this, "modulate:a", 0.0, ExitDuration)
                 .SetTrans(Tween.TransitionType.Cubic)
                 .SetEase(Tween.EaseType.In);
            tween.TweenCallback(Callable.From(() =>
            {
                // A tap may already have dismissed the toast and will invoke onComplete itself, so
                // this path must do nothing.
                if (_dismissed) return;
                _dismissed = true;
                _onComplete?.Invoke();
                QueueFree();
            }));
        }

        private void AnimateOutAndComplete()
        {
            // User tapped early — skip the "hold" window and play just the exit fade.
            var tween = CreateTween();
            tween.TweenProperty(this, "modulate:a", 0.0, ExitDuration)
                 .SetTrans(Tween.TransitionType.Cubic)
                 .SetEase(Tween.EaseType.In);
            tween.TweenCallback(Callable.From(() =>
            {
                // Runs only after a tap has set _dismissed, so the guard in AnimateIn's callback
                // keeps onComplete from running twice.
                _onComplete?.Invoke();
                QueueFree();
            }));
        }
    }
}
