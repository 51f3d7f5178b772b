using System;
using Godot;
using SilverArc.Messages;

namespace Calbemex;
/// <summary>
/// Shared behaviour for the per-game services.
///
/// This base holds CurrentGameId, an IsInGame gate, the state-restore plumbing,
/// turn-change forwarding and a GameConclusionMessage handler, so a game service
/// subclass only deals with what's actually unique to its game:
///   subscribing to its own inbound messages and its own move-request helpers.
///
/// Usage pattern for a subclass:
///   public class FooGameService : GameServiceBase&lt;SilverArc.Messages.Foo.FooStateData&gt;
///   {
///       public event Action&lt;FooSessionStartMessage&gt; SessionStarted;
///
///       public FooGameService(NetworkClient net) : base(net) { ... }
///
///       // Outgoing move APIs send via Router.
///       public void SendMove(...) { ... uses CurrentGameId ... }
///   }
/// </summary>
public abstract class GameServiceBase<TStateData> : NetworkService
    where TStateData : class
{
    /// <summary>
    /// Null or empty means there is no active game. Every inbound gate and outbound send checks
    /// this.
    /// </summary>
    public string? CurrentGameId { get; protected set; }

    public bool IsInGame => !string.IsNullOrEmpty(CurrentGameId);

    /// <summary>
    /// Fired when the server reports the current player's turn has changed.
    /// Delivered on MessageType.TurnChange (0x19).
    /// </summary>
    public event Action<TurnChangeMessage>? TurnChanged;

    /// <summary>
    /// Fired when a saved game state is restored. Subclasses call RaiseStateRestored
    /// with the payload.
    /// </summary>
    public event Action<TStateData>? StateRestored;

    /// <summary>
    /// Each subclass instance subscribes to TurnChange and GameConclusion, so every per-game
    /// service sees these messages. OnGameConclusion does not check the game id.
    /// </summary>
    protected GameServiceBase(IMessageRouter router) : base(router)
    {
        Subscribe<TurnChangeMessage>(MessageType.TurnChange, OnTurnChange);
        Subscribe<GameConclusionMessage>(MessageType.GameConclusion, OnGameConclusion);
    }

    /// <summary>
    /// Leave the current game. Clears CurrentGameId so late messages from the
    /// server for the departed session are ignored by the `IsInGame` gate.
    /// Subclasses that send a Resign message should do so before calling Leave().
    /// </summary>
    public void Leave() => CurrentGameId = null;

    /// <summary>
    /// Adopt a mid-game session the server restored for this player after a disconnect.
    /// Invoked by GameRestorationService <i>before</i> the scene swap. Setting
    /// CurrentGameId opens the <c>IsInGame</c> gate so the restored game's inbound
    /// messages are accepted.
    /// </summary>
    public void AdoptRestoredGame(string gameId)
    {
        CurrentGameId = gameId;
        GD.Print($"{GetType().Name}: adopted restored game {gameId}");
    }

    /// <summary>
    /// Ask the server for the player's current game state. Logs an error and does
    /// nothing when no game is active.
    /// </summary>
    public void RequestGameState()
    {
        if (!IsInGame)
        {
            GD.PrintErr($"{GetType().Name}: RequestGameState called with no active game");
            return;
        }
        // The null-forgiving operator is backed by the IsInGame check above.
        var msg = new GetGameStateMessage
        {
            GameId   = CurrentGameId!,
            PlayerId = GameManager.Instance.MyTitlePlayerId,
        };
        Router.Send(MessageType.GetGameState, msg);
    }

    /// <summary>
    /// Tell the server this player resigns from the current game.
    /// A no-op unless a game is active.
    /// </summary>
    public void SendResignation()
    {
        if (!IsInGame) return;
        var msg = new PlayerResignMessage
        {
            GameId    = CurrentGameId!,
            PlayerId  = GameManager.Instance.MyTitlePlayerId,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        Router.Send(MessageType.PlayerResign, msg);
    }

    /// <summary>
    /// Sets CurrentGameId and invokes StateRestored. Subclasses unpack their own
    /// state response and call this.
    /// </summary>
    protected void RaiseStateRestored(string gameId, TStateData state)
    {
        // Setting the id before invoking the event lets handlers read CurrentGameId and pass the
        // IsInGame gate during the callback.
        CurrentGameId = gameId;
        StateRestored?.Invoke(state);
    }

    void OnTurnChange(TurnChangeMessage msg)
    {
        if (!IsInGame) return;
        TurnChanged?.Invoke(msg);
    }

    /// <summary>
    /// The game is over. Subscribers surface the outcome to their UI.
    /// CurrentGameId is cleared AFTER the event fires, so handlers still see the gameId.
    /// </summary>
    public event Action<GameConclusionMessage>? GameConcluded;

    /// <summary>
    /// Clears after the event so handlers can still read the game id. Because this runs in every
    /// game service, every service's game is cleared whichever game concluded.
    /// </summary>
    void OnGameConclusion(GameConclusionMessage msg)
    {
        GD.Print($"{GetType().Name}: game {msg.GameId} concluded — winner={msg.WinnerId ?? "(draw)"}, reason={msg.Reason}");
        GameConcluded?.Invoke(msg);
        CurrentGameId = null;
    }
}
