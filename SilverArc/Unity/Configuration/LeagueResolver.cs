namespace SilverArc.Unity.Shared.Configuration;

/// <summary>Finds the tier and sub-level a cup count falls in.</summary>
public static class LeagueResolver
{
    public enum LeagueTier
    {
        None = 0,
        Unranked = None,
        Bronze = 1,
        Silver = 2,
        Gold = 3,
    }

    public enum SubLevel
    {
        None = 0,
        Low = 1,
        Beginner = Low,
        Medium = 2,
        Mid = Medium,
        Intermediate = Medium,
        High = 3,
        Advanced = High,
    }

    /// <summary>TierName is the configured display name of the tier (the enum name when none).</summary>
    public readonly record struct Resolved(LeagueTier Tier, SubLevel SubLevel, string TierName)
    {
        public static Resolved Unranked => new(LeagueTier.Unranked, SubLevel.None, "Unranked");
    }

    /// <summary>
    /// Tiers are tried Bronze, Silver, Gold and steps Low, Medium, High; the first cup range holding
    /// the cups wins. Cups below or between every range, or no config, give Unranked.
    /// </summary>
    public static Resolved Resolve(LeagueConfig? config, int cups)
    {
        var league = config?.GetLeagueFromCups(cups);
        var sub = league?.GetSubLevelFromCups(cups);
        if (league == null || sub == null) return Resolved.Unranked;
        var tier = league == config!.Bronze ? LeagueTier.Bronze : league == config.Silver ? LeagueTier.Silver : LeagueTier.Gold;
        var level = sub == league.SubLevels.Low ? SubLevel.Low : sub == league.SubLevels.Medium ? SubLevel.Medium : SubLevel.High;
        return new Resolved(tier, level, string.IsNullOrEmpty(league.Name) ? tier.ToString() : league.Name);
    }
}
