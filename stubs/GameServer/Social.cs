// Stand-in for the game server's social and reward side: invites, match results, XP, achievements and claims in the PlayFab stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SilverArc.Messages;
using SilverArc.Unity.Shared;
using SilverArc.Unity.Shared.Configuration;
using SilverArc.Unity.Shared.User;

namespace Calbemex.GameServer;

public sealed partial class GameServerStandIn
{
    private const string CoinId = "a1d8185a-a129-4cb4-bdc8-e833c90d207f";
    private const string GemId = "e5dea54d-c9c3-45a2-b726-d4e6c188d31e";
    private const string DailyRewardId = "2938a0b5-4b47-4edd-b165-59e6c0acc5d9";
    /// <summary>Read-only user data the server keeps: achievement progress, unclaimed achievement levels, last daily grant.</summary>
    private const string ProgressKey = "UserAchievements", PendingKey = "PendingAchievementClaims", DailyKey = "LastDailyReward";

    /// <summary>Invite id to the sender's id, so the answer finds its way back.</summary>
    private readonly Dictionary<string, string> _invites = new();

    // ---------------- Friend invites ----------------

    private void Invite(Player p, FriendInviteMessage m)
    {
        m.SenderTitlePlayerId = p.Id;
        if (_players.TryGetValue(m.RecipientTitlePlayerId ?? "", out var to) && to.Peer != null)
        {
            _invites[m.InviteId ?? ""] = p.Id;
            Send(to, MessageType.FriendInvite, m);
            return;
        }
        Send(p, MessageType.FriendInviteResponse, new FriendInviteResponseMessage
        {
            InviteId = m.InviteId ?? "", Status = InviteResponseStatus.Rejected, ResponderTitlePlayerId = m.RecipientTitlePlayerId ?? "",
            ResponseTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Reason = "recipient_offline",
        });
    }

    private void InviteResponse(Player p, FriendInviteResponseMessage m)
    {
        if (!_invites.Remove(m.InviteId ?? "", out var senderId) || !_players.TryGetValue(senderId, out var sender)) return;
        m.ResponderTitlePlayerId = p.Id;
        Send(sender, MessageType.FriendInviteResponse, m);
    }

    // ---------------- Experience and match results ----------------

    internal UserExperience Experience(string playerId)
    {
        var json = _backend.GetReadOnlyData(playerId, "UserExperience");
        var xp = string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<UserExperience>(json);
        return xp is { Level: > 0 } ? xp : new UserExperience { Level = 1, CurrentXP = 0, RequiredXP = 100 };
    }

    /// <summary>Adds XP; each full bar is a level, and the next bar is 100 XP per level.</summary>
    private UserExperience AddXp(string playerId, int amount)
    {
        var xp = Experience(playerId);
        xp.CurrentXP += Math.Max(0, amount);
        while (xp.RequiredXP > 0 && xp.CurrentXP >= xp.RequiredXP)
        {
            xp.CurrentXP -= xp.RequiredXP;
            xp.Level++;
            xp.RequiredXP = 100 * xp.Level;
        }
        _backend.SetReadOnlyData(playerId, "UserExperience", JsonSerializer.Serialize(xp));
        return xp;
    }

    /// <summary>What a win or loss pays at the player's league step (title data LeagueConfigs), plus the wager.</summary>
    internal BaseRewardDetails PreviewReward(Player p, Game game, bool win)
    {
        if (p.IsBot) return new BaseRewardDetails();
        int cups = _backend.GetStatistics(p.Id).GetValueOrDefault(StatisticNames.Cups(game.GameKey));
        var step = League(game.GameKey)?.GetLeagueFromCups(cups)?.GetSubLevelFromCups(cups);
        var r = step == null ? (win ? new BaseRewardDetails { XP = 20, Cups = 25, Coins = 100 } : new BaseRewardDetails { XP = 5, Cups = -5 })
            : win ? step.Rewards.Win : step.Rewards.Loss;
        return new BaseRewardDetails { XP = r.XP, Cups = r.Cups, Coins = r.Coins + (win ? game.Wager : -game.Wager) };
    }

    private LeagueConfig? League(string gameKey)
    {
        var json = _backend.GetTitleData("LeagueConfigs");
        if (string.IsNullOrEmpty(json)) return null;
        return JsonSerializer.Deserialize<Dictionary<string, LeagueConfig>>(json)?.GetValueOrDefault(gameKey);
    }

    /// <summary>Writes one player's result: statistics, cups, XP and coins (a lost wager is paid as far as the balance goes).</summary>
    private PlayerRewardInfo ApplyResult(Player p, Game game, bool won)
    {
        var r = PreviewReward(p, game, won);
        var stats = _backend.GetStatistics(p.Id);
        int Stat(Func<string, string> name) => stats.GetValueOrDefault(name(game.GameKey));
        int cups = Stat(StatisticNames.Cups), newCups = Math.Max(0, cups + r.Cups);
        int streak = won ? Stat(StatisticNames.CurrentStreak) + 1 : 0;
        _backend.UpdateStatistics(p.Id, new Dictionary<string, int>
        {
            [StatisticNames.Cups(game.GameKey)] = newCups,
            [StatisticNames.HighestCups(game.GameKey)] = Math.Max(Stat(StatisticNames.HighestCups), newCups),
            [StatisticNames.GamesPlayed(game.GameKey)] = Stat(StatisticNames.GamesPlayed) + 1,
            [StatisticNames.GamesWon(game.GameKey)] = Stat(StatisticNames.GamesWon) + (won ? 1 : 0),
            [StatisticNames.GamesLost(game.GameKey)] = Stat(StatisticNames.GamesLost) + (won ? 0 : 1),
            [StatisticNames.CurrentStreak(game.GameKey)] = streak,
            [StatisticNames.BestStreak(game.GameKey)] = Math.Max(Stat(StatisticNames.BestStreak), streak),
        });
        int coins = r.Coins;
        if (coins < 0) coins = -Math.Min(-coins, _backend.GetInventory(p.Id).GetValueOrDefault(CoinId));
        if (coins != 0) _backend.AddItem(p.Id, CoinId, coins);
        int level = Experience(p.Id).Level;
        var xp = AddXp(p.Id, r.XP);
        return new PlayerRewardInfo
        {
            XPEarned = r.XP, CoinsEarned = coins, CupsChange = newCups - cups, NewCups = newCups, LeveledUp = xp.Level > level, NewLevel = xp.Level,
        };
    }

    // ---------------- Achievements ----------------

    private static readonly JsonSerializerOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };

    private List<T> ReadList<T>(string playerId, string key)
    {
        var json = _backend.GetReadOnlyData(playerId, key);
        return string.IsNullOrEmpty(json) ? new() : JsonSerializer.Deserialize<List<T>>(json, CaseInsensitive) ?? new();
    }

    private void WriteList<T>(string playerId, string key, List<T> list) =>
        _backend.SetReadOnlyData(playerId, key, JsonSerializer.Serialize(list));

    private List<PendingClaimInfo> PendingClaims(string playerId) => ReadList<PendingClaimInfo>(playerId, PendingKey);

    private static List<AchievementDefinition> Definitions(string? json) =>
        string.IsNullOrEmpty(json) ? new() : JsonSerializer.Deserialize<List<AchievementDefinition>>(json, CaseInsensitive) ?? new();

    /// <summary>
    /// An achievement's id names the statistic it counts. Each level newly reached becomes a pending claim and
    /// is announced with AchievementEarnedMessage.
    /// </summary>
    private void CheckAchievements(Player p)
    {
        var stats = _backend.GetStatistics(p.Id);
        var progress = ReadList<UserAchievementProgress>(p.Id, ProgressKey);
        var pending = PendingClaims(p.Id);
        foreach (var def in Definitions(_backend.GetTitleData("AchievementDefinitions")))
        {
            int value = stats.GetValueOrDefault(def.Id);
            var entry = progress.FirstOrDefault(x => x.AchievementId == def.Id);
            if (entry == null) progress.Add(entry = new UserAchievementProgress { AchievementId = def.Id });
            entry.Value = value;
            foreach (var level in def.Levels.Where(l => l.Level > entry.Level && value >= l.RequiredValue).OrderBy(l => l.Level))
            {
                entry.Level = level.Level;
                var claim = new PendingClaimInfo
                {
                    AchievementId = def.Id, Level = level.Level, FarsiTitle = def.FarsiTitle, FarsiDescription = def.FarsiDescription, EarnedAt = Now,
                };
                pending.Add(claim);
                Send(p, MessageType.AchievementEarnedMessage, new AchievementEarnedMessage
                {
                    AchievementId = claim.AchievementId, Level = claim.Level, FarsiTitle = claim.FarsiTitle, FarsiDescription = claim.FarsiDescription, EarnedAt = claim.EarnedAt,
                });
            }
        }
        WriteList(p.Id, ProgressKey, progress);
        WriteList(p.Id, PendingKey, pending);
    }

    private void ClaimAchievement(Player p, ClaimAchievementRewardRequest m)
    {
        var reply = new ClaimAchievementRewardResponse { AchievementId = m.AchievementId ?? "", Level = m.Level };
        var pending = PendingClaims(p.Id);
        var claim = pending.FirstOrDefault(c => c.AchievementId == m.AchievementId && c.Level == m.Level);
        var level = Definitions(_backend.GetTitleData("AchievementDefinitions"))
            .FirstOrDefault(d => d.Id == m.AchievementId)?.Levels.FirstOrDefault(l => l.Level == m.Level);
        if (claim != null && level != null)
        {
            pending.Remove(claim);
            WriteList(p.Id, PendingKey, pending);
            (reply.CoinsAwarded, reply.GemsAwarded, reply.XpAwarded) = Grant(p.Id, level.Rewards);
            reply.Success = true;
        }
        Send(p, MessageType.ClaimAchievementRewardResponse, reply);
    }

    /// <summary>Pays Coins, Gems and XP rewards into the player's PlayFab account.</summary>
    private (int Coins, int Gems, int Xp) Grant(string playerId, IEnumerable<AchievementReward>? rewards)
    {
        int Sum(string type) => rewards?.Where(r => string.Equals(r.Type, type, StringComparison.OrdinalIgnoreCase)).Sum(r => r.Amount) ?? 0;
        var (coins, gems, xp) = (Sum("Coins"), Sum("Gems"), Sum("XP"));
        if (coins > 0) _backend.AddItem(playerId, CoinId, coins);
        if (gems > 0) _backend.AddItem(playerId, GemId, gems);
        if (xp > 0) AddXp(playerId, xp);
        return (coins, gems, xp);
    }

    // ---------------- Collectable rewards ----------------

    /// <summary>One daily-reward item a day, put in the inventory when the player signs in.</summary>
    private void GrantDailyReward(string playerId)
    {
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        if (_backend.GetReadOnlyData(playerId, DailyKey) == today) return;
        if (_backend.GetInventory(playerId).GetValueOrDefault(DailyRewardId) == 0) _backend.AddItem(playerId, DailyRewardId, 1);
        _backend.SetReadOnlyData(playerId, DailyKey, today);
    }

    private sealed record RewardPack(List<PackEntry>? Pack);
    private sealed record PackEntry(string IconKey, int Amount);

    /// <summary>
    /// The key is a reward item in the player's inventory: claiming uses it up and pays its contents (the daily
    /// reward pays what title data DailyReward lists, any other its pack). The answer always echoes the key.
    /// </summary>
    private void ClaimReward(Player p, ClaimRewardMessage m)
    {
        var key = m.RewardKey ?? "";
        var reward = new CollectableRewardData { Key = key, Source = m.Source ?? "" };
        if (_backend.GetInventory(p.Id).GetValueOrDefault(key) <= 0 || !_backend.AddItem(p.Id, key, -1))
        {
            Send(p, MessageType.ClaimRewardResponse, new ClaimRewardResponseMessage { Success = false, Message = "این جایزه قابل دریافت نیست", ClaimedReward = reward });
            return;
        }
        if (key == DailyRewardId && _backend.GetTitleData("DailyReward") is { Length: > 0 } json
            && JsonSerializer.Deserialize<RewardData>(json, CaseInsensitive) is { } daily)
        {
            (reward.CoinAmount, reward.GemAmount, reward.XpAmount) = Grant(p.Id, daily.Rewards);
            (reward.Title, reward.Description) = (daily.FarsiTitle, daily.FarsiDescription);
        }
        else if (_backend.GetItemProperties(key) is { } props && JsonSerializer.Deserialize<RewardPack>(props, CaseInsensitive)?.Pack is { } pack)
        {
            // Any other reward item pays the pack its display properties show (Golds, Gems, Energy = XP).
            (reward.CoinAmount, reward.GemAmount, reward.XpAmount) = Grant(p.Id, pack.Select(e => new AchievementReward
            {
                Type = e.IconKey switch { "Golds" => "Coins", "Energy" => "XP", _ => e.IconKey }, Amount = e.Amount,
            }));
        }
        reward.Level = Experience(p.Id).Level;
        Send(p, MessageType.ClaimRewardResponse, new ClaimRewardResponseMessage { Success = true, ClaimedReward = reward });
    }
}
