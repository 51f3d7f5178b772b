/*
 * Shows a match's reward summary. Continue hides the panel, asks the current scene to leave the
 * game if it is a MatchControllerBase, then loads the home scene.
 */
using Godot;
using SilverArc.Messages;

namespace Calbemex;

public partial class RewardPopup : PanelContainer
{
    private Label _reward = null!;
    private Button _continue = null!;

    public override void _Ready()
    {
        _reward = GetNode<Label>("%RewardLabel");
        _continue = GetNode<Button>("%ContinueBtn");
        _continue.Pressed += OnContinue;
    }

    public void Show(BaseRewardDetails reward)
    {
        // N0 adds digit grouping by the current culture, for example 12500 becomes 12,500.
        _reward.Text = $"🏆 {reward.Cups}    💰 {reward.Coins:N0}    ✨ {reward.XP:N0}\n\n(پاداش به حساب شما اضافه شد)";
        Visible = true;
    }

    private void OnContinue()
    {
        Visible = false;
        (GetTree().CurrentScene as MatchControllerBase)?.LeaveGame();
        GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
    }
}
