/*
 * Checks LeagueResolver.Resolve and LeagueConfig's own lookups against one fixed config parsed
 * from JSON. Cup counts map to a tier and step, a count outside every range or a missing config
 * gives Unranked, and names and rewards are read from the config.
 */
using System.Text.Json;
using SilverArc.Unity.Shared.Configuration;
using Xunit;
using Tier = SilverArc.Unity.Shared.Configuration.LeagueResolver.LeagueTier;
using Sub = SilverArc.Unity.Shared.Configuration.LeagueResolver.SubLevel;

namespace Calbemex.Tests;

public class LeagueResolverTests
{
    // Bronze 0-299, Silver 300-599, Gold from 600 (open-ended), each split into three steps of the
    // shape title data carries; Gold carries its own display name.
    private const string ConfigJson = """
        {"Bronze":{"SubLevels":{"Low":{"CupRange":{"Min":0,"Max":99}},"Medium":{"CupRange":{"Min":100,"Max":199}},"High":{"CupRange":{"Min":200,"Max":299}}}},
         "Silver":{"SubLevels":{"Low":{"CupRange":{"Min":300,"Max":399}},"Medium":{"CupRange":{"Min":400,"Max":499}},"High":{"CupRange":{"Min":500,"Max":599}}}},
         "Gold":{"Name":"Champions","SubLevels":{"Low":{"CupRange":{"Min":600,"Max":799},"EntryFee":500,
                  "Rewards":{"Win":{"XP":40,"Cups":30,"Coins":1000},"Loss":{"XP":10,"Cups":-20,"Coins":0}}},
                "Medium":{"CupRange":{"Min":800,"Max":999}},"High":{"CupRange":{"Min":1000}}}}}
        """;

    /// <summary>
    /// Parsed once and shared by every case; the null-forgiving operator assumes the JSON always
    /// yields a config.
    /// </summary>
    private static readonly LeagueConfig Config = JsonSerializer.Deserialize<LeagueConfig>(ConfigJson)!;

    /// <summary>
    /// The cases sit on the step edges 99/100, 299/300 and 599/600. 250000 still lands in Gold High
    /// because that range has no Max.
    /// </summary>
    [Theory]
    [InlineData(0, Tier.Bronze, Sub.Low)]
    [InlineData(99, Tier.Bronze, Sub.Low)]
    [InlineData(100, Tier.Bronze, Sub.Medium)]
    [InlineData(200, Tier.Bronze, Sub.High)]
    [InlineData(299, Tier.Bronze, Sub.High)]
    [InlineData(300, Tier.Silver, Sub.Low)]
    [InlineData(599, Tier.Silver, Sub.High)]
    [InlineData(600, Tier.Gold, Sub.Low)]
    [InlineData(1000, Tier.Gold, Sub.High)]
    [InlineData(250000, Tier.Gold, Sub.High)]
    public void CupsResolveToTierAndStep(int cups, Tier tier, Sub sub)
    {
        var resolved = LeagueResolver.Resolve(Config, cups);
        Assert.Equal(tier, resolved.Tier);
        Assert.Equal(sub, resolved.SubLevel);
        // Beyond Resolve, the config's own league-then-step lookup must also find a step for every
        // ranked count.
        Assert.NotNull(Config.GetLeagueFromCups(cups)?.GetSubLevelFromCups(cups));
    }

    /// <summary>
    /// -1 sits just below Bronze Low's Min of 0, and int.MinValue is the extreme case.
    /// </summary>
    [Theory]
    [InlineData(-1)]
    [InlineData(int.MinValue)]
    public void CupsOutsideEveryRangeAreUnranked(int cups)
    {
        Assert.Equal(LeagueResolver.Resolved.Unranked, LeagueResolver.Resolve(Config, cups));
        Assert.Null(Config.GetLeagueFromCups(cups));
    }

    [Fact]
    public void NoConfigIsUnranked_AndNamesAndRewardsComeFromTheConfig()
    {
        // With a null config, every cup count resolves to Unranked.
        Assert.Equal(Tier.Unranked, LeagueResolver.Resolve(null, 500).Tier);
        // Unranked and None are the same enum value.
        Assert.Equal(Tier.None, Tier.Unranked);
        Assert.Equal("Silver", LeagueResolver.Resolve(Config, 450).TierName);
        // Gold's Name field replaces the tier name. Silver has no Name and shows as "Silver".
        Assert.Equal("Champions", LeagueResolver.Resolve(Config, 700).TierName);
        Assert.Equal(-20, Config.Gold!.SubLevels.Low!.Rewards.Loss.Cups);
        // Gold High's range omits Max, which reads back as null and makes it open-ended.
        Assert.Null(Config.Gold.SubLevels.High!.CupRange.Max);
    }
}
