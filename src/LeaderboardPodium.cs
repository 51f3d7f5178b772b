/*
 * Shows the top three leaderboard entries as a podium of three slots. _Ready resolves each slot's
 * nodes once and pairs them with a default ring colour, so it must run before SetEntries.
 * SetEntries fills the slots from the first three entries and leaves placeholders where there are
 * fewer. In the cups metric, each ring is tinted by the league tier the score resolves to.
 * SetSkeleton swaps the podium for a pulsing, semi-transparent loading state, and SetEntries
 * brings back full opacity.
 */
using Godot;
using System.Collections.Generic;

namespace Calbemex;

public partial class LeaderboardPodium : HBoxContainer
{
    private static readonly Color AccentGold = new(1.00f, 0.80f, 0.25f, 1);
    private static readonly Color AccentSilver = new(0.80f, 0.85f, 0.92f, 1);
    private static readonly Color AccentBronze = new(0.85f, 0.55f, 0.30f, 1);
    private static readonly Color AccentBlue = new(0.15f, 0.55f, 0.95f, 1);

    private SlotRefs _first;
    private SlotRefs _second;
    private SlotRefs _third;
    private Tween _skeletonTween;

    public override void _Ready()
    {
        // Each slot keeps its own medal colour, which is the ring colour whenever no tier colour
        // applies.
        _second = new SlotRefs(GetNode<Control>("SlotSecond"), AccentSilver);
        _first = new SlotRefs(GetNode<Control>("SlotFirst"), AccentGold);
        _third = new SlotRefs(GetNode<Control>("SlotThird"), AccentBronze);
    }

    public void SetEntries(
        IReadOnlyList<LeaderboardModels.LeaderboardEntry> entries,
        Texture2D scoreIcon,
        LeagueService league,
        string selectedGame,
        bool metricIsCups)
    {
        // An index past the end of the list passes null, so ApplySlot shows placeholders; an empty
        // list leaves all three slots blank.
        ApplySlot(_first, entries.Count > 0 ? entries[0] : null, scoreIcon, league, selectedGame, metricIsCups);
        ApplySlot(_second, entries.Count > 1 ? entries[1] : null, scoreIcon, league, selectedGame, metricIsCups);
        ApplySlot(_third, entries.Count > 2 ? entries[2] : null, scoreIcon, league, selectedGame, metricIsCups);
        // Restores full opacity after a skeleton state, which had lowered it to 0.35.
        Modulate = Colors.White;
    }

    public void SetSkeleton(bool skeleton)
    {
        // Stops any running pulse first, so repeated calls never stack two tweens on the same
        // modulate.
        _skeletonTween?.Kill();
        _skeletonTween = null;

        if (!skeleton)
        {
            Modulate = Colors.White;
            return;
        }

        Modulate = new Color(1, 1, 1, 0.35f);
        // SetLoops with no count repeats forever; each loop fades alpha up to 0.70 and back to
        // 0.35, at 0.8 s per half, so one full pulse takes 1.6 s.
        _skeletonTween = CreateTween().SetLoops().SetEase(Tween.EaseType.InOut).SetTrans(Tween.TransitionType.Sine);
        _skeletonTween.TweenProperty(this, "modulate:a", 0.70f, 0.80f);
        _skeletonTween.TweenProperty(this, "modulate:a", 0.35f, 0.80f);
    }

    private static void ApplySlot(
        SlotRefs slot,
        LeaderboardModels.LeaderboardEntry entry,
        Texture2D scoreIcon,
        LeagueService league,
        string selectedGame,
        bool metricIsCups)
    {
        if (entry == null)
        {
            slot.NameLabel.Text = "---";
            slot.ScoreLabel.Text = "-";
            slot.Avatar.SetAvatar("", showFullBody: false);
            // An empty slot keeps its own ring colour but at 35% alpha, matching the dimmed medal.
            slot.Ring.SelfModulate = new Color(slot.DefaultRingColor, 0.35f);
            slot.MedalIcon.Modulate = new Color(1, 1, 1, 0.35f);
            return;
        }

        // Empty or null display names fall back to a generic label.
        slot.NameLabel.Text = string.IsNullOrEmpty(entry.DisplayName) ? "Player" : entry.DisplayName;
        slot.ScoreLabel.Text = entry.Score.ToString();
        slot.Avatar.SetAvatar(entry.AvatarUrl, showFullBody: false);
        // A null icon leaves whatever texture the slot already shows.
        if (scoreIcon != null)
        {
            slot.ScoreIcon.Texture = scoreIcon;
        }
        slot.MedalIcon.Modulate = Colors.White;

        // Tier colouring needs both the cups metric and a league service; otherwise the ring keeps
        // its medal colour.
        if (metricIsCups && league != null)
        {
            var resolved = league.Resolve(selectedGame, entry.Score);
            var tierColor = TierColor(resolved.Tier, slot.DefaultRingColor);
            slot.Ring.SelfModulate = tierColor;
        }
        else
        {
            slot.Ring.SelfModulate = slot.DefaultRingColor;
        }
    }

    private static Color TierColor(SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier tier, Color fallback)
    {
        // Tier None keeps the slot's own colour; any tier not listed here gets blue.
        return tier switch
        {
            SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.Gold => AccentGold,
            SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.Silver => AccentSilver,
            SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.Bronze => AccentBronze,
            SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier.None => fallback,
            _ => AccentBlue
        };
    }

    /// <summary>
    /// Holds one slot's child nodes, looked up by path relative to the slot, so these paths must
    /// match the scene tree.
    /// </summary>
    private sealed class SlotRefs
    {
        public readonly TextureRect MedalIcon;
        public readonly AvatarDisplay Avatar;
        public readonly Panel Ring;
        public readonly Label NameLabel;
        public readonly Label ScoreLabel;
        public readonly TextureRect ScoreIcon;
        public readonly Color DefaultRingColor;

        public SlotRefs(Control slot, Color defaultRingColor)
        {
            MedalIcon = slot.GetNode<TextureRect>("MedalIcon");
            Avatar = slot.GetNode<AvatarDisplay>("AvatarWrap/AvatarDisplay");
            Ring = slot.GetNode<Panel>("AvatarWrap/AvatarRing");
            NameLabel = slot.GetNode<Label>("NameLabel");
            ScoreLabel = slot.GetNode<Label>("ScoreRow/ScoreLabel");
            ScoreIcon = slot.GetNode<TextureRect>("ScoreRow/ScoreIcon");
            DefaultRingColor = defaultRingColor;
        }
    }
}
