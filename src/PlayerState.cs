using PlayFab.ClientModels;
using SilverArc.Unity.Shared;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using SilverArc.Unity.Shared.User;

namespace Calbemex;

/// <summary>
/// Central mutable profile state. Owns the shared-model instances and exposes a
/// single Changed event so UI / tables can react uniformly.
/// </summary>
public class PlayerState
{
    private readonly UserService _user;
    private readonly ProfileService _profile;
    private readonly GameManager _game;

    /// <summary>
    /// How old (in seconds) a cached GetPlayerCombinedInfo payload may be before
    /// EnsureLoadedAsync stops trusting it and fetches everything fresh.
    /// </summary>
    private const double CombinedInfoMaxAgeSec = 300.0; // 5 minutes

    /// <summary>
    /// Zero when there is no backgammon statistics entry.
    /// </summary>
    public int Cups => Stats.Get("backgammon")?.Cups.CurrentCups ?? 0;

    /// <summary>
    /// App-friendly display name, as resolved by GameManager.
    /// </summary>
    public string DisplayName => _game.MyDisplayName;

    public string Username => _game.MyUsername;

    public bool HasLoaded { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Stores the new avatar URL, mirrors it into the session store and
    /// fires Changed.
    /// </summary>
    public void SetAvatarUrl(string url)
    {
        // A null URL is stored as an empty string.
        AvatarUrl = url ?? "";
        _game.Session?.UpdateAvatarUrl(AvatarUrl);
        Changed?.Invoke();
    }

    public PlayerBalances Balance { get; private set; } = new();
    public UserExperience Experience { get; private set; } = new() { Level = 0, CurrentXP = 0, RequiredXP = 0 };
    public PlayerStatistics Stats { get; private set; } = new();
    public string AvatarUrl { get; private set; } = "";

    public PlayerState(UserService user, ProfileService profile, GameManager game)
    {
        _user = user;
        _profile = profile;
        _game = game;
    }

    /// <summary>
    /// Lazy loader. Currency / XP / Statistics / PlayerProfile are fetched in a
    /// single fan-out. Cheap to call repeatedly — short-circuits once HasLoaded.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        // Only Clear resets HasLoaded, so after a logout the next call loads again.
        if (HasLoaded) return;

        // If we still have a fresh combined_info payload from login / session
        // restore, seed from it and skip the XP, statistics and profile round-trips.
        PlayFabSessionStore? session = _game.Session;
        // Requires _game.Session to be set by the time this runs; the null-forgiving operator does
        // not guard it.
        GetPlayerCombinedInfoResultPayload? cached = session!.LastCombinedInfo;
        // Age in seconds. With no payload the age is Double.MaxValue, so the freshness check
        // fails. Stored at 1000 and read at 1250 gives 250, which is reused; read at 1301 it is
        // fetched again.
        double cachedAge = cached != null
            ? Godot.Time.GetUnixTimeFromSystem() - session!.LastCombinedInfoAt
            : Double.MaxValue;
        if (cached != null && cachedAge < CombinedInfoMaxAgeSec)
        {
            // The payload supplies only experience, statistics and avatar; balances still come
            // from the server.
            HydrateFromCombinedInfo(cached);
            // Balances are still fetched from the server while XP and stats
            // come from the cached payload.
            Balance = await _user.GetBalanceAsync();
            HasLoaded = true;
            Changed?.Invoke();
            return;
        }

        Task<PlayerBalances> balanceTask = _user.GetBalanceAsync();
        Task<UserExperience> experienceTask = _user.GetExperienceAsync();
        Task<List<PlayerModels.PlayerStatistic>> statsTask = _profile.GetStatisticsAsync();
        Task<PlayerModels.PlayerProfile> profileTask = _profile.GetPlayerProfileAsync();
        // If any request fails, WhenAll rethrows before any field is assigned. State stays as it
        // was and HasLoaded stays false.
        await Task.WhenAll(balanceTask, experienceTask, statsTask, profileTask);

        Balance = balanceTask.Result;
        Experience = experienceTask.Result;
        Stats = BuildStatsFromList(statsTask.Result);
        PlayerModels.PlayerProfile profile = profileTask.Result;
        // An empty avatar from the server keeps the current URL instead of clearing it.
        if (profile != null && !string.IsNullOrEmpty(profile.AvatarUrl))
        {
            AvatarUrl = profile.AvatarUrl;
            _game.Session?.UpdateAvatarUrl(AvatarUrl);
        }
        HasLoaded = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Seeds experience, statistics and avatar URL from a
    /// GetPlayerCombinedInfo payload.
    /// </summary>
    private void HydrateFromCombinedInfo(GetPlayerCombinedInfoResultPayload payload)
    {
        // UserExperience lives in User Read-Only Data as a JSON record.
        if (payload.UserReadOnlyData != null
            && payload.UserReadOnlyData.TryGetValue(
                "UserExperience", out UserDataRecord? xpRecord)
            && !string.IsNullOrEmpty(xpRecord?.Value))
        {
            try
            {
                // No options are passed, so property names must match UserExperience exactly in
                // case.
                UserExperience? exp = JsonSerializer.Deserialize<UserExperience>(xpRecord!.Value);
                if (exp != null)
                {
                    Experience = exp;
                }
            }
            catch (Exception e)
            {
                // On a parse failure the previous Experience is kept.
                GD.PushWarning($"PlayerState: CombinedInfo UserExperience parse failed: {e.Message}");
            }
        }

        // A missing statistics list leaves Stats unchanged.
        if (payload.PlayerStatistics != null)
        {
            Dictionary<string, int> dict = new(payload.PlayerStatistics.Count);
            foreach (StatisticValue sv in payload.PlayerStatistics)
            {
                // If a statistic name appears twice, the later value wins.
                dict[sv.StatisticName] = sv.Value;
            }
            Stats = PlayerStatistics.FromDictionary(dict);
        }

        if (payload.PlayerProfile != null)
        {
            // Unlike the fetch paths, a null avatar clears the URL here, and the session store is
            // not updated.
            AvatarUrl = payload.PlayerProfile.AvatarUrl ?? "";
        }
    }

    /// <summary>Force-refresh the balance from the server and fire Changed.</summary>
    public async Task RefreshBalanceAsync()
    {
        Balance = await _user.GetBalanceAsync();
        Changed?.Invoke();
    }

    /// <summary>Force-refresh the XP state from the server and fire Changed.</summary>
    public async Task RefreshExperienceAsync()
    {
        Experience = await _user.GetExperienceAsync();
        Changed?.Invoke();
    }

    /// <summary>Force-refresh per-stat counters from the server and fire Changed.</summary>
    public async Task RefreshStatisticsAsync()
    {
        List<PlayerModels.PlayerStatistic> statsList = await _profile.GetStatisticsAsync();
        Stats = BuildStatsFromList(statsList);
        Changed?.Invoke();
    }

    /// <summary>Force-refresh balance, experience, stats and profile in one fan-out.</summary>
    public async Task RefreshAllAsync()
    {
        Task<PlayerBalances> balanceTask = _user.GetBalanceAsync();
        Task<UserExperience> experienceTask = _user.GetExperienceAsync();
        Task<List<PlayerModels.PlayerStatistic>> statsTask = _profile.GetStatisticsAsync();
        Task<PlayerModels.PlayerProfile> profileTask = _profile.GetPlayerProfileAsync();
        await Task.WhenAll(balanceTask, experienceTask, statsTask, profileTask);
        Balance = balanceTask.Result;
        Experience = experienceTask.Result;
        Stats = BuildStatsFromList(statsTask.Result);
        PlayerModels.PlayerProfile profile = profileTask.Result;
        if (profile != null && !string.IsNullOrEmpty(profile.AvatarUrl))
        {
            AvatarUrl = profile.AvatarUrl;
            _game.Session?.UpdateAvatarUrl(AvatarUrl);
        }
        // Also marks the state as loaded, so a later EnsureLoadedAsync returns at once.
        HasLoaded = true;
        Changed?.Invoke();
    }

    /// <summary>Drop all cached state — called after logout.</summary>
    public void Clear()
    {
        // The avatar held in the session store is not cleared here.
        Balance = new PlayerBalances();
        Experience = new UserExperience { Level = 0, CurrentXP = 0, RequiredXP = 0 };
        Stats = new PlayerStatistics();
        AvatarUrl = "";
        HasLoaded = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Apply claim deltas (positive or negative) locally without an extra
    /// round-trip and fire Changed. Experience only changes when xpDelta is
    /// non-zero; level and required XP are left as they are.
    /// </summary>
    public void ApplyClaimDelta(int coinDelta, int gemDelta, int xpDelta)
    {
        // Deltas are added without clamping: 100 coins with a delta of -30 gives 70, and a large
        // negative delta can go below zero.
        Balance = new PlayerBalances
        {
            Coins = Balance.Coins + coinDelta,
            Gems = Balance.Gems + gemDelta, Toman = Balance.Toman, Usd = Balance.Usd
        };
        if (xpDelta != 0)
        {
            // Level is not recalculated. At level 3 with 90 of 100 XP, a delta of 25 gives 115 of
            // 100, still at level 3.
            Experience = new UserExperience
            {
                Level = Experience.Level,
                CurrentXP = Experience.CurrentXP + xpDelta,
                RequiredXP = Experience.RequiredXP
            };
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// DEBUG ONLY — fills PlayerState with the given values so the UI can be
    /// exercised without a live login. Sets HasLoaded = true so the lazy
    /// fetch is short-circuited.
    /// </summary>
    public void SetDummyForDebug(int coins, int gems, int level, int currentXp, int requiredXp, int cups)
    {
        Balance = new PlayerBalances { Coins = coins, Gems = gems };
        Experience = new UserExperience { Level = level, CurrentXP = currentXp, RequiredXP = requiredXp };
        Stats = new PlayerStatistics();
        // GetOrCreate makes sure the backgammon entry exists, so Cups reads back the given value.
        Stats.GetOrCreate("backgammon").Cups.CurrentCups = cups;
        Stats.GetOrCreate("ludo");
        Stats.GetOrCreate("snakeLadder");
        HasLoaded = true;
        Changed?.Invoke();
    }

    private static PlayerStatistics BuildStatsFromList(List<PlayerModels.PlayerStatistic> stats)
    {
        // Duplicate stat names keep the later value.
        Dictionary<string, int> dict = new(stats.Count);
        foreach (PlayerModels.PlayerStatistic s in stats)
        {
            dict[s.StatName] = s.Value;
        }
        return PlayerStatistics.FromDictionary(dict);
    }
}
