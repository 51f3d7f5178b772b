using System;
using System.Collections.Generic;
using SilverArc.Messages;

namespace Calbemex;
/// <summary>
/// Network service that tracks which friends are online.
/// </summary>
public class PresenceService : NetworkService
{
    /// <summary>Event triggered when a friend's online status changes.</summary>
    public event Action<string, bool>? PresenceChanged;

    /// <summary>
    /// Only ids currently online are kept. Anyone not in the set counts as offline, and unknown ids
    /// are treated the same way.
    /// </summary>
    readonly HashSet<string> _onlineFriends = new();

    /// <summary>
    /// No subscriptions are made here; presence changes arrive through SetOnline.
    /// </summary>
    public PresenceService(NetworkClient net) : base(net)
    {
    }

    /// <summary>
    /// Is the given friend currently online?
    /// </summary>
    public bool IsFriendOnline(string titlePlayerId) => _onlineFriends.Contains(titlePlayerId);

    /// <summary>
    /// Returns a read-only collection of all currently online friends.
    /// </summary>
    public IReadOnlyCollection<string> OnlineFriends => _onlineFriends;

    internal void SetOnline(string titlePlayerId, bool isOnline)
    {
        // HashSet Add and Remove return whether the set changed, so duplicate online or offline
        // reports raise no event.
        bool changed = isOnline ? _onlineFriends.Add(titlePlayerId) : _onlineFriends.Remove(titlePlayerId);
        if (changed)
        {
            Godot.GD.Print($"PresenceService: {titlePlayerId} online={isOnline}");
            PresenceChanged?.Invoke(titlePlayerId, isOnline);
        }
    }
}
