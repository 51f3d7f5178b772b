using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using PlayFab.EconomyModels;
using PlayFab.Json;
using SilverArc.Unity.Shared.User;

namespace Calbemex;

/// <summary>
/// Claimable rewards: the daily-reward title data and the reward items in the player's inventory.
/// </summary>
public static class RewardsModels
{
    /// <summary>
    /// Case-insensitive matching lets camelCase keys bind to the properties below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Empty or malformed JSON gives null, so callers treat it as "no daily config".</summary>
    public static RewardData ParseRewardDataJson(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        try { return JsonSerializer.Deserialize<RewardData>(raw, JsonOptions); }
        catch (JsonException e) { GD.PushWarning($"RewardsModels.ParseRewardDataJson: {e.Message}"); return null; }
    }

    public class RewardDefinition
    {
        /// <summary>The inventory item id; sent as the claim key.</summary>
        public string Id { get; set; } = "";
        /// <summary>LevelUp, DailyReward, Achievement, Default ...</summary>
        public string Source { get; set; } = "";
        public string FarsiTitle { get; set; } = "";
        public string FarsiDescription { get; set; } = "";
        public string IconKey { get; set; } = "";
        public int Level { get; set; }
        public List<RewardPackEntry> Pack { get; set; } = new();
        public bool IsClaimed { get; set; }

        /// <summary>
        /// Text, level and pack come from the item's display properties; the daily reward item
        /// takes its text and pack from the DailyReward title data when that is loaded. An empty
        /// stack counts as claimed. Null only for an item without an id.
        /// </summary>
        public static RewardDefinition? FromInventoryItem(InventoryItem item, RewardData? daily)
        {
            if (string.IsNullOrEmpty(item?.Id)) return null;
            RewardDefinition def;
            try
            {
                var json = PropertiesJson(item.DisplayProperties);
                def = string.IsNullOrEmpty(json) ? new() : JsonSerializer.Deserialize<RewardDefinition>(json, JsonOptions) ?? new();
            }
            catch (JsonException e) { GD.PushWarning($"RewardsModels: reward {item.Id}: {e.Message}"); def = new(); }

            def.Id = item.Id;
            bool isDaily = item.Id == UserService.DailyRewardId;
            if (string.IsNullOrEmpty(def.Source)) def.Source = isDaily ? "DailyReward" : "Default";
            if (isDaily && daily != null)
            {
                def.FarsiTitle = daily.FarsiTitle;
                def.FarsiDescription = daily.FarsiDescription;
                def.Pack = daily.Rewards?.Select(r => new RewardPackEntry { IconKey = PackIconKey(r.Type), Amount = r.Amount }).ToList();
            }
            def.IconKey ??= "";
            def.Pack ??= new();
            def.IsClaimed = (item.Amount ?? 0) <= 0;
            return def;
        }

        /// <summary>Reward types ("Coins", "Gems", "XP") to the pack icon keys the reward rows know.</summary>
        private static string PackIconKey(string type) => type?.ToLowerInvariant() switch
        {
            "gems" => "Gems",
            "xp" => "Energy",
            _ => "Golds",
        };

        private static string PropertiesJson(object? raw) => raw switch
        {
            null => "",
            string s => s,
            _ => PlayFabSimpleJson.SerializeObject(raw),
        };
    }

    public class RewardPackEntry
    {
        /// <summary>Golds, Gems, Energy ...</summary>
        public string IconKey { get; set; } = "";
        public int Amount { get; set; }
    }
}
