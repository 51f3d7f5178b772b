// Stand-in for the .tscn files: each scene path the code names -> the script class at its root.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot;

namespace Calbemex.Host;

public static class SceneTable
{
    // Classes are looked up by name when instantiated, so a scene whose class is written later starts working then.
    static readonly (string Scene, string Class)[] Entries =
    {
        ("login/login", "LoginController"),
        ("register/register", "RegisterController"),
        ("forgot_password/forgot_password", "ForgotPasswordController"),
        ("home/home", "HomeController"),
        ("settings/settings", "SettingsController"),
        ("profile/profile", "ProfileController"),
        ("avatar_build/avatar_build", "AvatarBuildController"),
        ("game_selector/game_selector", "GameSelectorController"),
        ("waiting_room/waiting_room", "WaitingRoomController"),
        ("leaderboard/leaderboard", "LeaderboardController"),
        ("achievements/achievements", "AchievementsController"),
        ("friends/friends", "FriendsController"),
        ("invite_friends/invite_friends", "InviteFriendsController"),
        ("rewards/rewards", "RewardsController"),
        ("rewards/reward_item", "RewardItem"),
        ("rewards/reward_sub_item", "RewardSubItem"),
        ("shop/shop", "ShopController"),
        ("shop/wallet_panel", "WalletController"),
        ("game/backgammon/backgammon_match", "BackgammonMatchController"),
        ("game/backgammon/backgammon_column", "BackgammonColumn"),
        ("game/backgammon/backgammon_bead", "BackgammonBead"),
        ("game/ludo/ludo_match", "LudoMatchController"),
        ("game/snakes_and_ladders/snl_match", "SnlMatchController"),
        ("game/snakes_and_ladders/debug/cell_debug", "CellDebugController"),
        ("game/snakes_and_ladders/debug/ladder_debug", "LadderDebugController"),
        ("game/snakes_and_ladders/debug/snake_debug", "SnakeDebugController"),
        ("match/overlays/chat_bubble_me", "Godot.HBoxContainer"),
        ("match/overlays/chat_bubble_opp", "Godot.HBoxContainer"),
        ("shared/dialog", "DialogController"),
        ("shared/input_dialog", "InputDialogController"),
        ("shared/restore_game_dialog", "RestoreGameDialogController"),
        ("shared/invite_dialog", "InviteDialogController"),
        ("shared/toast", "ToastController"),
        ("shared/achievement_toast", "AchievementToastController"),
        ("shared/connection_status", "ConnectionStatusController"),
        ("shared/achievement_item", "AchievementItem"),
        ("shared/achievement_roadmap_panel", "AchievementRoadmapPanel"),
        ("shared/achievement_stage_row", "AchievementStageRow"),
        ("shared/league_roadmap_panel", "LeagueRoadmapPanel"),
        ("shared/league_step_row", "LeagueStepRow"),
        ("shared/leaderboard_item", "LeaderboardItem"),
        ("shared/friend_item", "FriendItem"),
        ("shared/profile_stat_item", "ProfileStatItem"),
        ("shared/tab_item", "TabItem"),
        ("shared/avatar_display", "AvatarDisplay"),
        ("shared/aura_fx", "AuraFx"),
        ("shared/board_event_fx", "BoardEventFx"),
        ("shared/dice_roll_fx", "DiceRollFx"),
        ("shared/glow_fx", "GlowFx"),
        ("shared/hit_fx", "HitFx"),
        ("shared/power_fx", "PowerFx"),
        ("shared/shiny_fx", "ShinyFx"),
        ("shared/trail_fx", "TrailFx"),
        ("shared/winner_fx", "WinnerFx"),
    };

    /// <summary>
    /// Each scene path yields only a new instance of its root class, with no child nodes and no
    /// saved property values, whereas Godot instantiating a .tscn builds the whole saved node tree.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Classes =
        Entries.ToDictionary(e => $"res://scenes/{e.Scene}.tscn", e => e.Class);

    /// <summary>A node class by name: "Godot.X" in the engine, else any Node class of the Calbemex assembly.</summary>
    public static Type? FindClass(string name)
    {
        if (name.StartsWith("Godot.")) return typeof(Node).Assembly.GetType(name);
        return NodeClasses.Value.TryGetValue(name, out var type) ? type : null;
    }

    static readonly Lazy<Dictionary<string, Type>> NodeClasses = new(() => Assembly.Load("Calbemex").GetTypes()
        .Where(t => !t.IsAbstract && typeof(Node).IsAssignableFrom(t))
        .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First()));

    /// <summary>PackedScene.SceneFactory: a new root for the path, or null (the caller's requested type) when unknown.</summary>
    public static Node? Create(string path) =>
        Classes.TryGetValue(path, out var name) && FindClass(name) is { } type ? (Node)Activator.CreateInstance(type)! : null;
}
