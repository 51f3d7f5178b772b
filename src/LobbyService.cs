using System;
using Godot;
using SilverArc.Messages;

namespace Calbemex;
/// <summary>
/// Client-side helper for Calbemex's lobby related actions: create a game, join, ready up,
/// force-start, track state broadcasts and forward game-session-start.
///
/// Subscribe to the events this class exposes for UI updates; don't read
/// NetworkClient directly from UI code.
/// </summary>
public class LobbyService : NetworkService
{
    /// <summary>
    /// Kept alongside the base router so lobby sends can choose ReliableOrdered delivery and
    /// subscribe to StateChanged.
    /// </summary>
    readonly NetworkClient _net;

    public LobbyInfo? CurrentLobby { get; private set; }

    /// <summary>
    /// A lobby with an empty id counts as not in a lobby, even when CurrentLobby is set.
    /// </summary>
    public bool IsInLobby => CurrentLobby != null && !string.IsNullOrEmpty(CurrentLobby.LobbyId);
    public bool IsHost    => CurrentLobby?.IsHost ?? false;
    public bool IsReady   => CurrentLobby?.IsReady ?? false;

    /// <summary>
    /// The game type of the lobby being created or joined. Set by CreateLobby or
    /// SetExpectedGameType.
    /// </summary>
    public string CurrentGameType { get; private set; } = "";

    /// <summary>
    /// The lobby type of the lobby being created. Set by CreateLobby or
    /// SetExpectedLobbyType.
    /// </summary>
    public string CurrentLobbyType { get; private set; } = "";

    /// <summary>
    /// The stake of the current lobby, or -1 when unknown. Kept here so the lobby
    /// scene can read it.
    /// </summary>
    public long CurrentStakeAmount { get; private set; } = -1;

    /// <summary>
    /// Set by the entry scene so the lobby scene can read the expected values even if
    /// the server's first state broadcast arrives before the scene finishes loading.
    /// </summary>
    public void SetExpectedGameType(string gameType) => CurrentGameType = gameType ?? "";
    /// <summary>
    /// A null argument is stored as empty so readers never see null.
    /// </summary>
    public void SetExpectedLobbyType(string lobbyType) => CurrentLobbyType = lobbyType ?? "";
    public void SetExpectedStake(long stakeAmount)     => CurrentStakeAmount = stakeAmount;

    /// <summary>
    /// Fired when the server pushes LobbyStateUpdateMessage. Receiver should
    /// replace the UI's player-list render with the new contents.
    /// </summary>
    public event Action<LobbyStateUpdateMessage>? LobbyStateUpdated;

    /// <summary>
    /// Fired when a per-player ready toggle arrives.
    /// </summary>
    public event Action<PlayerReadyUpdateMessage>? PlayerReadyChanged;

    /// <summary>
    /// Fired when the server reports all players ready and starts the countdown.
    /// </summary>
    public event Action<AllPlayersReadyMessage>? AllPlayersReady;

    /// <summary>
    /// Fired when the lobby is destroyed. Receiver should navigate back to main menu
    /// or restart the lobby.
    /// </summary>
    public event Action<LobbyDestroyedMessage>? LobbyDestroyed;

    /// <summary>
    /// Fired when a game session starts. Ludo and SnakesAndLadders session starts are
    /// converted into a general GameSessionStartMessage.
    /// </summary>
    public event Action<GameSessionStartMessage>? GameSessionStarted;

    /// <summary>Fired when error messages come in that concern the lobby flow.</summary>
    public event Action<string>? LobbyError;

    public LobbyService(NetworkClient net) : base(net)
    {
        _net = net;
        Subscribe<LobbyStateUpdateMessage>(MessageType.LobbyStateUpdate, HandleLobbyStateUpdate);
        Subscribe<PlayerReadyUpdateMessage>(MessageType.PlayerReadyUpdate, HandlePlayerReadyUpdate);
        Subscribe<AllPlayersReadyMessage>(MessageType.AllPlayersReady, HandleAllPlayersReady);
        Subscribe<LobbyDestroyedMessage>(MessageType.LobbyDestroyed, HandleLobbyDestroyed);
        Subscribe<GameSessionStartMessage>(MessageType.GameSessionStart, HandleGameSessionStart);
        Subscribe<LudoSessionStartMessage>(MessageType.LudoSessionStart, HandleLudoSessionStart);
        Subscribe<SnlSessionStartMessage>(MessageType.SnlSessionStart, HandleSnlSessionStart);

        Subscribe<ErrorMessage>(MessageType.Error, HandleError);

        // Unsubscribed in OnDisposed; without that the client would keep this service alive and
        // keep calling it.
        _net.StateChanged += OnNetworkStateChanged;
    }

    protected override void OnDisposed()
    {
        _net.StateChanged -= OnNetworkStateChanged;
    }

    /// <summary>
    /// Request a new lobby. Does nothing unless connected and authenticated.
    /// </summary>
    public void CreateLobby(string lobbyType, string sourceId, int wagerAmount, string gameType)
    {
        // CanOperate raises LobbyError itself, so callers get feedback without checking a return
        // value.
        if (!CanOperate()) return;
        // Stored before sending so the lobby scene can read the type before the first state update
        // arrives.
        CurrentGameType  = gameType ?? "";
        CurrentLobbyType = lobbyType ?? "";
        var msg = new CreateLobbyMessage
        {
            LobbyType         = lobbyType ?? "",
            SourceId          = sourceId,
            CreatorDisplayName= GameManager.Instance.MyDisplayName ?? GameManager.Instance.MyUsername ?? "",
            WagerAmount       = wagerAmount,
            GameType          = gameType ?? "",
        };
        _net.Send(MessageType.CreateLobby, GameManager.Instance.MyTitlePlayerId ?? "", msg, LiteNetLib.DeliveryMethod.ReliableOrdered);
        GD.Print($"LobbyService: CreateLobby type={lobbyType} wager={wagerAmount} game={gameType}");
    }

    public void JoinLobby(string lobbyId)
    {
        if (!CanOperate()) return;
        var msg = new JoinLobbyMessage
        {
            LobbyId           = lobbyId,
            PlayerDisplayName = GameManager.Instance.MyDisplayName ?? GameManager.Instance.MyUsername ?? "",
        };
        _net.Send(MessageType.JoinLobby, GameManager.Instance.MyTitlePlayerId ?? "", msg, LiteNetLib.DeliveryMethod.ReliableOrdered);
        GD.Print($"LobbyService: JoinLobby {lobbyId}");
    }

    public void LeaveLobby(string reason = "user_left")
    {
        if (!IsInLobby) { GD.Print("LobbyService: not in lobby, skip LeaveLobby"); return; }

        var msg = new LeaveLobbyMessage { LobbyId = CurrentLobby!.LobbyId, Reason = reason };
        _net.Send(MessageType.LeaveLobby, GameManager.Instance.MyTitlePlayerId ?? "", msg, LiteNetLib.DeliveryMethod.ReliableOrdered);
        GD.Print($"LobbyService: LeaveLobby {CurrentLobby!.LobbyId} reason={reason}");
        // Local state is cleared right away rather than waiting for a server reply, so IsInLobby
        // turns false at once.
        ClearCurrentLobby();
    }

    public void SetReady(bool isReady)
    {
        if (!IsInLobby) { GD.Print("LobbyService: not in lobby, skip SetReady"); return; }

        var msg = new SetPlayerReadyMessage { LobbyId = CurrentLobby!.LobbyId, IsReady = isReady };
        _net.Send(MessageType.SetPlayerReady, GameManager.Instance.MyTitlePlayerId ?? "", msg, LiteNetLib.DeliveryMethod.ReliableOrdered);
        GD.Print($"LobbyService: SetReady {isReady}");
    }

    /// <summary>
    /// Host-only: bypass the ready-check wait and start the game now. Sends
    /// StartGameRequestMessage (0x49) with ForceStart=true.
    /// </summary>
    public void ForceStartGame()
    {
        if (!IsInLobby) return;
        // The host check is done locally against the last snapshot. The server is still sent
        // nothing when it fails.
        if (!IsHost) { LobbyError?.Invoke("only_host_can_start"); return; }

        var msg = new StartGameRequestMessage { LobbyId = CurrentLobby!.LobbyId, ForceStart = true };
        _net.Send(MessageType.StartGameRequest, GameManager.Instance.MyTitlePlayerId ?? "", msg, LiteNetLib.DeliveryMethod.ReliableOrdered);
        GD.Print($"LobbyService: ForceStartGame");
    }

    /// <summary>
    /// Returns the first non-self player from the most recent lobby snapshot,
    /// or null if there is none.
    /// </summary>
    public LobbyPlayerInfo? GetOtherPlayer()
    {
        // Returns the first match only; in lobbies with more than two players the rest are never
        // returned.
        if (!IsInLobby || CurrentLobby!.Players is null) return null;
        var myId = GameManager.Instance.MyTitlePlayerId;
        // With no own id every player would count as "other", so the lookup gives up instead.
        if (string.IsNullOrEmpty(myId)) return null;
        foreach (var p in CurrentLobby.Players)
            if (p.TitlePlayerId != myId) return p;
        return null;
    }

    public LobbyPlayerInfo? GetSelfPlayer()
    {
        if (!IsInLobby || CurrentLobby!.Players is null) return null;
        var myId = GameManager.Instance.MyTitlePlayerId;
        if (string.IsNullOrEmpty(myId)) return null;
        foreach (var p in CurrentLobby.Players)
            if (p.TitlePlayerId == myId) return p;
        return null;
    }

    void HandleLobbyStateUpdate(LobbyStateUpdateMessage msg)
    {
        UpdateCurrentLobby(msg);
        // Keep a known stake for the lobby scene.
        if (msg.StakeAmount > 0) CurrentStakeAmount = msg.StakeAmount;
        GD.Print($"LobbyService: state update {msg.LobbyId} status={msg.Status} players={msg.Players?.Length ?? 0} stake={msg.StakeAmount}");
        LobbyStateUpdated?.Invoke(msg);
    }

    void HandlePlayerReadyUpdate(PlayerReadyUpdateMessage msg)
    {
        // Ready pushes for another lobby, or arriving before the first snapshot, still fire the
        // event but don't touch local state.
        if (IsInLobby && CurrentLobby!.LobbyId == msg.LobbyId && CurrentLobby.Players is not null)
        {
            // Update local copy so IsReady reflects push immediately, not just after the
            // next LobbyStateUpdate arrives.
            for (int i = 0; i < CurrentLobby.Players.Length; i++)
            {
                if (CurrentLobby.Players[i].TitlePlayerId != msg.TitlePlayerId) continue;
                // Copies the element, changes it and writes it back, which also works if
                // LobbyPlayerInfo is a struct.
                var p = CurrentLobby.Players[i];
                p.IsReady = msg.IsReady;
                CurrentLobby.Players[i] = p;
                break;
            }
            // Mirrors the player's own flag so IsReady changes without waiting for a full
            // snapshot.
            if (msg.TitlePlayerId == GameManager.Instance.MyTitlePlayerId)
                CurrentLobby.IsReady = msg.IsReady;
        }
        GD.Print($"LobbyService: ready update {msg.DisplayName}={msg.IsReady}");
        PlayerReadyChanged?.Invoke(msg);
    }

    void HandleAllPlayersReady(AllPlayersReadyMessage msg)
    {
        GD.Print($"LobbyService: all ready, countdown={msg.GameStartCountdown}ms");
        AllPlayersReady?.Invoke(msg);
    }

    void HandleLobbyDestroyed(LobbyDestroyedMessage msg)
    {
        // A destroy for a different lobby id leaves the current lobby alone but still fires the
        // event.
        if (IsInLobby && CurrentLobby!.LobbyId == msg.LobbyId)
            ClearCurrentLobby();
        GD.Print($"LobbyService: lobby destroyed {msg.LobbyId} reason={msg.Reason}");
        LobbyDestroyed?.Invoke(msg);
    }

    void HandleGameSessionStart(GameSessionStartMessage msg)
    {
        GD.Print($"LobbyService: game session start gameId={msg.GameId} type={msg.GameType}");
        GameSessionStarted?.Invoke(msg);
    }

    void HandleLudoSessionStart(LudoSessionStartMessage msg)
    {
        GD.Print($"LobbyService: ludo session start gameId={msg.GameId}");
        // Maps the Ludo payload onto the general shape so lobby listeners handle every game type
        // through one event.
        var general = new GameSessionStartMessage
        {
            GameId = msg.GameId, GameType = "Ludo",
            Player1Id = msg.Player1Id, Player1Name = msg.Player1Name,
            Player2Id = msg.Player2Id, Player2Name = msg.Player2Name,
            StartTimestamp = msg.StartTimestamp,
            Player1WinReward = msg.Player1WinReward, Player1LoseReward = msg.Player1LoseReward,
            Player2WinReward = msg.Player2WinReward, Player2LoseReward = msg.Player2LoseReward,
            Player1AvatarConfig = msg.Player1AvatarConfig ?? "",
            Player2AvatarConfig = msg.Player2AvatarConfig ?? "",
            Player1Level = msg.Player1Level, Player2Level = msg.Player2Level,
        };
        GameSessionStarted?.Invoke(general);
    }

    void HandleSnlSessionStart(SnlSessionStartMessage msg)
    {
        GD.Print($"LobbyService: snl session start gameId={msg.GameId}");
        // Players are read from State, so without it there is nothing to map. The start is dropped
        // and no event fires.
        if (msg.State == null)
        {
            GD.PrintErr("LobbyService: snl session start missing State, discarding");
            return;
        }
        // Fields missing from the payload get defaults: the timestamp is the local receive time,
        // missing players become empty strings and level 1.
        var general = new GameSessionStartMessage
        {
            GameId = msg.GameId, GameType = "SnakesAndLadders",
            Player1Id = msg.State.Player1?.PlayerId ?? "", Player1Name = msg.State.Player1?.DisplayName ?? "",
            Player2Id = msg.State.Player2?.PlayerId ?? "", Player2Name = msg.State.Player2?.DisplayName ?? "",
            StartTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Player1AvatarConfig = msg.State.Player1?.AvatarUrl ?? "",
            Player2AvatarConfig = msg.State.Player2?.AvatarUrl ?? "",
            Player1Level = msg.State.Player1?.Level ?? 1,
            Player2Level = msg.State.Player2?.Level ?? 1,
        };
        GameSessionStarted?.Invoke(general);
    }

    void HandleError(ErrorMessage err)
    {
        // Server errors that concern us have a code prefix we can recognize; bubble
        // them up so scene UI can show an error dialog.
        if (err.ErrorCode == null) return;
        // Matching is a case-sensitive substring test, so any code that contains LOBBY or READY is
        // routed here.
        if (err.ErrorCode.Contains("LOBBY") || err.ErrorCode.Contains("READY"))
        {
            GD.PrintErr($"LobbyService: error {err.ErrorCode} {err.Description}");
            LobbyError?.Invoke($"{err.ErrorCode}: {err.Description}");
        }
    }

    void OnNetworkStateChanged(ConnectionState oldState, ConnectionState newState)
    {
        // Reconnecting also clears the lobby, so a reconnect that succeeds does not bring the old
        // lobby snapshot back.
        if (newState == ConnectionState.Disconnected ||
            newState == ConnectionState.Failed ||
            newState == ConnectionState.Reconnecting)
        {
            // Drop our local copy.
            if (IsInLobby)
            {
                GD.Print($"LobbyService: connection transitioned to {newState}, clearing lobby");
                ClearCurrentLobby();
                // Fired only if a lobby was actually held, so a disconnect while out of a lobby
                // raises no error.
                LobbyError?.Invoke("disconnected");
            }
        }
    }

    bool CanOperate()
    {
        // Connection is checked before authentication, so only one error code is raised per call.
        if (!_net.IsConnected) { GD.PrintErr("LobbyService: not connected"); LobbyError?.Invoke("not_connected"); return false; }
        if (!_net.IsAuthenticated) { GD.PrintErr("LobbyService: not authenticated"); LobbyError?.Invoke("not_authenticated"); return false; }
        return true;
    }

    void UpdateCurrentLobby(LobbyStateUpdateMessage msg)
    {
        // A new object is built for every push instead of updating the old one, so a reference
        // read earlier keeps the old snapshot.
        var updated = new LobbyInfo
        {
            LobbyId         = msg.LobbyId,
            Status          = msg.Status,
            Players         = msg.Players ?? Array.Empty<LobbyPlayerInfo>(),
            UpdateTimestamp = msg.UpdateTimestamp,
        };
        // Pull self's host/ready from the list so a single state push is authoritative.
        var myId = GameManager.Instance.MyTitlePlayerId;
        if (!string.IsNullOrEmpty(myId) && updated.Players is not null)
        {
            foreach (var p in updated.Players)
            {
                if (p.TitlePlayerId != myId) continue;
                updated.IsHost  = p.IsHost;
                updated.IsReady = p.IsReady;
                break;
            }
        }
        CurrentLobby = updated;
    }

    /// <summary>
    /// The stake is reset together with the lobby so the next lobby doesn't show the old stake.
    /// </summary>
    void ClearCurrentLobby()
    {
        CurrentLobby = null;
        CurrentStakeAmount = -1;
    }

    /// <summary>
    /// IsHost and IsReady describe the local player only; they are taken from the player list.
    /// </summary>
    public class LobbyInfo
    {
        public string LobbyId = "";
        public LobbyStatus Status;
        public LobbyPlayerInfo[] Players = Array.Empty<LobbyPlayerInfo>();
        public long UpdateTimestamp;
        public bool IsHost;
        public bool IsReady;
    }
}
