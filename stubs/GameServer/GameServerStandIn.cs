// Stand-in for the game server: LiteNetLib on 127.0.0.1, SilverArc messages, players checked against the PlayFab stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Utils;
using PlayFab.StandIn;
using SilverArc;
using SilverArc.Messages;

namespace Calbemex.GameServer;

/// <summary>A connected (or remembered) player, or a bot filling an empty seat.</summary>
internal sealed class Player
{
    public string Id = "", Name = "", AvatarUrl = "";
    public bool IsBot;
    public NetPeer? Peer;
    public Lobby? Lobby;
    public Game? Game;
}

/// <summary>
/// One NetManager polled on its own thread; every handler, timer and game step runs on that thread
/// under one lock, so game state needs no other synchronisation.
/// </summary>
public sealed partial class GameServerStandIn : IDisposable
{
    private readonly object _gate = new();
    private readonly NetManager _net;
    private readonly Thread _thread;
    private volatile bool _running = true;
    private readonly Random _rng = new();
    private readonly Backend _backend = Backend.Instance;
    private readonly Dictionary<string, Player> _players = new();
    private readonly Dictionary<NetPeer, Player> _byPeer = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<string, Game> _games = new();
    private readonly List<(long Due, Action Run)> _timers = new();

    internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    internal Random Rng => _rng;

    private GameServerStandIn(int port)
    {
        MessagePackConfig.Initialize();
        var listener = new EventBasedNetListener();
        listener.ConnectionRequestEvent += request => request.AcceptIfKey(SilverArcInfo.ConnectionKey);
        listener.PeerDisconnectedEvent += OnPeerDisconnected;
        listener.NetworkReceiveEvent += OnNetworkReceive;
        _net = new NetManager(listener) { AutoRecycle = true, DisconnectTimeout = 15000 };
        if (!_net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port))
            throw new InvalidOperationException($"GameServer: cannot listen on port {port}");
        _thread = new Thread(Loop) { IsBackground = true, Name = "GameServer" };
        _thread.Start();
        Log($"listening on 127.0.0.1:{port}");
    }

    public static GameServerStandIn Start(int port) => new(port);

    public void Dispose()
    {
        _running = false;
        _thread.Join();
        _net.Stop();
    }

    private void Loop()
    {
        while (_running)
        {
            lock (_gate)
            {
                _net.PollEvents();
                var due = _timers.Where(t => t.Due <= Now).ToList();
                _timers.RemoveAll(due.Contains);
                foreach (var t in due) Guard("timer", t.Run);
                foreach (var g in _games.Values.ToList()) Guard("clock", g.CheckClock);
            }
            Thread.Sleep(10);
        }
    }

    /// <summary>Runs an action on the server thread after a delay.</summary>
    internal void Later(int delayMs, Action run) => _timers.Add((Now + delayMs, run));

    internal static void Log(string text) => Console.WriteLine("GameServer: " + text);

    private static void Guard(string what, Action run)
    {
        try { run(); }
        catch (Exception ex) { Log($"{what} failed: {ex}"); }
    }

    // ---------------- Sending ----------------

    internal void Send<T>(Player to, MessageType type, T data)
    {
        if (to.Peer != null) Send(to.Peer, type, data);
    }

    private static void Send<T>(NetPeer peer, MessageType type, T data)
    {
        var writer = new NetDataWriter();
        MessageSerializer.WriteMessage(writer, type, "", data);
        peer.Send(writer, DeliveryMethod.ReliableOrdered);
    }

    internal void SendAll<T>(IEnumerable<Player> to, MessageType type, T data)
    {
        foreach (var p in to) Send(p, type, data);
    }

    private void Error(Player to, string code, string description) =>
        Send(to, MessageType.Error, new ErrorMessage { ErrorCode = code, Description = description });

    // ---------------- LiteNetLib events ----------------

    private void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        if (!_byPeer.Remove(peer, out var p) || p.Peer != peer) return;
        p.Peer = null;
        Log($"{p.Name} ({p.Id}) disconnected: {info.Reason}");
        if (p.Lobby != null) LeaveLobby(p, "disconnected");
        foreach (var kv in _quickStarts.Where(kv => kv.Value == p).ToList()) _quickStarts.Remove(kv.Key);
    }

    private void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
    {
        GameMessage message;
        try { message = MessageSerializer.ReadGameMessage(reader); }
        catch (Exception ex) { Log($"unreadable frame: {ex.Message}"); return; }
        Guard(message.Type.ToString(), () => Handle(peer, message));
    }

    // ---------------- Dispatch ----------------

    private static T Read<T>(GameMessage m) => MessageSerializer.ReadMessageData<T>(m);

    private void Handle(NetPeer peer, GameMessage m)
    {
        if (m.Type == MessageType.PlayerAuthenticate)
        {
            Authenticate(peer, Read<PlayerAuthenticateMessage>(m));
            return;
        }
        // Nothing but authentication is accepted from an unknown peer.
        if (!_byPeer.TryGetValue(peer, out var p)) return;
        switch (m.Type)
        {
            case MessageType.UpdateAvatarUrl: p.AvatarUrl = Read<UpdateAvatarUrlMessage>(m).AvatarUrl ?? ""; break;
            case MessageType.ChatMessage: Chat(p, Read<ChatMessageData>(m)); break;
            case MessageType.CreateLobby: CreateLobby(p, Read<CreateLobbyMessage>(m)); break;
            case MessageType.JoinLobby: JoinLobby(p, Read<JoinLobbyMessage>(m).LobbyId); break;
            case MessageType.LeaveLobby: if (p.Lobby?.Id == Read<LeaveLobbyMessage>(m).LobbyId) LeaveLobby(p, "user_left"); break;
            case MessageType.SetPlayerReady: SetReady(p, Read<SetPlayerReadyMessage>(m)); break;
            case MessageType.StartGameRequest: ForceStart(p, Read<StartGameRequestMessage>(m).LobbyId); break;
            case MessageType.DevQuickStart: QuickStart(p, Read<DevQuickStartMessage>(m)); break;
            case MessageType.GetGameState: FindGame(p, Read<GetGameStateMessage>(m).GameId)?.SendState(p); break;
            case MessageType.PlayerResign: FindGame(p, Read<PlayerResignMessage>(m).GameId)?.Resign(p); break;
            case MessageType.JoinExistingGame: Restore(p, Read<JoinExistingGameMessage>(m)); break;
            case MessageType.GameMove: (FindGame(p, "") as BackgammonGame)?.OnMove(p, Read<GameMoveMessage>(m)); break;
            case MessageType.LudoMove:
            {
                var msg = Read<LudoMoveMessage>(m);
                (FindGame(p, msg.GameId) as LudoGame)?.OnMove(p, msg.Move);
                break;
            }
            case MessageType.LudoPowerActivate:
            {
                var msg = Read<LudoPowerActivateMessage>(m);
                (FindGame(p, msg.GameId) as LudoGame)?.OnPower(p, msg.Activation);
                break;
            }
            case MessageType.SnlGameMove: (FindGame(p, Read<SnlGameMoveMessage>(m).GameId) as SnlGame)?.OnRoll(p); break;
            case MessageType.SnlPowerActivate:
            {
                var msg = Read<SnlPowerActivateMessage>(m);
                (FindGame(p, msg.GameId) as SnlGame)?.OnPower(p, msg.Activation);
                break;
            }
            case MessageType.FriendInvite: Invite(p, Read<FriendInviteMessage>(m)); break;
            case MessageType.FriendInviteResponse: InviteResponse(p, Read<FriendInviteResponseMessage>(m)); break;
            case MessageType.ClaimRewardRequest: ClaimReward(p, Read<ClaimRewardMessage>(m)); break;
            case MessageType.ListPendingClaimsRequest:
                Send(p, MessageType.ListPendingClaimsResponse, new ListPendingClaimsResponse { PendingClaims = PendingClaims(p.Id).ToArray() });
                break;
            case MessageType.ClaimAchievementRewardRequest: ClaimAchievement(p, Read<ClaimAchievementRewardRequest>(m)); break;
        }
    }

    /// <summary>The named game when the player sits in it, else the player's current game.</summary>
    private Game? FindGame(Player p, string? gameId) =>
        !string.IsNullOrEmpty(gameId) && _games.TryGetValue(gameId, out var g) && g.Players.Contains(p) ? g : p.Game;

    // ---------------- Authentication and restore ----------------

    private void Authenticate(NetPeer peer, PlayerAuthenticateMessage a)
    {
        var account = _backend.ValidateSessionTicket(a.SessionToken ?? "");
        if (account == null || account.TitlePlayerId != a.TitlePlayerId)
        {
            Log($"auth refused for {a.TitlePlayerId}");
            Send(peer, MessageType.PlayerAuthenticateResponse, new AuthenticationResponseMessage
            {
                Success = false,
                Message = account == null ? "invalid_session_ticket" : "player_mismatch",
            });
            return;
        }

        if (!_players.TryGetValue(account.TitlePlayerId, out var p))
            _players[account.TitlePlayerId] = p = new Player { Id = account.TitlePlayerId, AvatarUrl = account.AvatarUrl };
        p.Name = !string.IsNullOrEmpty(a.DisplayName) ? a.DisplayName : account.DisplayName;
        if (p.Peer != null && p.Peer != peer)
        {
            // A reconnect comes on a new peer: the old one is dropped, and so is its lobby (the client forgets it).
            _byPeer.Remove(p.Peer);
            p.Peer.Disconnect();
            if (p.Lobby != null) LeaveLobby(p, "disconnected");
        }
        p.Peer = peer;
        _byPeer[peer] = p;

        GrantDailyReward(p.Id);
        Send(p, MessageType.PlayerAuthenticateResponse, new AuthenticationResponseMessage { Success = true, UserLevel = Experience(p.Id).Level });
        Log($"{p.Name} ({p.Id}) authenticated{(a.IsRefresh ? " (refresh)" : "")}");
        // Statistics may have moved since the last match (a level reached elsewhere is announced now).
        CheckAchievements(p);

        if (!a.IsRefresh && p.Game is { Over: false } g)
            Send(p, MessageType.GameRestorePrompt, new GameRestorePromptMessage
            {
                GameId = g.Id, GameType = g.Type, OpponentName = g.Opponent(p)?.Name ?? "",
            });
    }

    private void Restore(Player p, JoinExistingGameMessage m)
    {
        if (p.Game is not { Over: false } g || g.Id != m.GameId)
        {
            Send(p, MessageType.GameRestoreResponse, new GameRestoreResponseMessage
            {
                Success = false, GameId = m.GameId ?? "", Message = "این بازی دیگر در جریان نیست",
            });
            return;
        }
        Send(p, MessageType.GameRestoreResponse, new GameRestoreResponseMessage
        {
            Success = true, GameId = g.Id, Action = m.JoinGame ? "joined" : "resigned",
        });
        if (m.JoinGame) g.Rejoin(p);
        else g.Resign(p);
    }

    private void Chat(Player p, ChatMessageData m)
    {
        var room = p.Game?.Players ?? p.Lobby?.Members;
        if (room == null) return;
        var relay = new ChatMessageData
        {
            Message = m.Message ?? "",
            SenderName = string.IsNullOrEmpty(m.SenderName) ? p.Name : m.SenderName,
            SenderId = p.Id,
            Timestamp = m.Timestamp,
        };
        SendAll(room.Where(x => x != p), MessageType.ChatMessage, relay);
    }
}
