using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using PlayFab;
using PlayFab.ClientModels;

namespace Calbemex;

/// <summary>
/// Reads PlayFab leaderboards (one per statistic) for the signed-in player. Answers are cached per
/// statistic for a minute; ClearCache drops one statistic's answers, or all of them with "".
/// </summary>
public class LeaderboardService
{
    private const double CacheTtlSec = 60.0;

    private readonly PlayFabSessionStore _session;
    /// <summary>Keyed "statistic|kind|max", so ClearCache can find a statistic by its prefix.</summary>
    private readonly Dictionary<string, (double At, List<LeaderboardModels.LeaderboardEntry> Entries)> _cache = new();

    public LeaderboardService(PlayFabSessionStore session) => _session = session;

    /// <summary>
    /// The top entries, best first. A failed call gives an empty list, which is not cached.
    /// </summary>
    public async Task<List<LeaderboardModels.LeaderboardEntry>> GetLeaderboardAsync(string statName, int max)
    {
        var key = $"{statName}|top|{max}";
        if (TryGetCached(key, out var cached)) return cached;
        var res = await PlayFabCallPolicy.ExecuteAsync(
            () => PlayFabClientAPI.GetLeaderboardAsync(new GetLeaderboardRequest
            {
                StatisticName = statName,
                StartPosition = 0,
                MaxResultsCount = max,
                AuthenticationContext = _session.AuthContext
            }),
            $"GetLeaderboard:{statName}");
        return Store(key, res.Error, res.Result?.Leaderboard);
    }

    /// <summary>
    /// Up to max entries centred on the signed-in player; with max 1 only the player's own entry.
    /// </summary>
    public async Task<List<LeaderboardModels.LeaderboardEntry>> GetAroundPlayerAsync(string statName, int max)
    {
        var key = $"{statName}|around|{max}";
        if (TryGetCached(key, out var cached)) return cached;
        var res = await PlayFabCallPolicy.ExecuteAsync(
            () => PlayFabClientAPI.GetLeaderboardAroundPlayerAsync(new GetLeaderboardAroundPlayerRequest
            {
                StatisticName = statName,
                MaxResultsCount = max,
                AuthenticationContext = _session.AuthContext
            }),
            $"GetLeaderboardAroundPlayer:{statName}");
        return Store(key, res.Error, res.Result?.Leaderboard);
    }

    public void ClearCache(string statName)
    {
        foreach (var key in _cache.Keys.Where(k => statName == "" || k.StartsWith(statName + "|")).ToList())
            _cache.Remove(key);
    }

    private bool TryGetCached(string key, out List<LeaderboardModels.LeaderboardEntry> entries)
    {
        entries = null;
        if (!_cache.TryGetValue(key, out var hit) || Time.GetUnixTimeFromSystem() - hit.At >= CacheTtlSec)
            return false;
        entries = hit.Entries;
        return true;
    }

    private List<LeaderboardModels.LeaderboardEntry> Store(string key, PlayFabError error, List<PlayerLeaderboardEntry> raw)
    {
        if (error != null)
        {
            GD.PushWarning($"Leaderboard {key} failed: {error.ErrorMessage}");
            return new List<LeaderboardModels.LeaderboardEntry>();
        }
        var entries = (raw ?? new List<PlayerLeaderboardEntry>()).Select(LeaderboardModels.LeaderboardEntry.From).ToList();
        _cache[key] = (Time.GetUnixTimeFromSystem(), entries);
        return entries;
    }
}
