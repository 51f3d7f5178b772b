using System;
using Godot;
using SilverArc.Messages;
using SilverArc.Messages.Ludo;

namespace Calbemex;
/// <summary>
/// Client service for the Ludo match flow. Handles session start, dice rolling,
/// token movement, power activation and state restore.
/// </summary>
public class LudoGameService : GameServiceBase<LudoStateData>
{
    /// <summary>Fires when the game session is established.</summary>
    public event Action<LudoSessionStartMessage>? SessionStarted;

    /// <summary>Fires when the server pushes a state update while in a game.</summary>
    public event Action<LudoStateUpdateMessage>? StateUpdated;

    /// <summary>
    /// LudoSessionStart is also subscribed by LobbyService; both handlers receive each start
    /// message.
    /// </summary>
    public LudoGameService(NetworkClient net) : base(net)
    {
        Subscribe<LudoSessionStartMessage>(MessageType.LudoSessionStart, OnSessionStart);
        Subscribe<LudoStateUpdateMessage>(MessageType.LudoStateUpdate, OnStateUpdate);
        Subscribe<LudoStateResponseMessage>(MessageType.LudoStateResponse, OnStateResponse);
    }

    /// <summary>
    /// Roll the dice.
    /// </summary>
    public void SendDiceRoll(PlayerColor playerColor)
    {
        if (!IsInGame) return;
        var move = new LudoMove
        {
            MoveType    = LudoMoveType.DiceRoll,
            PlayerColor = playerColor,
        };
        // The player colour comes from the caller; this service does not check it against the
        // local player.
        SendMove(move);
    }

    /// <summary>
    /// Commit a prepared token move.
    /// </summary>
    public void SendTokenMove(LudoMove move)
    {
        // The move is sent exactly as given, and only the IsInGame gate is applied here.
        if (!IsInGame) return;
        SendMove(move);
    }

    /// <summary>
    /// Activate a power for the current game.
    /// </summary>
    public void SendPowerActivation(LudoPowerActivation activation)
    {
        if (!IsInGame) return;
        var msg = new LudoPowerActivateMessage
        {
            GameId     = CurrentGameId!,
            PlayerId   = GameManager.Instance.MyTitlePlayerId,
            Activation = activation,
            Timestamp  = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        Router.Send(MessageType.LudoPowerActivate, msg);
    }

    /// <summary>
    /// Callers check IsInGame first, which is what backs the null-forgiving CurrentGameId.
    /// </summary>
    void SendMove(LudoMove move)
    {
        var msg = new LudoMoveMessage
        {
            GameId        = CurrentGameId!,
            PlayerId      = GameManager.Instance.MyTitlePlayerId,
            Move          = move,
            MoveTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        Router.Send(MessageType.LudoMove, msg);
    }

    void OnSessionStart(LudoSessionStartMessage msg)
    {
        // A session start always takes over CurrentGameId, even if a different game was active.
        CurrentGameId = msg.GameId;
        GD.Print($"LudoGameService: session started {msg.GameId}");
        SessionStarted?.Invoke(msg);
    }

    void OnStateUpdate(LudoStateUpdateMessage msg)
    {
        // Gate on IsInGame to suppress state updates arriving after the player has
        // left the game.
        if (!IsInGame) return;
        StateUpdated?.Invoke(msg);
    }

    /// <summary>
    /// The response is accepted even when IsInGame is false. This is how a lost game id gets set
    /// again.
    /// </summary>
    void OnStateResponse(LudoStateResponseMessage msg)
    {
        // A restored state without a game id can't be matched to a game, so drop it.
        if (msg.LudoState is null) return;
        // An id that is null or empty is dropped without logging, and StateRestored does not fire.
        var gameId = msg.LudoState.Game?.GameId;
        if (string.IsNullOrEmpty(gameId))
        {
            return;
        }
        RaiseStateRestored(gameId, msg.LudoState);
    }
}
