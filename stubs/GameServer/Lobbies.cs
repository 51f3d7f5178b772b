// Stand-in for the game server's lobbies, dev quick starts and game starts (empty seats go to bots).
using System;
using System.Collections.Generic;
using System.Linq;
using SilverArc.Messages;
using SilverArc.Shared;

namespace Calbemex.GameServer;

internal sealed class Lobby
{
    public string Id = "", Type = "", GameType = "", HostId = "";
    public int Wager;
    public LobbyStatus Status = LobbyStatus.Waiting;
    public readonly List<Player> Members = new();
    public readonly HashSet<string> Ready = new();
}

public sealed partial class GameServerStandIn
{
    private const int SeatsPerGame = 2;
    private const int FullLobbyCountdownMs = 1500, ReadyCountdownMs = 2000;
    /// <summary>How long a matchmaking lobby waits for its second player before a bot sits down.</summary>
    private const int MatchmakingWaitMs = 5000;
    private const int QuickStartWaitMs = 2000;

    private readonly Dictionary<string, Lobby> _lobbies = new();
    private readonly Dictionary<string, Player> _quickStarts = new();
    private int _botCount;

    /// <summary>"Backgammon", "Ludo" or "SnakesAndLadders" for any spelling that contains one of them; null otherwise.</summary>
    private static string? NormalizeGameType(string? raw)
    {
        var s = (raw ?? "").ToLowerInvariant();
        if (s.Contains("backgammon")) return GameTypes.Backgammon;
        if (s.Contains("ludo")) return GameTypes.Ludo;
        if (s.Contains("snake") || s.Contains("snl")) return GameTypes.SnakesAndLadders;
        return null;
    }

    private void CreateLobby(Player p, CreateLobbyMessage m)
    {
        var gameType = NormalizeGameType(m.GameType);
        if (gameType == null)
        {
            Error(p, "LOBBY_BAD_GAME_TYPE", $"unknown game type '{m.GameType}'");
            return;
        }
        if (p.Lobby != null) LeaveLobby(p, "new_lobby");
        bool matchmaking = m.LobbyType == "matchmaking";
        // Both matched players send CreateLobby with the same match id: the second one joins.
        if (matchmaking && _lobbies.TryGetValue(m.SourceId ?? "", out var existing))
        {
            JoinLobby(p, existing.Id);
            return;
        }
        var id = string.IsNullOrEmpty(m.SourceId) ? Guid.NewGuid().ToString() : m.SourceId;
        if (_lobbies.ContainsKey(id))
        {
            Error(p, "LOBBY_EXISTS", "a lobby with this id already exists");
            return;
        }
        var lobby = new Lobby { Id = id, Type = m.LobbyType ?? "", GameType = gameType, HostId = p.Id, Wager = Math.Max(0, m.WagerAmount) };
        lobby.Members.Add(p);
        _lobbies[id] = lobby;
        p.Lobby = lobby;
        Log($"lobby {id} ({lobby.Type}, {gameType}, wager {lobby.Wager}) created by {p.Name}");
        SendLobbyState(lobby);
        if (matchmaking)
            Later(MatchmakingWaitMs, () => { if (lobby.Status == LobbyStatus.Waiting && _lobbies.ContainsKey(lobby.Id)) StartLobby(lobby); });
    }

    private void JoinLobby(Player p, string? lobbyId)
    {
        if (!_lobbies.TryGetValue(lobbyId ?? "", out var lobby))
        {
            Error(p, "LOBBY_NOT_FOUND", "the lobby does not exist");
            return;
        }
        if (lobby.Members.Contains(p))
        {
            SendLobbyState(lobby);
            return;
        }
        if (lobby.Status != LobbyStatus.Waiting)
        {
            Error(p, "LOBBY_IN_GAME", "the lobby's game has started");
            return;
        }
        if (lobby.Members.Count >= SeatsPerGame)
        {
            Error(p, "LOBBY_FULL", "the lobby is full");
            return;
        }
        if (p.Lobby != null) LeaveLobby(p, "new_lobby");
        lobby.Members.Add(p);
        p.Lobby = lobby;
        SendLobbyState(lobby);
        // The waiting room is not part of the client, so a full lobby starts by itself.
        if (lobby.Members.Count == SeatsPerGame)
            Countdown(lobby, LobbyStatus.Starting, FullLobbyCountdownMs);
    }

    private void LeaveLobby(Player p, string reason)
    {
        var lobby = p.Lobby;
        if (lobby == null) return;
        lobby.Members.Remove(p);
        lobby.Ready.Remove(p.Id);
        p.Lobby = null;
        if (lobby.Status == LobbyStatus.InGame) return;
        if (lobby.Members.Count == 0 || lobby.HostId == p.Id)
        {
            _lobbies.Remove(lobby.Id);
            lobby.Status = LobbyStatus.Closed;
            SendAll(lobby.Members, MessageType.LobbyDestroyed, new LobbyDestroyedMessage { LobbyId = lobby.Id, Reason = reason == "user_left" ? "host_left" : reason });
            foreach (var other in lobby.Members) other.Lobby = null;
            lobby.Members.Clear();
            return;
        }
        lobby.Status = LobbyStatus.Waiting;
        SendLobbyState(lobby);
    }

    private void SetReady(Player p, SetPlayerReadyMessage m)
    {
        var lobby = p.Lobby;
        if (lobby == null || lobby.Id != m.LobbyId)
        {
            Error(p, "READY_NOT_IN_LOBBY", "not in this lobby");
            return;
        }
        if (m.IsReady) lobby.Ready.Add(p.Id);
        else lobby.Ready.Remove(p.Id);
        if (!m.IsReady && lobby.Status == LobbyStatus.AllReady) lobby.Status = LobbyStatus.Waiting;
        SendAll(lobby.Members, MessageType.PlayerReadyUpdate, new PlayerReadyUpdateMessage
        {
            LobbyId = lobby.Id, TitlePlayerId = p.Id, DisplayName = p.Name, IsReady = m.IsReady,
        });
        SendLobbyState(lobby);
        // Everyone seated is ready: empty seats go to bots after the countdown.
        if (lobby.Status == LobbyStatus.Waiting && lobby.Members.All(x => lobby.Ready.Contains(x.Id)))
            Countdown(lobby, LobbyStatus.AllReady, ReadyCountdownMs);
    }

    private void ForceStart(Player p, string lobbyId)
    {
        var lobby = p.Lobby;
        if (lobby == null || lobby.Id != lobbyId) Error(p, "LOBBY_NOT_FOUND", "not in this lobby");
        else if (lobby.HostId != p.Id) Error(p, "LOBBY_NOT_HOST", "only the host can start");
        else if (lobby.Status is LobbyStatus.Waiting or LobbyStatus.AllReady) StartLobby(lobby);
    }

    private void Countdown(Lobby lobby, LobbyStatus status, int ms)
    {
        lobby.Status = status;
        SendAll(lobby.Members, MessageType.AllPlayersReady, new AllPlayersReadyMessage { GameStartCountdown = ms });
        SendLobbyState(lobby);
        Later(ms, () => { if (lobby.Status == status && _lobbies.ContainsKey(lobby.Id)) StartLobby(lobby); });
    }

    private void StartLobby(Lobby lobby)
    {
        lobby.Status = LobbyStatus.InGame;
        _lobbies.Remove(lobby.Id);
        SendLobbyState(lobby);
        foreach (var p in lobby.Members) p.Lobby = null;
        StartGame(lobby.GameType, lobby.Members.ToList(), lobby.Wager);
    }

    private void SendLobbyState(Lobby lobby)
    {
        var players = lobby.Members.Select(p =>
        {
            var xp = Experience(p.Id);
            return new LobbyPlayerInfo
            {
                TitlePlayerId = p.Id, DisplayName = p.Name, AvatarUrl = p.AvatarUrl,
                IsHost = p.Id == lobby.HostId, IsReady = lobby.Ready.Contains(p.Id),
                UserLevel = xp.Level, UserCurrentXP = xp.CurrentXP, UserRequiredXP = xp.RequiredXP,
            };
        }).ToArray();
        SendAll(lobby.Members, MessageType.LobbyStateUpdate, new LobbyStateUpdateMessage
        {
            LobbyId = lobby.Id, Status = lobby.Status, Players = players, StakeAmount = lobby.Wager, UpdateTimestamp = Now,
        });
    }

    // ---------------- Dev quick start ----------------

    private void QuickStart(Player p, DevQuickStartMessage m)
    {
        var gameType = NormalizeGameType(m.GameType);
        if (gameType == null)
        {
            Send(p, MessageType.DevQuickStartResponse, new DevQuickStartResponse { Status = "error", ErrorMessage = $"unknown game type '{m.GameType}'" });
            return;
        }
        // Sent again after every reconnect: the running game is answered and the restore prompt does the rest.
        if (p.Game is { Over: false } running)
        {
            SendQuickStarted(p, running, "in_game");
            return;
        }
        bool anyone = string.IsNullOrEmpty(m.OpponentId) || m.OpponentId == "*";
        if (_quickStarts.TryGetValue(gameType, out var other) && other != p && (anyone || other.Id == m.OpponentId))
        {
            _quickStarts.Remove(gameType);
            var game = StartGame(gameType, new List<Player> { other, p }, 0, m.TestStateName);
            SendQuickStarted(other, game, "matched");
            SendQuickStarted(p, game, "matched");
            return;
        }
        _quickStarts[gameType] = p;
        Send(p, MessageType.DevQuickStartResponse, new DevQuickStartResponse { Status = "waiting" });
        Later(QuickStartWaitMs, () =>
        {
            if (!_quickStarts.TryGetValue(gameType, out var waiting) || waiting != p) return;
            _quickStarts.Remove(gameType);
            SendQuickStarted(p, StartGame(gameType, new List<Player> { p }, 0, m.TestStateName), "matched");
        });
    }

    private void SendQuickStarted(Player p, Game game, string status) =>
        Send(p, MessageType.DevQuickStartResponse, new DevQuickStartResponse
        {
            Status = status, GameId = game.Id, OpponentId = game.Opponent(p)?.Id ?? "", IsHost = game.Players[0] == p,
        });

    // ---------------- Games ----------------

    /// <summary>Seats the players (bots in the empty seats) and sends the game's session start.</summary>
    private Game StartGame(string gameType, List<Player> players, int wager, string? preset = null)
    {
        foreach (var p in players)
            if (p.Game is { Over: false } old) old.Resign(p);
        while (players.Count < SeatsPerGame)
        {
            _botCount++;
            players.Add(new Player { Id = $"bot-{_botCount}", Name = $"ربات {_botCount}", IsBot = true });
        }
        Game game = gameType switch
        {
            GameTypes.Backgammon => new BackgammonGame(this, players, wager),
            GameTypes.Ludo => new LudoGame(this, players, wager),
            _ => new SnlGame(this, players, wager),
        };
        _games[game.Id] = game;
        foreach (var p in players) p.Game = game;
        Log($"{gameType} game {game.Id} started: {string.Join(" vs ", players.Select(p => p.Name))}");
        if (!string.IsNullOrEmpty(preset)) game.Preset(preset);
        game.SendStart();
        game.Changed();
        return game;
    }

    /// <summary>Writes the results, tells every player and forgets the game.</summary>
    internal void Conclude(Game game, string? winnerId, string reason)
    {
        var rewards = new Dictionary<string, PlayerRewardInfo>();
        foreach (var p in game.Players)
            rewards[p.Id] = p.IsBot ? new PlayerRewardInfo() : ApplyResult(p, game, p.Id == winnerId);
        SendAll(game.Players, MessageType.GameConclusion, new GameConclusionMessage
        {
            GameId = game.Id, WinnerId = winnerId, Reason = reason, PlayerRewards = rewards,
        });
        foreach (var p in game.Players)
        {
            if (p.Game == game) p.Game = null;
            if (!p.IsBot) CheckAchievements(p);
        }
        _games.Remove(game.Id);
        Log($"{game.Type} game {game.Id} over: winner {winnerId} ({reason})");
    }
}
