using SilverArc.Messages;

namespace SilverArc.Unity.Shared.Configuration;

/// <summary>
/// One game's league ladder, as title data carries it (JSON, property names as here):
/// {"Bronze":{"Name":"Bronze","SubLevels":{"Low":{"CupRange":{"Min":0,"Max":99},"EntryFee":100,
///   "Rewards":{"Win":{"XP":20,"Cups":25,"Coins":200},"Loss":{"XP":5,"Cups":-10,"Coins":0}}},"Medium":...,"High":...}},
///  "Silver":{...},"Gold":{...}}
/// </summary>
public class LeagueConfig
{
    public LeagueDefinition? Bronze { get; set; }
    public LeagueDefinition? Silver { get; set; }
    public LeagueDefinition? Gold { get; set; }

    /// <summary>The lowest tier whose sub-levels contain the cups; null when none does.</summary>
    public LeagueDefinition? GetLeagueFromCups(int cups)
    {
        foreach (var league in new[] { Bronze, Silver, Gold })
        {
            if (league?.GetSubLevelFromCups(cups) != null) return league;
        }
        return null;
    }
}

public class LeagueDefinition
{
    /// <summary>Display name of the tier; empty means the tier's own name.</summary>
    public string Name { get; set; } = "";
    public SubLevelsDefinition SubLevels { get; set; } = new();

    public SubLevelDefinition? GetSubLevelFromCups(int cups)
    {
        foreach (var sub in new[] { SubLevels?.Low, SubLevels?.Medium, SubLevels?.High })
        {
            if (sub?.CupRange != null && sub.CupRange.Contains(cups)) return sub;
        }
        return null;
    }
}

/// <summary>A tier's three steps; an absent one is null.</summary>
public class SubLevelsDefinition
{
    public SubLevelDefinition? Low { get; set; }
    public SubLevelDefinition? Medium { get; set; }
    public SubLevelDefinition? High { get; set; }
}

public class SubLevelDefinition
{
    public CupRangeDefinition CupRange { get; set; } = new();
    /// <summary>Coins a match at this step costs.</summary>
    public int EntryFee { get; set; }
    public SubLevelRewards Rewards { get; set; } = new();
}

public class SubLevelRewards
{
    public BaseRewardDetails Win { get; set; } = new();
    /// <summary>Loss values may be negative.</summary>
    public BaseRewardDetails Loss { get; set; } = new();
}

/// <summary>Cups from Min to Max, both included; no Max means open-ended.</summary>
public class CupRangeDefinition
{
    public int Min { get; set; }
    public int? Max { get; set; }

    public bool Contains(int cups) => cups >= Min && (Max == null || cups <= Max.Value);
}
