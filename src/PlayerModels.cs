using System.Collections.Generic;
using System.Text.Json;
using PlayFab.ClientModels;

namespace Calbemex;

public static class PlayerModels
{
    public class PlayerProfile
    {
        /// <summary>
        /// PlayFab master player ID (internal account ID)
        /// </summary>
        public string PlayFabId { get; set; } = "";
        
        /// <summary>
        /// Display name
        /// </summary>
        public string DisplayName { get; set; } = "";
        
        /// <summary>
        /// Avatar image URL
        /// </summary>
        public string AvatarUrl { get; set; } = "";
        
        /// <summary>
        /// Create from PlayFab PlayerProfileModel
        /// </summary>
        public static PlayerProfile From(PlayerProfileModel? raw)
        {
            // A null profile yields a default instance with all fields empty instead of throwing.
            if (raw == null)
                return new PlayerProfile();

            return new PlayerProfile
            {
                PlayFabId = raw.PlayerId ?? "",
                DisplayName = raw.DisplayName ?? "",
                AvatarUrl = raw.AvatarUrl ?? ""
            };
        }
    }
    
    public class PlayerStatistic
    {
        /// <summary>
        /// Statistic name
        /// </summary>
        public string StatName { get; set; } = "";
        
        /// <summary>
        /// Integer value for this statistic
        /// </summary>
        public int Value { get; set; }
        
        /// <summary>
        /// Create from PlayFab StatisticValue
        /// </summary>
        public static PlayerStatistic From(StatisticValue raw)
        {
            return new PlayerStatistic
            {
                StatName = raw.StatisticName ?? "",
                Value = raw.Value
            };
        }
    }

    /// <summary>
    /// Values stay as JsonElement, so callers must check ValueKind before reading a typed value.
    /// </summary>
    public class UserSettings
    {
        /// <summary>
        /// User data dictionary
        /// Keys are setting names, values are parsed JsonElements
        /// </summary>
        public Dictionary<string, JsonElement> Data { get; set; } = new();
        
        /// <summary>
        /// Parse from a JSON object string
        /// </summary>
        public static UserSettings FromJson(string jsonString)
        {
            var result = new UserSettings();
            // Null or empty input returns empty Data without calling the deserializer.
            if (string.IsNullOrEmpty(jsonString))
                return result;
                
            try
            {
                // Deserializing the literal "null" returns null, which leaves Data as the empty
                // dictionary.
                var parsedData = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(jsonString);
                if (parsedData != null)
                    result.Data = parsedData;
            }
            catch (JsonException)
            {
                // Return empty result if parsing fails
            }
            
            return result;
        }
    }
}
