using System.Text.Json;
using SilverArc.Messages;

namespace Calbemex;

/// <summary>
/// Backgammon presentation snapshot.
/// </summary>
public sealed record BackgammonSnapshot(
    BackgammonStateData State,
    string LocalPlayerId
) : IGameSnapshot
{
    /// <summary>
    /// Must match BackgammonIntent.GameType, since the shared framework routes on this string.
    /// </summary>
    public string GameType => "Backgammon";
}

/// <summary>
/// Backgammon player intent.
/// </summary>
public sealed record BackgammonIntent(BackgammonMove Move) : IGameIntent
{
    /// <summary>
    /// Same routing key as BackgammonSnapshot.GameType.
    /// </summary>
    public string GameType => "Backgammon";
}
