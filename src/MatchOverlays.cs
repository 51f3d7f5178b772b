/*
 * Gathers the in-match overlay panels under one canvas layer. _Ready resolves each panel by unique
 * name and stores it in a property that only this class can set. The Show and Hide methods pass
 * each call straight to the matching panel. Callers must wait until _Ready has run: every property
 * is null before then, so any of the wrappers would throw a NullReferenceException.
 */
using Godot;
using SilverArc.Messages;

namespace Calbemex;

/// <summary>
/// One CanvasLayer that owns every in-match overlay.
/// Holds typed references so panels don't need lookups everywhere.
/// </summary>
public partial class MatchOverlays : CanvasLayer
{
    public WinLossPanel     WinLoss     { get; private set; }
    public RewardPopup      Reward      { get; private set; }
    public ChatDock         Chat        { get; private set; }
    public MatchMenu        Menu        { get; private set; }
    public WaitPanel        Wait        { get; private set; }
    public InGameAudioPanel AudioPanel  { get; private set; }

    public override void _Ready()
    {
        WinLoss    = GetNode<WinLossPanel>("%WinLoss");
        Reward     = GetNode<RewardPopup>("%Reward");
        Chat       = GetNode<ChatDock>("%Chat");
        Menu       = GetNode<MatchMenu>("%Menu");
        Wait       = GetNode<WaitPanel>("%Wait");
        AudioPanel = GetNode<InGameAudioPanel>("%AudioPanel");
    }

    /// <summary>Show the win/loss card with optional progression payload.</summary>
    public void ShowWinLoss(bool didWin, string subtitle,
        int xpEarned = 0, int coinsEarned = 0, int gemsEarned = 0)
    {
        // The short overload passes only the progression amounts, each defaulting to zero, so the
        // panel gets no trophy, level or tier arguments.
        WinLoss.ShowResult(didWin, subtitle, xpEarned, coinsEarned, gemsEarned);
    }

    /// <summary>Show the win/loss card with full trophies + level + tier info.</summary>
    public void ShowWinLoss(bool didWin, string subtitle,
        int xpEarned, int coinsEarned, int gemsEarned,
        int cupsDelta, int newCups,
        bool leveledUp, int newLevel,
        bool tierChanged, string prevTierLabel, string newTierLabel)
    {
        WinLoss.ShowResult(didWin, subtitle, xpEarned, coinsEarned, gemsEarned,
            cupsDelta, newCups, leveledUp, newLevel, tierChanged, prevTierLabel, newTierLabel);
    }

    public void ShowReward(BaseRewardDetails reward) => Reward.Show(reward);

    /// <summary>
    /// The parameterless form passes null for both title and body, which leaves
    /// WaitPanel.ShowWaiting to decide what text to show.
    /// </summary>
    public void ShowWait()                              => Wait.ShowWaiting(null, null);
    public void ShowWait(string title, string body)     => Wait.ShowWaiting(title, body);
    public void HideWait()                              => Wait.Hide();

    public void ShowAudio() => AudioPanel.Open();
    public void HideAudio() => AudioPanel.Close();
}
