using System;
using SilverArc.Messages;
using SilverArc.Shared.Extensions;

namespace Calbemex;

/// <summary>
/// Owns all SNL wire I/O: sends rolls and power activations and raises
/// events for session start, state updates and restored state.
/// </summary>
public class SnlGameService : GameServiceBase<SnlStateData>
{
    public event Action<SnlSessionStartMessage> SessionStarted;
    public event Action<SnlStateUpdateMessage> StateUpdated;

    public SnlGameService(NetworkClient net) : base(net)
    {
        Subscribe<SnlSessionStartMessage>(MessageType.SnlSessionStart, OnSessionStart);
        Subscribe<SnlStateUpdateMessage>(MessageType.SnlStateUpdate, OnStateUpdate);
        Subscribe<SnlStateResponseMessage>(MessageType.SnlStateResponse, OnStateResponse);
    }

    public void SendRoll()
    {
        // Outside a game there is no CurrentGameId to address, so the roll is dropped silently.
        if (!IsInGame) return;
        var msg = new SnlGameMoveMessage
        {
            GameId = CurrentGameId,
            PlayerId = GameManager.Instance.MyTitlePlayerId,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        Router.Send(MessageType.SnlGameMove, msg);
    }

    public void SendPowerActivation(SnlPowerActivation activation)
    {
        if (!IsInGame || activation == null) return;
        // The activating player is always overwritten with the local player, whatever the caller
        // set.
        activation.ActivatingPlayerId = GameManager.Instance.MyTitlePlayerId;
        var msg = new SnlPowerActivateMessage
        {
            GameId = CurrentGameId,
            PlayerId = GameManager.Instance.MyTitlePlayerId,
            Activation = activation,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        Router.Send(MessageType.SnlPowerActivate, msg);
    }

    private void OnSessionStart(SnlSessionStartMessage msg)
    {
        // The game id is taken from the server here. IsInGame presumably depends on it, and the
        // sends and state updates are gated on IsInGame.
        CurrentGameId = msg.GameId;
        Godot.GD.Print($"SnlGameService: session started {msg.GameId}");
        SessionStarted?.Invoke(msg);
    }

    private void OnStateUpdate(SnlStateUpdateMessage msg)
    {
        // Updates that arrive before a session start or outside a game are dropped.
        if (!IsInGame) return;
        StateUpdated?.Invoke(msg);
    }

    private void OnStateResponse(SnlStateResponseMessage msg)
    {
        // Restore path: the response carries the full game state. Hand it back
        // through the base so the host scene can rebuild its UI.
        if (string.IsNullOrEmpty(msg.GameId) || msg.State == null) return;
        RaiseStateRestored(msg.GameId, msg.State);
    }
}
