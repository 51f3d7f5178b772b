using SilverArc.Unity.Shared;
using SilverArc.Unity.Shared.User;

namespace Calbemex;

/// <summary>
/// Maps an achievement definition to the player statistic its progress is counted on.
/// Ids read "&lt;category&gt;_&lt;metric&gt;", e.g. "ludo_games_won" or "general_win_games"; a game
/// category counts that game's statistic, "general" the "total_" one summed over all games.
/// </summary>
public static class AchievementStatBindings
{
    /// <summary>Null when the id names no known metric.</summary>
    public static string? Resolve(AchievementDefinition def)
    {
        if (string.IsNullOrEmpty(def?.Id)) return null;
        var category = def.Category ?? "";
        // An id without its category prefix is read whole as the metric.
        var metric = def.Id.StartsWith(category + "_") ? def.Id.Substring(category.Length + 1) : def.Id;
        var game = category == "general" ? "total" : category;
        return metric switch
        {
            "games_won" or "win_games" => StatisticNames.GamesWon(game),
            "games_played" or "play_games" => StatisticNames.GamesPlayed(game),
            "best_streak" => StatisticNames.BestStreak(game),
            _ => null,
        };
    }
}
