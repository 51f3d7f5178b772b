using System.Collections.Generic;

namespace SilverArc.Unity.Shared.User;

/// <summary>Read-only user data "UserExperience", JSON {"Level":n,"CurrentXP":n,"RequiredXP":n}.</summary>
public class UserExperience
{
    public int Level { get; set; }
    public int CurrentXP { get; set; }
    public int RequiredXP { get; set; }
}

/// <summary>One entry of title data "AchievementDefinitions" (a JSON array).</summary>
public class AchievementDefinition
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string FarsiTitle { get; set; } = "";
    public string FarsiDescription { get; set; } = "";
    /// <summary>"general" or a game id.</summary>
    public string Category { get; set; } = "";
    public int MaxLevel { get; set; }
    public List<AchievementLevel> Levels { get; set; } = new();
}

public class AchievementLevel
{
    public int Level { get; set; }
    /// <summary>Statistic value that reaches this level.</summary>
    public int RequiredValue { get; set; }
    public List<AchievementReward> Rewards { get; set; } = new();
}

public class AchievementReward
{
    /// <summary>"Coins", "Gems" or "XP".</summary>
    public string Type { get; set; } = "";
    public int Amount { get; set; }
}

/// <summary>One entry of read-only user data "UserAchievements" (a JSON array).</summary>
public class UserAchievementProgress
{
    public string AchievementId { get; set; } = "";
    public int Level { get; set; }
    public int Value { get; set; }
}

/// <summary>Title data "DailyReward": what the daily reward shows and grants.</summary>
public class RewardData
{
    public string FarsiTitle { get; set; } = "";
    public string FarsiDescription { get; set; } = "";
    public List<AchievementReward> Rewards { get; set; } = new();
}
