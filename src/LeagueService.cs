using System.Collections.Generic;
using System.Text.Json;
using Godot;
using SilverArc.Unity.Shared;
using SilverArc.Unity.Shared.Configuration;

namespace Calbemex;

/// <summary>
/// League ladders per game, read from title data "LeagueConfigs" (a JSON object of game id to
/// LeagueConfig). A game without a ladder resolves to Unranked.
/// </summary>
public class LeagueService
{
    private const string TitleDataKey = "LeagueConfigs";

    private readonly TitleDataService _titleData;
    private Dictionary<string, LeagueConfig> _configs = new();

    public LeagueService(TitleDataService titleData) => _titleData = titleData;

    /// <summary>
    /// Reads from the title data already loaded; a missing or malformed value leaves no ladders.
    /// </summary>
    public void LoadFromTitleDataCache()
    {
        var raw = _titleData.GetValue(TitleDataKey, "");
        _configs = new Dictionary<string, LeagueConfig>();
        if (string.IsNullOrEmpty(raw)) return;
        try
        {
            _configs = JsonSerializer.Deserialize<Dictionary<string, LeagueConfig>>(raw) ?? _configs;
        }
        catch (JsonException ex)
        {
            GD.PushWarning($"LeagueService: {TitleDataKey} parse failed: {ex.Message}");
        }
    }

    public LeagueConfig? GetConfig(string gameId)
        => _configs.GetValueOrDefault(GameIds.Normalize(gameId));

    public LeagueResolver.Resolved Resolve(string gameId, int cups)
        => LeagueResolver.Resolve(GetConfig(gameId), cups);

    /// <summary>
    /// DEBUG ONLY — the same plain ladder (100 cups a step, Gold High open-ended) for every game,
    /// so league strips have something to show without a login.
    /// </summary>
    public void SeedDummyForDebug()
    {
        var config = new LeagueConfig { Bronze = Tier("Bronze", 0), Silver = Tier("Silver", 300), Gold = Tier("Gold", 600) };
        foreach (var game in GameIds.All)
            _configs[game] = config;
    }

    private static LeagueDefinition Tier(string name, int min) => new()
    {
        Name = name,
        SubLevels = new SubLevelsDefinition
        {
            Low = Step(min, min + 99),
            Medium = Step(min + 100, min + 199),
            High = Step(min + 200, name == "Gold" ? null : min + 299)
        }
    };

    private static SubLevelDefinition Step(int min, int? max)
        => new() { CupRange = new CupRangeDefinition { Min = min, Max = max } };
}
