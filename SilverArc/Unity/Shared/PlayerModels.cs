using System.Collections.Generic;

namespace SilverArc.Unity.Shared;

/// <summary>Currency balances; Usd is in cents.</summary>
public class PlayerBalances
{
    public long Coins { get; set; }
    public long Gems { get; set; }
    public long Toman { get; set; }
    public long Usd { get; set; }
}

/// <summary>The client's game ids, used for statistics and league configuration.</summary>
public static class GameIds
{
    public const string Backgammon = "backgammon";
    public const string Ludo = "ludo";
    public const string SnakeLadder = "snakeLadder";

    public static readonly string[] All = [Backgammon, Ludo, SnakeLadder];

    /// <summary>Maps any spelling ("Backgammon", "SnakeLadder", "SnakesAndLadders"...) to the id; "" when unknown.</summary>
    public static string Normalize(string? key)
    {
        string k = (key ?? "").Replace("_", "").Replace(" ", "").ToLowerInvariant();
        return k switch
        {
            "backgammon" or "tavla" => Backgammon,
            "ludo" => Ludo,
            "snakeladder" or "snakesladders" or "snakesandladders" or "snl" => SnakeLadder,
            _ => "",
        };
    }
}

/// <summary>PlayFab statistic names per game id; they also name the leaderboards.</summary>
public static class StatisticNames
{
    public static string Cups(string game) => $"{game}_cups";
    public static string HighestCups(string game) => $"{game}_highest_cups";
    public static string GamesPlayed(string game) => $"{game}_games_played";
    public static string GamesWon(string game) => $"{game}_games_won";
    public static string GamesLost(string game) => $"{game}_games_lost";
    public static string BestStreak(string game) => $"{game}_best_streak";
    public static string CurrentStreak(string game) => $"{game}_current_streak";
}

public class CupStatistics
{
    public int CurrentCups { get; set; }
}

public class GameStatistics
{
    public CupStatistics Cups { get; set; } = new();
}

/// <summary>The player's statistics per game id.</summary>
public class PlayerStatistics
{
    private readonly Dictionary<string, GameStatistics> _games = new();

    public GameStatistics? Get(string gameId) => _games.GetValueOrDefault(gameId);

    public GameStatistics GetOrCreate(string gameId)
    {
        if (!_games.TryGetValue(gameId, out var stats))
            _games[gameId] = stats = new GameStatistics();
        return stats;
    }

    /// <summary>Builds from PlayFab statistics (name to value); a game without a cups statistic stays absent.</summary>
    public static PlayerStatistics FromDictionary(Dictionary<string, int> values)
    {
        var result = new PlayerStatistics();
        foreach (string game in GameIds.All)
        {
            if (values.TryGetValue(StatisticNames.Cups(game), out int cups))
                result.GetOrCreate(game).Cups.CurrentCups = cups;
        }
        return result;
    }
}
