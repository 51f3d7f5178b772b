/*
 * Payloads of the reward and achievement message types, 0x80 through 0x95. A reward is claimed by
 * key with ClaimRewardMessage and answered by ClaimRewardResponseMessage. Achievement rewards are
 * announced by AchievementEarnedMessage, listed through the pending-claims request and response,
 * and claimed by AchievementId and Level.
 */
namespace SilverArc.Messages;

/// <summary>Claims one collectable reward (level-up, daily, achievement...) by its key.</summary>
public class ClaimRewardMessage
{
    public string RewardKey { get; set; } = "";
    public string Source { get; set; } = "";

    public ClaimRewardMessage() { }

    public ClaimRewardMessage(string rewardKey, string source)
    {
        RewardKey = rewardKey;
        Source = source;
    }
}

public class CollectableRewardData
{
    /// <summary>Echoes the claimed reward key.</summary>
    public string Key { get; set; } = "";
    public string Source { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public int CoinAmount { get; set; }
    public int GemAmount { get; set; }
    public int XpAmount { get; set; }
    public int Level { get; set; }
}

public class ClaimRewardResponseMessage
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// May be null; check it before reading any reward amount.
    /// </summary>
    public CollectableRewardData? ClaimedReward { get; set; }
}

/// <summary>Older notice of an achievement level; the client only logs and toasts it.</summary>
public class AchievementUnlockedMessage
{
    public string AchievementId { get; set; } = "";
    public int NewLevel { get; set; }
    public bool LeveledUp { get; set; }
    public bool Completed { get; set; }
    public int CoinReward { get; set; }
    public int GemReward { get; set; }
    public int XpReward { get; set; }
}

/// <summary>An achievement level was reached; its reward waits for a claim.</summary>
public class AchievementEarnedMessage
{
    public string AchievementId { get; set; } = "";
    public int Level { get; set; }
    public string FarsiTitle { get; set; } = "";
    public string FarsiDescription { get; set; } = "";
    /// <summary>Unix milliseconds.</summary>
    public long EarnedAt { get; set; }
}

/// <summary>
/// Holds the same five fields as AchievementEarnedMessage, so a listed claim and a fresh notice can
/// be handled alike.
/// </summary>
public class PendingClaimInfo
{
    public string AchievementId { get; set; } = "";
    public int Level { get; set; }
    public string FarsiTitle { get; set; } = "";
    public string FarsiDescription { get; set; } = "";
    public long EarnedAt { get; set; }
}

/// <summary>
/// AchievementId and Level together select the claim, as a PendingClaimInfo entry names it.
/// </summary>
public class ClaimAchievementRewardRequest
{
    public string AchievementId { get; set; } = "";
    public int Level { get; set; }
}

/// <summary>
/// Names the achievement level it answers and the coins, gems and XP it paid.
/// </summary>
public class ClaimAchievementRewardResponse
{
    public bool Success { get; set; }
    public string AchievementId { get; set; } = "";
    public int Level { get; set; }
    public int CoinsAwarded { get; set; }
    public int GemsAwarded { get; set; }
    public int XpAwarded { get; set; }
}

/// <summary>Carries no data; Reserved only keeps the payload non-empty.</summary>
public class ListPendingClaimsRequest
{
    /// <summary>
    /// Contractless MessagePack writes this type as a one-entry map keyed "Reserved"; removing the
    /// property leaves an empty map.
    /// </summary>
    public int Reserved { get; set; }
}

public class ListPendingClaimsResponse
{
    public PendingClaimInfo[] PendingClaims { get; set; } = [];
}
