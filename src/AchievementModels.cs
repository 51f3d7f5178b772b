/*
 * Turns raw achievement JSON text into lists of shared achievement definitions and per-user
 * progress records. Both parsers share one options instance and return an empty list on empty
 * input, JSON null or malformed JSON; only definition failures log a Godot warning.
 */
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using SilverArc.Unity.Shared.User;

namespace Calbemex;

/// <summary>
/// Parses achievement JSON responses into typed shared-DTO lists.
/// </summary>
public static class AchievementModels
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON keys bind to the DTO property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static List<AchievementDefinition> ParseDefinitions(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return new();
        try { return JsonSerializer.Deserialize<List<AchievementDefinition>>(raw, JsonOptions) ?? new(); }
        catch (JsonException e) { GD.PushWarning($"AchievementModels.ParseDefinitions: {e.Message}"); return new(); }
    }

    public static List<UserAchievementProgress> ParseProgress(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return new();
        try { return JsonSerializer.Deserialize<List<UserAchievementProgress>>(raw, JsonOptions) ?? new(); }
        catch (JsonException) { return new(); }
    }
}
