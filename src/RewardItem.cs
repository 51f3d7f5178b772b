using Godot;
using System;
using System.Collections.Generic;

namespace Calbemex;

/// <summary>
/// A single reward card: shows the reward's icon, title, description and pack
/// contents, and drives the claim button through its claim states.
/// </summary>
[ScriptPath("res://scripts/RewardItem.cs")]
public partial class RewardItem : PanelContainer
{
    /// <summary>
    /// Loaded once per type when the class is first used, so every card shares the same sub-item
    /// scene and textures.
    /// </summary>
    private static readonly PackedScene RewardSubItemScene = GD.Load<PackedScene>("res://scenes/rewards/reward_sub_item.tscn");
    private static readonly Dictionary<string, Texture2D> IconByKey = new()
    {
        { "Chest", GD.Load<Texture2D>("res://assets/ui/icons/Icon_Chest.png") },
        { "Gems", GD.Load<Texture2D>("res://assets/ui/icons/Icon_Gems.png") },
        { "Golds", GD.Load<Texture2D>("res://assets/ui/icons/Icon_Golds.png") },
    };

    // Maps RewardDefinition.Source → icon texture. Lets the card show a
    // source-specific glyph for LevelUp / DailyReward / Achievement rows.
    private static readonly Dictionary<string, Texture2D> IconBySource =
        new(StringComparer.OrdinalIgnoreCase)
        {
            { "LevelUp", GD.Load<Texture2D>("res://assets/ui/sliders/Slider_Level03_Badge.png") },
            { "DailyReward", GD.Load<Texture2D>("res://assets/ui/icons/Icon_MenuIcon04_Reward.Png") },
            { "Achievement", GD.Load<Texture2D>("res://assets/ui/icons/Icon_Clan.png") },
            { "Admin", GD.Load<Texture2D>("res://assets/ui/icons/Icon_Chest.png") },
            { "Default", GD.Load<Texture2D>("res://assets/ui/icons/Icon_Chest.png") },
        };

    // Fallbacks used when the card has no Source or an unrecognised one.
    private static readonly Texture2D DefaultSourceIcon = GD.Load<Texture2D>("res://assets/ui/icons/Icon_Chest.png");
    private TextureRect _iconTexture;
    private Label _levelLabel;
    private Label _titleLabel;
    private Label _descriptionLabel;
    private HBoxContainer _packRow;
    private Button _claimBtn;
    private Control _checkmark;
    private CelebrationBurstFx _burstFx;
    private RippleFx _ripple;

    private string _rewardId = "";
    private string _defaultClaimText = "";
    public string RewardId => _rewardId;
    public Button ClaimButton => _claimBtn;

    public enum ClaimState
    {
        Idle,
        Claiming,
        Claimed,
        Failed
    }

    private ClaimState _state = ClaimState.Idle;
    public ClaimState State => _state;

    [Signal] public delegate void ClaimedEventHandler(string rewardId);

    public override void _Ready()
    {
        _iconTexture = GetNode<TextureRect>("%IconTexture");
        _levelLabel = GetNode<Label>("%LevelLabel");
        _titleLabel = GetNode<Label>("%ItemTitleLabel");
        _descriptionLabel = GetNode<Label>("%ItemDescriptionLabel");
        _packRow = GetNode<HBoxContainer>("%PackRow");
        _claimBtn = GetNode<Button>("%ClaimButton");
        _checkmark = GetNode<Control>("%CheckmarkBadge");
        _burstFx = GetNodeOrNull<CelebrationBurstFx>("%BurstFx");
        _ripple = GetNodeOrNull<RippleFx>("%ClaimRipple");

        // Captures the scene's own button text before any state change, so Idle, Claimed and
        // Failed can restore it after Claiming replaces it.
        _defaultClaimText = _claimBtn.Text;
        _claimBtn.Pressed += OnClaimPressed;
        _checkmark.Visible = false;
        // The checkmark starts transparent at 0.6 scale, the same start point ShowCheckmark uses
        // for its pop.
        _checkmark.Modulate = new Color(1, 1, 1, 0);
        _checkmark.Scale = Vector2.One * 0.6f;
    }

    public void SetData(RewardsModels.RewardDefinition def)
    {
        _rewardId = def.Id;
        _titleLabel.Text = def.FarsiTitle;
        _descriptionLabel.Text = def.FarsiDescription;

        // Level badge: only shown for global Level-Up rewards, where the
        // Level number is the whole identity of the reward ("سطح N
        // پاداش"). Other sources — or any row without a meaningful level
        // — keep the label hidden.
        _levelLabel.Text = def.Level.ToString();
        // The text is always written, but the badge shows only for LevelUp rows with a level above
        // zero, so a level of 0 keeps it hidden.
        _levelLabel.Visible = string.Equals(def.Source, "LevelUp", StringComparison.OrdinalIgnoreCase)
                              && def.Level > 0;

        // ── Decoration icon (right side, non-clickable) ─────────────
        // Priority: Source-based glyph (LevelUp / DailyReward / Achievement)
        // → legacy IconKey-based icon (Chest / Gems / Golds) → default fallback.
        _iconTexture.Texture = (!string.IsNullOrEmpty(def.Source) &&
                                IconBySource.TryGetValue(def.Source, out var srcIcon))
            ? srcIcon
            : (IconByKey.TryGetValue(def.IconKey, out var icon) ? icon : DefaultSourceIcon);

        // ── Pack sub-items row (left side, interactive HBox in scene) ─
        // Wipe everything currently in the row first — instance can be
        // refreshed when the rewards list updates.
        foreach (var c in _packRow.GetChildren())
            c.QueueFree();

        foreach (var entry in def.Pack)
        {
            var sub = RewardSubItemScene.Instantiate<RewardSubItem>();
            _packRow.AddChild(sub);
            sub.SetData(entry.IconKey, entry.Amount);
        }

        // An already-claimed reward jumps straight to the final claimed look, with no animation,
        // matching where PlayClaimedTransition ends.
        if (def.IsClaimed)
        {
            _state = ClaimState.Claimed;
            Modulate = new Color(1, 1, 1, 0.6f);
            _claimBtn.Disabled = true;
            _checkmark.Visible = true;
            _checkmark.Modulate = new Color(1, 1, 1, 1);
            _checkmark.Scale = Vector2.One;
        }
        else
        {
            _state = ClaimState.Idle;
            Modulate = new Color(1, 1, 1, 1);
            _claimBtn.Disabled = false;
            _claimBtn.Text = _defaultClaimText;
            // Only visibility is reset here, because ShowCheckmark resets alpha and scale itself
            // before it animates.
            _checkmark.Visible = false;
        }
    }

    /// <summary>
    /// Claimed replays the full transition on every call, and Claiming leaves the card's Modulate
    /// unchanged.
    /// </summary>
    public void SetClaimState(ClaimState state)
    {
        _state = state;
        switch (state)
        {
            case ClaimState.Idle:
                _claimBtn.Disabled = false;
                _claimBtn.Text = _defaultClaimText;
                Modulate = new Color(1, 1, 1, 1);
                break;
            case ClaimState.Claiming:
                _claimBtn.Disabled = true;
                _claimBtn.Text = "در حال دریافت…";
                break;
            case ClaimState.Claimed:
                _claimBtn.Disabled = true;
                _claimBtn.Text = _defaultClaimText;
                PlayClaimedTransition();
                break;
            case ClaimState.Failed:
                _claimBtn.Disabled = false;
                _claimBtn.Text = _defaultClaimText;
                FlashFailed();
                break;
        }
    }

    private void PlayClaimedTransition()
    {
        _ripple?.Play();
        _burstFx?.Play();

        // Fades to the same 0.6 alpha that SetData uses for claimed cards.
        CreateTween()
            .TweenProperty(this, "modulate", new Color(1, 1, 1, 0.6f), 0.25f)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);
        ShowCheckmark();
        StaggerPopSubItems();
    }

    private void FlashFailed()
    {
        // The flash returns to whatever modulate the button had when it was called. It takes 0.08s
        // to turn red and 0.22s to fade back, 0.30s in all.
        var base_ = _claimBtn.Modulate;
        var flash = new Color(1f, 0.45f, 0.45f, 1f);
        var tween = CreateTween();
        tween.SetTrans(Tween.TransitionType.Cubic);
        tween.SetEase(Tween.EaseType.Out);
        tween.TweenProperty(_claimBtn, "modulate", flash, 0.08f);
        tween.TweenProperty(_claimBtn, "modulate", base_, 0.22f);
    }

    private void ShowCheckmark()
    {
        _checkmark.Visible = true;
        _checkmark.Modulate = new Color(1, 1, 1, 0);
        _checkmark.Scale = Vector2.One * 0.6f;
        // The pivot sits at the centre so the scale grows around the middle, which needs the
        // control's Size to be laid out already.
        _checkmark.PivotOffset = _checkmark.Size / 2f;
        var popTween = CreateTween();
        // Fade-in (0.25s) and overshoot to 1.2 (0.18s) run together. The second tween waits the
        // same 0.18s and then settles to 1.0 over 0.14s, so the pop ends at 0.32s.
        popTween.SetParallel(true);
        popTween.SetTrans(Tween.TransitionType.Cubic);
        popTween.SetEase(Tween.EaseType.Out);
        popTween.TweenProperty(_checkmark, "modulate:a", 1f, 0.25f);
        popTween.TweenProperty(_checkmark, "scale", Vector2.One * 1.2f, 0.18f);
        var settleTween = CreateTween();
        settleTween.TweenInterval(0.18f);
        settleTween.TweenProperty(_checkmark, "scale", Vector2.One, 0.14f)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);
    }

    /// <summary>
    /// Scales the pack sub-items up briefly then back, in reveal order.
    /// </summary>
    private void StaggerPopSubItems()
    {
        int i = 0;
        foreach (var child in _packRow.GetChildren())
        {
            if (child is Control ctrl)
            {
                ctrl.PivotOffset = ctrl.Size / 2f;
                // Only Control children advance i, so the third Control starts at 2 × 0.04 =
                // 0.08s. Each pop lasts 0.12 + 0.14 = 0.26s.
                var delay = i * 0.04;
                var tween = CreateTween();
                tween.SetTrans(Tween.TransitionType.Cubic);
                tween.SetEase(Tween.EaseType.Out);
                tween.TweenInterval(delay);
                tween.TweenProperty(ctrl, "scale", Vector2.One * 1.15f, 0.12f);
                tween.TweenProperty(ctrl, "scale", Vector2.One, 0.14f);
                i++;
            }
        }
    }

    private void OnClaimPressed()
    {
        // Fires the ripple directly off the click so the pulse is alive
        // while the network round-trip is still in flight. Later
        // SetClaimState(Claimed) calls Play() again.
        _ripple?.Play();
        // Only the id is reported and the state is not changed. The button stays enabled, so each
        // further press emits again until SetClaimState(Claiming) disables it.
        EmitSignal(SignalName.Claimed, _rewardId);
    }
}
